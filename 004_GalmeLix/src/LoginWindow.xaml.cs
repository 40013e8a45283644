/*
 * Runs the add-in's sign-in dialog in up to three steps. The first step takes a workspace. It then
 * leads either to a single sign-on browser dialog or to an email and password screen. That screen
 * may be followed by a one-time code screen. The window is its own DataContext, and bindable flags
 * and status text raise PropertyChanged to switch screens and show progress. Button handlers queue
 * the network checks onto the thread pool, and those checks go through the Dispatcher to read
 * controls or show messages. CheckFirstFactor leaves domain and login_Request for TwoFactorCheck
 * to reuse, and every successful path ends in handleLogin.
 */
using Microsoft.Office.Tools.Outlook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using GalmeLix.Misc;
using GalmeLix.Properties;
using GalmeLix.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace GalmeLix
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the first screen. Init and BackButton_Click set it true and clear the
        /// other screen flags, and each forward transition turns one screen off as it turns the
        /// next on.
        /// </summary>
        private bool _IsWorkspaceScreenVisible;
        public bool IsWorkspaceScreenVisible
        {
            get => _IsWorkspaceScreenVisible;
            set
            {
                // Raising only on a real change keeps bindings from refreshing when Init or an
                // error path assigns the value it already holds.
                if (value != _IsWorkspaceScreenVisible)
                {
                    _IsWorkspaceScreenVisible = value;
                    NotifyPropertyChanged("IsWorkspaceScreenVisible");
                }
            }
        }

        private bool _IsIdPwdScreenVisible;
        public bool IsIdPwdScreenVisible { get => _IsIdPwdScreenVisible; set
            {
                if (value != _IsIdPwdScreenVisible)
                {
                    _IsIdPwdScreenVisible = value;
                    NotifyPropertyChanged("IsIdPwdScreenVisible");
                }
            }
        }
        private bool _IsTwoFactorScreenVisible;
        public bool IsTwoFactorScreenVisible { get => _IsTwoFactorScreenVisible; set
            {
                if (value != _IsTwoFactorScreenVisible)
                {
                    _IsTwoFactorScreenVisible = value;
                    NotifyPropertyChanged("IsTwoFactorScreenVisible");
                }
            }
        }
        private bool _IsBackButtonVisible;
        public bool IsBackButtonVisible { get => _IsBackButtonVisible; set
            {
                if (value != _IsBackButtonVisible)
                {
                    _IsBackButtonVisible = value;
                    NotifyPropertyChanged("IsBackButtonVisible");
                }
            }
        }
        /// <summary>
        /// Busy flag. Both submit buttons set it before queuing work, and the failure paths clear
        /// it. BackButton_Click refuses to navigate while it is true.
        /// </summary>
        private bool _IsLoggingIn;
        public bool IsLoggingIn { get => _IsLoggingIn; set
            {
                if (value != _IsLoggingIn)
                {
                    _IsLoggingIn = value;
                    NotifyPropertyChanged(nameof(IsLoggingIn));
                }
            }
        }
        private string _WorkspaceText;
        public string WorkspaceText { get => _WorkspaceText;
            set
            {
                if (value != _WorkspaceText)
                {
                    _WorkspaceText = value;
                    NotifyPropertyChanged("WorkspaceText");
                }

            } }
        private string _LoginStatusText;
        public string LoginStatusText { get => _LoginStatusText; 
            set
            {
                if (value != _LoginStatusText)
                {
                    _LoginStatusText = value;
                    NotifyPropertyChanged("LoginStatusText");
                    // Helper.ProcessUITasks is called after each change of the status text, once
                    // the binding has been notified.
                    Helper.ProcessUITasks();
                }
            } }

        public LoginWindow()
        {
            InitializeComponent();
            // Binding paths in the XAML resolve against the window itself, so the properties above
            // drive which screen and status are shown.
            this.DataContext = this;
            // Init touches workspaceTB, so it has to run after InitializeComponent has created the
            // controls.
            Init();
        }

        void Init()
        {
            IsWorkspaceScreenVisible = true;
            IsIdPwdScreenVisible = false;
            IsTwoFactorScreenVisible = false;
            IsBackButtonVisible = false;
            IsLoggingIn = false;
            LoginStatusText = "";
            // The default workspace is prefilled and its first three characters, "app", are
            // selected, so typing replaces only that part.
            workspaceTB.Text = "app.dalreto.com";
            workspaceTB.SelectionStart = 0;         //Set start index 
            workspaceTB.SelectionLength = 3;        //Set End index
            workspaceTB.Focus();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag and status are set on the UI thread before queuing, so progress shows while
            // FirstFactorCheck runs on a pool thread.
            IsLoggingIn = true;
            LoginStatusText = "Verifying Credentials";
            ThreadPool.QueueUserWorkItem(new WaitCallback(FirstFactorCheck));
            
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://user-app.dalreto.com/?password_reset");
        }

        private void TfaSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            IsLoggingIn = true;
            LoginStatusText = "Verifying Credentials";
            // This step depends on an earlier CheckFirstFactor run that reported tfa, because it
            // reuses the domain and login_Request left by that run.
            ThreadPool.QueueUserWorkItem(new WaitCallback(TwoFactorCheck));
        }

        private void TwoFactorCheck(object stateinfo)
        {
            try
            {
                string email = "";
                string otp = "";
                // WPF controls belong to the UI thread, so the pool thread reads the email and the
                // code through Dispatcher.Invoke, trimming surrounding spaces.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    email = emailTextBox.Text.Trim();
                    otp = textBoxOTP.Text.Trim();
                }));
                // The ff value comes from the login_1 reply that CheckFirstFactor stored in
                // login_Request, which links the code to that first-factor attempt.
                string _ff = (string)login_Request.GetJObject()["response"]["ff"];

                string _url = domain + "/api/login_2/";
                RequestsOld login_2Request = new RequestsOld(_url, new Dictionary<string, string>
                {
                    {"email",email},
                    {"otp",otp },
                    {"ff",_ff }
                }, "", false);

                // The flags are read right after the request is constructed. Either flag shows a
                // message, clears the status and the busy flag, and stops. Unlike the first-factor
                // check, noInternet is not tested here.
                if (login_2Request.isTimeOut || login_2Request.webException)
                {
                    if (login_2Request.isTimeOut)
                    {
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            MessageBox.Show("Please check your Internet Connection.");                            
                            LoginStatusText = "";
                            IsLoggingIn = false;
                        }));
                    }
                    else if (login_2Request.webException)
                    {
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            MessageBox.Show("Dalreto Servers are Down. Please try again after some time.");
                            LoginStatusText = "";
                            IsLoggingIn = false;
                        }));
                    }
                    return;
                }

                

                // On success the reply supplies usid and apid. usid is used both as the apikey
                // query value and as the third constructor argument of the firewall request, whose
                // reply handleLogin then reads.
                if ((bool)login_2Request.GetJObject()["response"]["status"])
                {
                    LoginStatusText = "";
                    var result = login_2Request.GetJObject();
                    String usid = (string)result["response"]["usid"];
                    String apid = (string)result["response"]["apid"];
                    _url = domain + "/api/fetch_firewall_test/?apikey=" + usid;
                    fetch_firewall_test_Request = new RequestsOld(_url, null, usid, false);

                    handleLogin(fetch_firewall_test_Request, apid, usid);
                }
                else
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        // On rejection, the server's msg text is shown to the user as it was
                        // returned.
                        MessageBox.Show((string)login_2Request.GetJObject()["response"]["msg"], "Invalid Login", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the request or from reading the reply is logged, and the
                // status and busy flag are reset.
                Helper.LogExceptionOnSystem(ex.ToString());
                LoginStatusText = "";
                IsLoggingIn = false;
            }
        }

        public Dictionary<string, WorkspaceMeta> GetWorkspaceMeta()
        {
            // The workspace table is keyed by the name that WorkspaceButton_Click derives from the
            // typed text.
            ApiCaller apiCaller = new ApiCaller(null);
            Dictionary<string, WorkspaceMeta> workspaceMeta = apiCaller.GetAddinWorkspaces();
            return workspaceMeta;
        }

        private void WorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only null or empty text is rejected; text made only of spaces goes on to the
                // lookup.
                if (workspaceTB.Text == null || workspaceTB.Text == string.Empty)
                {
                    MessageBox.Show("Please enter your workspace.");
                    return;
                }

                Dictionary<string, WorkspaceMeta> workspaceMeta = GetWorkspaceMeta();
                // A null or empty table is treated as a connection problem, and the box is reset
                // to the default with "app" selected.
                if (workspaceMeta == null || workspaceMeta.Count == 0)
                {
                    MessageBox.Show("Please check your Internet connection!", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    workspaceTB.Text = "app.dalreto.com";
                    workspaceTB.SelectionStart = 0;         //Set start index 
                    workspaceTB.SelectionLength = 3;        //Set End index
                    workspaceTB.Focus();
                }
                else
                {
                    string Workspace = workspaceTB.Text.ToLower();
                    string Protocol;
                    // When the lowercased text contains the checked marker, only the part before
                    // the first dot is kept, so the default text gives the key "app". Any other
                    // text is used whole as the key.
                    if (Workspace.ToLower().Contains("dalreto"))
                        Protocol = Workspace.Split('.')[0];
                    else
                        Protocol = Workspace;

                    WorkspaceMeta workspaceFound;
                    bool found = workspaceMeta.TryGetValue(Protocol, out workspaceFound);
                    if (found)
                    {
                        // A workspace without SSO moves to the email and password screen and
                        // enables going back. An SSO workspace goes straight to the browser
                        // sign-in instead.
                        if (!workspaceFound.isSso)
                        {
                            IsWorkspaceScreenVisible = false;
                            IsIdPwdScreenVisible = true;
                            emailTextBox.Focus();
                            IsBackButtonVisible = true;
                        }
                        else
                        {
                            LoginWithSso(workspaceFound.ssoUrl);
                        }

                    }
                    else
                    {
                        MessageBox.Show("We could not recognise this workspace. If you believe this is a mistake please contact Dalreto Support for further assistance.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        workspaceTB.Text = "app.dalreto.com";
                        workspaceTB.SelectionStart = 0;         //Set start index 
                        workspaceTB.SelectionLength = 3;        //Set End index
                        workspaceTB.Focus();
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so the window stays on the workspace screen
                // without a message.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        
        void LoginWithSso(string ssoUrl)
        {
            try
            {
                SsoBrowserWindow ssoBrowserWindow = new SsoBrowserWindow(ssoUrl);
                // ShowDialog blocks until the browser window closes, and its result fields are
                // read only after that.
                ssoBrowserWindow.ShowDialog();
                if(ssoBrowserWindow.ssoLoginSuccessful)
                {
                    // The trailing slash is trimmed so the API path appends cleanly: a domain
                    // ending in "/" would otherwise give "//api/fetch_firewall_test/".
                    ssoBrowserWindow.domain = ssoBrowserWindow.domain.TrimEnd('/');
                    domain = ssoBrowserWindow.domain;
                    // The SSO domain is persisted in the same setting the password path uses, so
                    // later requests target it.
                    Settings.Default.user_domain = ssoBrowserWindow.domain;
                    Settings.Default.Save();

                    string _url = ssoBrowserWindow.domain + "/api/fetch_firewall_test/?apikey=" + ssoBrowserWindow.usid;
                    fetch_firewall_test_Request = new RequestsOld(_url, null, ssoBrowserWindow.usid, false);
                    JObject result = fetch_firewall_test_Request.GetJObject();
                    // Unlike the other paths, handleLogin runs here on the UI thread, where its
                    // Dispatcher.Invoke calls execute directly.
                    handleLogin(fetch_firewall_test_Request, ssoBrowserWindow.apid, ssoBrowserWindow.usid);
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// State shared across the steps. domain is set by CheckFirstFactor or LoginWithSso,
        /// login_Request holds the latest first-factor reply, and fetch_firewall_test_Request is
        /// the reply handed to handleLogin. LoginWindow_Closed clears all three.
        /// </summary>
        public String domain;
        RequestsOld login_Request;
        RequestsOld fetch_firewall_test_Request;

        /// <summary>
        /// Runs on a pool thread: an unexpected reply is logged and the window made usable again.
        /// </summary>
        void FirstFactorCheck(object stateInfo)
        {
            try
            {
                CheckFirstFactor();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                // Message boxes and bound state are changed on the UI thread so the busy overlay
                // is cleared even after an exception.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    LoginStatusText = "";
                    IsLoggingIn = false;
                }));
            }
        }

        void CheckFirstFactor()
        {
            string email = "";
            string pwd = "";
            this.Dispatcher.Invoke((Action)(() =>
            {
                email = emailTextBox.Text;
                 pwd = pwdTextBox.Password;
            }));

            // The first request sends only the email to a fixed endpoint, which answers with the
            // domain for that user. The password is sent only in the next request.
            login_Request = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string> {
                    { "email", email },
                    { "excel", "app" }
                }, "", false);
            
            // A timeout and a missing connection get the same message, while a web exception gets
            // a generic one. Every failure stops here.
            if (login_Request.isTimeOut || login_Request.webException || login_Request.noInternet)
            {
                if (login_Request.isTimeOut || login_Request.noInternet)
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show("Please check your Internet Connection.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                }
                else if (login_Request.webException)
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                }
                return;
            }

            JObject result = login_Request.GetJObject();
            // A reply that cannot be parsed is treated as a generic error, so the indexing below
            // never runs on null.
            if (result == null)
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    LoginStatusText = "";
                    IsLoggingIn = false;
                }));
                return;
            }
            domain = (string)result["domain"];
            domain = "https://user-" + domain;
            // The domain is saved before the password is checked, so the setting changes even when
            // the login is later rejected.
            Settings.Default.user_domain = domain;
            Settings.Default.Save();

            string _url = domain + "/api/login_1/";
            // This replaces the domain reply in login_Request with the login_1 reply, and
            // TwoFactorCheck later reads its ff from it.
            login_Request = new RequestsOld(_url, new Dictionary<string, string>
                {
                    {"email",email},
                    {"password",pwd }
                }, "", false);

            if (login_Request.isTimeOut || login_Request.webException || login_Request.noInternet)
            {
                if (login_Request.isTimeOut || login_Request.noInternet)
                {
                    this.Dispatcher.Invoke((Action)(() => 
                    {
                        MessageBox.Show("Please check your Internet Connection.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                }
                else if (login_Request.webException)
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                }
                return;
            }

            if ((bool)login_Request.GetJObject()["response"]["status"])
            {
                bool tfa = false;
                // A missing tfa field counts as false, so accounts without two-factor go straight
                // to handleLogin.
                if (login_Request.GetJObject()["response"]["tfa"] != null)
                {
                    tfa = (bool)login_Request.GetJObject()["response"]["tfa"];
                }
                

                if (tfa)
                {
                    // Switching to the code screen leaves the busy flag set, and the final line of
                    // this method clears it so the code can be submitted.
                    IsIdPwdScreenVisible = false;
                    IsTwoFactorScreenVisible = true;
                }
                else
                {
                    var obj = login_Request.GetJObject();
                    String usid = (string)obj["response"]["usid"];
                    String apid = (string)obj["response"]["apid"];
                    _url = domain + "/api/fetch_firewall_test/?apikey=" + usid;
                    fetch_firewall_test_Request = new RequestsOld(_url, null, usid, false);
                    handleLogin(fetch_firewall_test_Request, apid, usid);
                }
            }
            else
            {
                this.Dispatcher.Invoke((Action)(() => 
                {
                    MessageBox.Show("Invalid Login. Please try again.", "Login Status", MessageBoxButton.OK, MessageBoxImage.Error);
                    LoginStatusText = "";
                    IsLoggingIn = false;
                    pwdTextBox.Focus();
                }));
            }

            // This line is reached after the tfa switch, a rejection, or a return from
            // handleLogin, and it clears the busy flag in each case.
            this.Dispatcher.Invoke((Action)(() => IsLoggingIn = false));
        }

        void handleLogin(RequestsOld request, String apid, String usid)
        {
            try
            {
                var result = request.GetJObject();
                // The reply's result object supplies the username and the user-group table, which
                // is converted to a string dictionary and stored for the rest of the add-in.
                string email = (String)result["result"]["username"];
                DalretoData.userGroupData = result["result"]["user_group_with_fullname"].ToObject<Dictionary<string, string>>();
                
                JObject otherFlags = (JObject)result["result"]["other_flags"];
                // A missing notebook_rms flag counts as false.
                bool isCredsValidated = otherFlags["notebook_rms"] != null ? (bool)result["result"]["other_flags"]["notebook_rms"] : false;

                // usid and apid are stored in settings encrypted with Helper.encryptKey. Their
                // plain values are kept on Helper for the running session, and the username is
                // stored unencrypted.
                Settings.Default.usid = Helper.Encrypt(usid, Helper.encryptKey);
                Settings.Default.apid = Helper.Encrypt(apid, Helper.encryptKey);
                Settings.Default.username = email;
                Helper.DecryptedApid = apid;
                Helper.DecryptedUsid = usid;
                // login_status is set before Save, so the flag is persisted together with the
                // credentials.
                Settings.Default.login_status = true;
                Settings.Default.Save();

                this.Dispatcher.Invoke((Action)(() =>
                {
                    OutlookRibbon.invalidateRibbon();
                }));
                // The ribbon is redrawn and the window closed on the UI thread, from whichever
                // thread handleLogin runs on.
                this.Dispatcher.Invoke((Action)(() => 
                {
                    OutlookRibbon.invalidateRibbon();
                    Close();
                }));
                // Helper.PostLogin runs on the calling thread after the window has closed.
                if (Settings.Default.login_status)
                {
                    Helper.PostLogin();
                }
            }
            catch (Exception ex)
            {
                // A malformed firewall reply is only logged, so no credentials are saved and the
                // window stays open.
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Going back is ignored while a check is running, so a pool thread never returns
                // to a screen that has already been switched away.
                if (IsLoggingIn) return;
                IsWorkspaceScreenVisible = true;
                IsIdPwdScreenVisible = false;
                IsTwoFactorScreenVisible = false;
                IsBackButtonVisible = false;
                // The workspace box is reset to the default with "app" selected, matching what
                // Init shows.
                workspaceTB.Text = "app.dalreto.com";
                workspaceTB.SelectionStart = 0;         //Set start index 
                workspaceTB.SelectionLength = 3;        //Set End index
                workspaceTB.Focus();

                IsLoggingIn = false;
                LoginStatusText = "";
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void LoginWindow_Closed(object sender, System.EventArgs e)
        {
            try
            {
                // Clearing the shared fields on close means no stale domain or reply is carried
                // over if this instance is used again.
                domain = "";
                login_Request = null;
                fetch_firewall_test_Request = null;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // Raises the PropertyChanged event
        private void NotifyPropertyChanged(string propertyName = "")
        {
            // The event is raised only when there are subscribers, so setters called before any
            // binding attaches do nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
