using System;
using System.Net;
using System.Net.Http;
using System.Windows;

namespace TaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private AddIn ribbon;

        public string ProxyIP { get; set; }

        public string ProxyPort { get; set; }

        public string ManualProxyIP { get; set; }
        public string ManualProxyPort { get; set; }

        public SettingsWindow(AddIn addIn)
        {
            try
            {
                InitializeComponent();

                ribbon = addIn;
                Closed += (sender, e) => AddIn.settingsWindow = null;

                IWebProxy iwp = WebRequest.GetSystemWebProxy();
                var url = new Uri("https://www.google.com");
                Uri iwpUri = iwp.GetProxy(url);
                ProxyIP = iwpUri.Host.ToString();
                ProxyPort = iwpUri.Port.ToString();
                // GetProxy hands back the destination itself when no proxy applies to it, so a
                // host containing "google" means there is no system proxy. The fields are then
                // blanked rather than showing the test host as the address.
                if (ProxyIP.ToLower().Contains("google"))
                {
                    ProxyIP = "";
                    ProxyPort = "";
                }

                // Manual values are loaded only when manual mode was saved. Otherwise the manual
                // fields start unset.
                if (Properties.Settings.Default.IsManualProxyMode)
                {
                    radioButtonManualProxy.IsChecked = true;
                    ManualProxyIP = Properties.Settings.Default.ProxyIP;
                    ManualProxyPort = Properties.Settings.Default.ProxyPort;
                }

                // Set Data Context, after the proxy fields above, which raise no change notice.
                DataContext = this;
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radioButtonManualProxy.IsChecked == true)
                {
                    // The integer check runs only on a non-empty port. An empty port is caught by
                    // the emptiness check below.
                    if (!string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        int port;
                        bool isValidPort = int.TryParse(textBoxPortManual.Text, out port);
                        if (!isValidPort)
                        {
                            MessageBox.Show("Port should be an Integer.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                    }

                    if (string.IsNullOrEmpty(textBoxAddressManual.Text) || string.IsNullOrEmpty(textBoxPortManual.Text))
                    {
                        MessageBox.Show("IP or Port cannot be empty.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // Saved only once the port is known to be an integer.
                    Properties.Settings.Default.ProxyIP = ManualProxyIP.ToString();
                    Properties.Settings.Default.ProxyPort = ManualProxyPort.ToString();
                    Properties.Settings.Default.IsManualProxyMode = true;
                    Properties.Settings.Default.Save();

                    // The manual address and port are joined into one proxy URI for the test
                    // request.
                    var uriBuilder = new UriBuilder(ManualProxyIP)
                    {
                        Port = int.Parse(ManualProxyPort)
                    };
                    WebProxy proxy = new WebProxy
                    {
                        Address = uriBuilder.Uri
                    };
                    HttpClientHandler httpClientHandler = new HttpClientHandler()
                    {
                        Proxy = proxy
                    };
                    HttpClient httpClient = new HttpClient(httpClientHandler);
                    Helper.DownloadPageAsync(httpClient);

                    // A status of -1 is reported as an invalid address or port.
                    if (Helper.testStatusCode == -1)
                    {
                        MessageBox.Show("Invalid IP or Port.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // 407 is HTTP Proxy Authentication Required, so the credential form is shown.
                    // It is set TopMost so it is not hidden behind the host application.
                    if (Helper.testStatusCode == 407)
                    {
                        var testForm = new Forms.ProxyCredentialForm
                        {
                            TopMost = true
                        };
                        testForm.ShowDialog();
                    }
                }
                else
                {
                    // System mode stores empty address and port along with the flag.
                    Properties.Settings.Default.ProxyIP = "";
                    Properties.Settings.Default.ProxyPort = "";
                    Properties.Settings.Default.IsManualProxyMode = false;
                    Properties.Settings.Default.Save();
                }

                Helper.httpClient = null;

                Close();
            }
            catch (Exception ex) { Helper.LogExceptionOnSystem(ex.ToString()); }
        }
    }
}
