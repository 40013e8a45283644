using GalmeLix.Properties;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace GalmeLix.Windows
{
    /// <summary>
    /// Interaction logic for MailStatusWindow.xaml
    /// </summary>
    public partial class MailStatusWindow : Window, INotifyPropertyChanged
    {
        OutlookRibbon ribbon = null;

        public MailStatusWindow(OutlookRibbon dalretoRibbon)
        {

            InitializeComponent();
            ribbon = dalretoRibbon;
            Closed += MailStatusWindow_Closed;
            PreviewKeyDown += MailStatusWindow_PreviewKeyDown;
        }

        /// <summary>
        /// PreviewKeyDown tunnels down from the window, so Escape closes it even when the data grid
        /// has focus.
        /// </summary>
        private void MailStatusWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void MailStatusWindow_Closed(object sender, EventArgs e)
        {
            // Drops the ribbon's reference so it never points at a closed window.
            ribbon.mailStatusWindow = null;

            // Persists the ribbon's hide preference so it is kept across sessions.
            Settings.Default.hideMailStatusWindow = this.ribbon.HideMailStatusWindow;
            Settings.Default.Save();

        }
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
           PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
