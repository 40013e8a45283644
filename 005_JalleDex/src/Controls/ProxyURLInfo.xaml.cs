/*
 * Lets a user choose between the system proxy and a manual proxy, and stores that choice in
 * application settings. The constructor asks the system proxy which address it would use for a
 * fixed HTTPS URL and exposes that host and port as properties. It then restores any saved manual
 * values and binds the control to itself. The save handler either validates, stores and
 * test-connects a manual proxy, or clears the stored values. In both cases it then drops Helper's
 * shared client and closes the hosting Windows Forms window.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace JalleDex.Controls
{
    /// <summary>
    /// Interaction logic for ProxyURLInfo.xaml
    /// </summary>
    public partial class ProxyURLInfo : UserControl
    {
        public
        string ProxyIP { get; set; }

        public
        string ProxyPort { get; set; }

        public
        string ManualProxyIP { get; set; }

        public
        string ManualProxyPort { get; set; }

        public ProxyURLInfo()
        {
            try
            {
                InitializeComponent();
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri uri = proxy.GetProxy(new Uri("https://www.google.com"));

                this.ProxyIP = uri.Host.ToString();
                this.ProxyPort = uri.Port.ToString();

                // GetProxy returns the destination itself when that URL bypasses the proxy, so a
                // host containing "google" means there is no system proxy, and both fields are
                // blanked.
                if( this.ProxyIP.ToLower().Contains("google") )
                {
                    this.ProxyIP = "";
                    this.ProxyPort = "";
                }

                // Saved manual values are pre-filled only when the saved mode is manual; otherwise
                // the manual properties stay null.
                if( Properties.Settings.Default.IsManualProxyMode )
                {
                    this.radioButtonManualProxy.IsChecked = true;
                    this.ManualProxyIP = Properties.Settings.Default.ProxyIP;
                    this.ManualProxyPort = Properties.Settings.Default.ProxyPort;
                }

                // Set last: the fields above raise no change notice.
                this.DataContext = this;
            }
            catch(Exception ex)
            {
                // Exceptions are only logged, so a failure before the last step leaves the control
                // without its DataContext.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if( this.radioButtonManualProxy.IsChecked.Value )
                {
                    // check all this unless the boxes are empty
                    if( !String.IsNullOrEmpty(this.textBoxPortManual.Text) )
                    {
                        int testingInt;
                        // TryParse returns true on success, so the warning fires only when the
                        // text is not a valid Int32, such as "80a" or "99999999999".
                        bool error = int.TryParse( this.textBoxPortManual.Text , out testingInt);
                        if( !error )
                        {
                            System.Windows.MessageBox.Show("Port should be an Integer.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // we need to check and see if this works.
                    if (String.IsNullOrEmpty(this.textBoxAddressManual.Text) || String.IsNullOrEmpty(this.textBoxPortManual.Text) )
                    {
                        System.Windows.MessageBox.Show("IP or Port cannot be empty.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // let's just save the Manual IP and PORT, once the port is known to be an integer
                    Properties.Settings.Default.ProxyIP = this.ManualProxyIP.ToString();
                    // The checks above read the text boxes, but the stored values come from the
                    // ManualProxyIP and ManualProxyPort properties.
                    Properties.Settings.Default.ProxyPort = this.ManualProxyPort.ToString();
                    Properties.Settings.Default.IsManualProxyMode = true;
                    // Settings are saved before the connection test, so a manual proxy that then
                    // reports -1 or 407 stays stored.
                    Properties.Settings.Default.Save();
                    
                    var uriBuilderTest = new UriBuilder(this.ManualProxyIP);
                    uriBuilderTest.Port = Int32.Parse(this.ManualProxyPort);

                    WebProxy webProxyTest = new System.Net.WebProxy { Address = uriBuilderTest.Uri };

                    HttpClientHandler handlerTest = new HttpClientHandler
                    {
                        Proxy = webProxyTest
                    };

                    var httpTest = new HttpClient(handlerTest);

                    // The outcome is read from Helper.testStatusCode right after this call: -1
                    // shows an invalid-address warning and keeps the window open, while 407 opens
                    // the credential form.
                    Helper.DownloadPageAsync(httpTest);
                    if( Helper.testStatusCode == -1 )
                    {
                        System.Windows.MessageBox.Show("Invalid IP or Port.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    if( Helper.testStatusCode == 407)
                    {
                        Forms.ProxyCredentialForm pCred = new Forms.ProxyCredentialForm();
                        pCred.TopMost = true;
                        // ShowDialog blocks until the credential form closes, and only then does
                        // the handler go on to close this window.
                        pCred.ShowDialog();
                    }



                }
                else
                {
                    // let's reset the proxy.
                    Properties.Settings.Default.ProxyIP = "";
                    Properties.Settings.Default.ProxyPort = "";
                    // Clearing both values and the flag makes the constructor skip the manual
                    // branch the next time the control opens.
                    Properties.Settings.Default.IsManualProxyMode = false;

                    Properties.Settings.Default.Save();

                }
                
                // let's redo this now.
                Helper.httpClient = null;
                // The control sits inside a Windows Forms window, so the button's Win32 handle is
                // used to find the owning WinForms control and its form, which is then closed. The
                // early returns above skip this step, leaving the window open for corrections.
                HwndSource source = (HwndSource)PresentationSource.FromVisual((Visual)(sender as System.Windows.Controls.Button));
                System.Windows.Forms.Control control = System.Windows.Forms.Control.FromChildHandle(source.Handle);


                control.FindForm().Close();

            }
            catch (Exception ex)
            {

                // Exceptions, such as a port that fails Int32.Parse, are logged and the window
                // stays open.
                Helper.LogExceptionOnSystem(ex.ToString());

            }
        }
    }

}
