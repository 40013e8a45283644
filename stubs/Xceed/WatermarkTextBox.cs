// Small replacement of Xceed.Wpf.Toolkit.WatermarkTextBox (the one control GalmeLix's SettingsWindow.xaml uses):
// a TextBox that shows its Watermark in grey while empty, under the toolkit's XAML namespace.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox), new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).ShowWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ShowWatermark();
        }

        // The watermark is painted as the background while the box is empty.
        private void ShowWatermark()
        {
            if (string.IsNullOrEmpty(Text) && Watermark != null)
                Background = new VisualBrush(new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(2, 0, 0, 0) }) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left };
            else
                ClearValue(BackgroundProperty);
        }
    }
}
