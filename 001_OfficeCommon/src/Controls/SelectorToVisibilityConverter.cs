using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OfficeCommon.Controls
{
    /// <summary>
    /// Visible when the bound selector equals the converter parameter, else collapsed.
    /// </summary>
    public class SelectorToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int selector && selector.ToString() == (string)parameter ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
