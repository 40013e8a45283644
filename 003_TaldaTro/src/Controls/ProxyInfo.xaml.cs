/*
 * Lets the user enter proxy credentials, check them, and save them to the application settings.
 * The constructor loads the saved username into a bound property and puts the decrypted saved
 * password straight into the password box. On save, both fields must be non-empty and must pass a
 * connection check against the proxy address and port already stored in settings. Only then are
 * they written back, with the password encrypted, and the hosting Windows Forms form closed; any
 * exception is logged and leaves the form open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;

namespace TaldaTro.Controls
{
    /// <summary>
    /// Interaction logic for ProxyInfo.xaml
    /// </summary>
    public partial class ProxyInfo : UserControl, INotifyPropertyChanged
    {
        public string ProxyIP { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public ProxyInfo()
        {
            InitializeComponent();
            this.DataContext = this; //trick so that bindings are taken from this level to access proxy settings.
            ProxyUsername = Properties.Settings.Default.ProxyUsername;
            // The password lives only in the PasswordBox, not in a bound property, and is read
            // back from it on save; Helper.Decrypt here and Helper.Encrypt below use the same
            // Helper.encryptKey, so the two must stay paired.
            ProxyPasswordBox.Password = Helper.Decrypt(Properties.Settings.Default.ProxyPassword, Helper.encryptKey);
        }

        private void ProxySaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(ProxyUsername) || String.IsNullOrEmpty(ProxyPasswordBox.Password))
                {
                    MessageBox.Show("Username or Password cannot be empty.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                //valid username password
                if (!Helper.CheckValidProxyConnection(Properties.Settings.Default.ProxyIP, Properties.Settings.Default.ProxyPort, ProxyUsername.Trim(), ProxyPasswordBox.Password))
                {
                    // Nothing is written on a failed check, so the previously stored credentials
                    // stay in place.
                    MessageBox.Show("Invalid Proxy settings or Credentials.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Properties.Settings.Default.ProxyUsername = ProxyUsername;
                Properties.Settings.Default.ProxyPassword = Helper.Encrypt(ProxyPasswordBox.Password, Helper.encryptKey);
                Properties.Settings.Default.Save();
                // The control sits inside a Windows Forms form, so closing goes from the Win32
                // window containing the button, to the Forms control owning that handle, to its
                // form.
                var sourceWindow = PresentationSource.FromVisual(sender as Button) as System.Windows.Interop.HwndSource;
                var ctrl = System.Windows.Forms.Control.FromChildHandle(sourceWindow.Handle);
                ctrl.FindForm().Close();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


        #region INotify
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
