/*
 * Runs a staged sign-in in which the workspace screen, then the email/password screen, and
 * optionally a two-factor screen are shown by toggling bound visibility properties. A workspace is
 * looked up in metadata fetched through ApiCaller. An SSO workspace opens an SsoBrowserWindow
 * dialog, and any other workspace moves on to the credentials screen. The login and two-factor
 * buttons queue FirstFactorCheck or TwoFactorCheck on the thread pool, and the checks reach
 * controls and dialogs through Dispatcher.Invoke. FirstFactorCheck sets the shared domain and
 * login_Request that TwoFactorCheck later reads, so the first factor must finish before a code is
 * submitted. Every successful path ends in handleLogin, which stores the session identifiers,
 * closes the window and calls Helper.PostLogin.
 */
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using TaldaTro.Helpers;
using TaldaTro.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace TaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for NewLoginWindow.xaml
    /// </summary>
    public partial class NewLoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Built by FirstFactorCheck from the server's domain field, or taken from the SSO browser
        /// with its trailing slash removed. Every endpoint URL is formed by appending a path to it,
        /// and it is cleared to empty when the window closes.
        /// </summary>
        public string domain;

        /// <summary>
        /// Ends up holding the first-factor (password) request, because FirstFactorCheck overwrites
        /// its domain-lookup request. TwoFactorCheck reads the "ff" value from this response.
        /// </summary>
        RequestsOld login_Request;
        RequestsOld fetch_firewall_test_Request;

        bool _IsWorkspaceScreenVisible;
        /// <summary>
        /// Each setter raises PropertyChanged only when the value actually changes, so assigning
        /// the current value again does not re-notify the XAML bindings.
        /// </summary>
        public bool IsWorkspaceScreenVisible
        {
            get { return _IsWorkspaceScreenVisible; }
            set
            {
                if (value != _IsWorkspaceScreenVisible)
                {
                    _IsWorkspaceScreenVisible = value;
                    NotifyPropertyChanged("IsWorkspaceScreenVisible");
                }
            }
        }

        bool _IsIdPwdScreenVisible;
        public bool IsIdPwdScreenVisible
        {
            get { return _IsIdPwdScreenVisible; }
            set
            {
                if (value != _IsIdPwdScreenVisible)
                {
                    _IsIdPwdScreenVisible = value;
                    NotifyPropertyChanged("IsIdPwdScreenVisible");
                }
            }
        }

        bool _IsTwoFactorScreenVisible;
        public bool IsTwoFactorScreenVisible
        {
            get { return _IsTwoFactorScreenVisible; }
            set
            {
                if (value != _IsTwoFactorScreenVisible)
                {
                    _IsTwoFactorScreenVisible = value;
                    NotifyPropertyChanged("IsTwoFactorScreenVisible");
                }
            }
        }

        bool _IsBackButtonVisible;
        public bool IsBackButtonVisible
        {
            get { return _IsBackButtonVisible; }
            set
            {
                if (value != _IsBackButtonVisible)
                {
                    _IsBackButtonVisible = value;
                    NotifyPropertyChanged("IsBackButtonVisible");
                }
            }
        }

        bool _IsLoggingIn;
        /// <summary>
        /// True from the moment a check is queued until a result or error resets it;
        /// BackButton_Click ignores clicks while it is set.
        /// </summary>
        public bool IsLoggingIn
        {
            get { return _IsLoggingIn; }
            set
            {
                if (value != _IsLoggingIn)
                {
                    _IsLoggingIn = value;
                    NotifyPropertyChanged("IsLoggingIn");
                }
            }
        }

        string _WorkspaceText;
        public string WorkspaceText
        {
            get
            {
                return _WorkspaceText;
            }
            set
            {
                if (value != _WorkspaceText)
                {
                    _WorkspaceText = value;
                    NotifyPropertyChanged("WorkspaceText");
                }
            }
        }

        string _LoginStatusText;
        public string LoginStatusText
        {
            get
            {
                return _LoginStatusText;
            }

            // Unlike the other setters, this one also calls Helper.ProcessUITasks after notifying,
            // but only when the text changes.
            set
            {
                if (value != _LoginStatusText)
                {
                    _LoginStatusText = value;
                    NotifyPropertyChanged("LoginStatusText");
                    Helper.ProcessUITasks();
                }
            }
        }

        public NewLoginWindow()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties, so DataContext
            // must be set before Init assigns them.
            this.DataContext = this;
            Init();
        }       

        private void Init()
        {
            // The window starts on the workspace screen with the other screens and the back button
            // hidden.
            IsWorkspaceScreenVisible = true;
            IsIdPwdScreenVisible = false;
            IsTwoFactorScreenVisible = false;
            IsBackButtonVisible = false;
            IsLoggingIn = false;

            LoginStatusText = "";
            
            workspaceTB.Text = "app.dalreto.com";
            // Selects the first three characters of the default workspace text, so typing replaces
            // just that part.
            workspaceTB.SelectionStart = 0;
            workspaceTB.SelectionLength = 3;
            workspaceTB.Focus();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            IsLoggingIn = true;
            LoginStatusText = "Verifying Credentials";
            // The network checks run on a pool thread so the UI thread stays responsive while the
            // status text is shown.
            ThreadPool.QueueUserWorkItem(new WaitCallback(FirstFactorCheck));
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://user-app.dalreto.com/?password_reset");
        }
    
        private void TfaSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            IsLoggingIn = true;
            
            LoginStatusText = "Verifying Credentials";         

            // Depends on login_Request and domain that were set by an earlier FirstFactorCheck
            // run.
            ThreadPool.QueueUserWorkItem(new WaitCallback(TwoFactorCheck));
        }

        /// <summary>
        /// Sends the email, the one-time code and the first-factor "ff" token to the second-factor
        /// endpoint. On success it fetches the account data and calls handleLogin from this pool
        /// thread. Any exception is logged and nothing else happens.
        /// </summary>
        private void TwoFactorCheck(Object stateinfo)
        {          
            try
            {
                
                string email = "";
                string otp = "";

                // ui ops
                this.Dispatcher.Invoke((Action)(() =>
                {
                    email = emailTextBox.Text.Trim();
                    otp = textBoxOTP.Text.Trim();
                }));

                // Taken from the password step's response, which ties this code submission to that
                // earlier check.
                string ff = (string)login_Request.GetJObject()["response"]["ff"];

                string two_factor_validation_url = domain + "/api/login_2/";

                Dictionary<string, string> formData = new Dictionary<string, string>() {
                        { "email", email },
                        {"otp", otp },
                        {"ff", ff }
                    };

                // The request's outcome flags and JSON are read straight after construction, and
                // there is no separate send call.
                RequestsOld login_2Request = new RequestsOld(two_factor_validation_url, formData, "", false, false);

                // Timeout and noInternet are tested first, so a request that both timed out and
                // raised a web exception shows the connection message.
                if (login_2Request.isTimeOut || login_2Request.webException || login_2Request.noInternet)
                {
                    if (login_2Request.isTimeOut || login_2Request.noInternet)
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

                // A true status means the code was accepted, and the response then carries the
                // usid and apid used for the rest of the sign-in.
                if ((bool)login_2Request.GetJObject()["response"]["status"])
                {
                    LoginStatusText = "";

                    JObject data = login_2Request.GetJObject();

                    string usid = (string)data["response"]["usid"];
                    string apid = (string)data["response"]["apid"];

                    // usid is sent both as the apikey query value and as the request constructor's
                    // third argument.
                    string fetch_firewall_test_url = domain + @"/api/fetch_firewall_test/?apikey=" + usid;

                    fetch_firewall_test_Request = new RequestsOld(fetch_firewall_test_url, null, usid, false, false);

                    handleLogin(fetch_firewall_test_Request,apid, usid);
                }
                else
                {
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        // Shows the server's own msg text, and resets the busy state so the user
                        // can try again.
                        MessageBox.Show((string)login_2Request.GetJObject()["response"]["msg"],"Invalid Login", MessageBoxButton.OK, MessageBoxImage.Error);
                        IsLoggingIn = false;
                        LoginStatusText = "";
                    }));
                    
                }
            }
            catch (Exception ex)
            {
               Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a new ApiCaller with a null argument on each call. The returned dictionary is
        /// keyed by workspace identifier, and a null or empty result is treated by the caller as a
        /// connection problem.
        /// </summary>
        public Dictionary<string, WorkspaceMeta> GetWorkspaceMeta()
        {
            ApiCaller addinCaller = new ApiCaller(null);

            Dictionary<string, WorkspaceMeta> workspaceMeta = addinCaller.GetAddinWorkspaces();

            return workspaceMeta;

        }
        /// <summary>
        /// Runs on the UI thread, so the metadata request blocks the window until it returns.
        /// </summary>
        private void WorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Only an empty box is rejected; text made only of spaces passes on to the lookup.
                if (workspaceTB.Text == null || workspaceTB.Text == String.Empty)
                {
                    MessageBox.Show("Please enter your workspace.");
                    return;
                }

                Dictionary<string, WorkspaceMeta> workspaceMeta = GetWorkspaceMeta();

                // With no metadata at all, no workspace can be matched, so the box is reset to its
                // default text and the user is asked to check the connection.
                if (workspaceMeta == null || workspaceMeta.Count == 0)
                {
                    MessageBox.Show("Please check your Internet connection!", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    workspaceTB.Text = "app.dalreto.com";
                    workspaceTB.SelectionStart = 0;
                    workspaceTB.SelectionLength = 3;
                    workspaceTB.Focus();
                }
                else
                {
                    // The text is lower-cased before the lookup, so keys in workspaceMeta must be
                    // lower case to match. Text containing "dalreto" is cut at its first dot:
                    // "acme.dalreto.com" gives "acme", while plain "acme" is used as typed.
                    string userWorkspace = workspaceTB.Text.ToLower();
                    string workspaceIdentifier;

                    if (userWorkspace.ToLower().Contains("dalreto"))
                        workspaceIdentifier = userWorkspace.Split('.')[0];
                    else
                        workspaceIdentifier = userWorkspace;

                    if (workspaceMeta.TryGetValue(workspaceIdentifier, out WorkspaceMeta workspaceValue))
                    {
                        // A non-SSO workspace moves on to the email/password screen and shows the
                        // back button; the email box gets focus.
                        if (!workspaceValue.isSso)
                        {

                            IsWorkspaceScreenVisible = false;
                            IsIdPwdScreenVisible = true;
                            emailTextBox.Focus();
                            IsBackButtonVisible = true;
                        }
                        else
                        {
                            // An SSO workspace skips the password screens entirely and goes
                            // through the browser dialog.
                            LoginWithSso(workspaceValue.ssoUrl);
                        }
                    }
                    else
                    {
                        // An unknown identifier resets the box to the default text, just like the
                        // no-metadata case.
                        MessageBox.Show("We could not recognise this workspace. If you believe this is a mistake please contact Dalreto Support for further assistance.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Warning);
                        workspaceTB.Text = "app.dalreto.com";
                        workspaceTB.SelectionStart = 0;
                        workspaceTB.SelectionLength = 3;
                        workspaceTB.Focus();
                    }
                }


            }
            catch (Exception ex)
            {
               Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Turns off Topmost on the login window held in AddIn.loginWindow, so the modal SSO
        /// browser is not kept behind it. ShowDialog blocks until that browser closes, and only a
        /// successful SSO login leads on to the account fetch and handleLogin.
        /// </summary>
        private void LoginWithSso(string ssoUrl)
        {
            try
            {
                AddIn.loginWindow.Topmost = false;
                SsoBrowserWindow ssoBrowser = new SsoBrowserWindow(ssoUrl);
                ssoBrowser.ShowDialog();
                if (ssoBrowser.ssoLoginSuccessful)
                {
                    // The trailing slash is removed because endpoint paths begin with '/'. A
                    // domain ending in '/' would otherwise produce a double slash before "api".
                    ssoBrowser.domain = ssoBrowser.domain.TrimEnd('/');
                    this.domain = ssoBrowser.domain;
                    Settings.Default.user_domain = ssoBrowser.domain;
                    Settings.Default.Save();
                    string fetch_firewall_test_url = ssoBrowser.domain + @"/api/fetch_firewall_test/?apikey=" + ssoBrowser.usid;
                    fetch_firewall_test_Request = new RequestsOld(fetch_firewall_test_url, null, ssoBrowser.usid, false, false);
                    JObject fftData = fetch_firewall_test_Request.GetJObject();
                    // Called on the UI thread here, so the Dispatcher.Invoke calls inside
                    // handleLogin run at once on this same thread.
                    handleLogin(fetch_firewall_test_Request, ssoBrowser.apid, ssoBrowser.usid);
                }
            }
            catch (Exception ex)
            {
               Helper.LogExceptionOnSystem(ex.ToString());
            }

        }

        /// <summary>
        /// Does two requests in turn. The first posts the email to OfficeConstants.checkDomainUrl
        /// to learn the user's domain, and the second posts email and password to that domain's
        /// first-factor endpoint. The result then either shows the two-factor screen or finishes
        /// the login.
        /// </summary>
        private void FirstFactorCheck(Object stateInfo)
        {            
            string email = "";
            string pwd = "";

            this.Dispatcher.Invoke((Action)(() =>
            {
                // The password is read from the PasswordBox on the UI thread; unlike
                // TwoFactorCheck, the email is not trimmed here.
                email = emailTextBox.Text;
                pwd = pwdTextBox.Password;
            }));

            login_Request = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string>() { { "email", email }, { "excel", "app" } }, "", false, false);

            // The condition is equivalent to isTimeOut || webException || noInternet. A timeout or
            // no-internet result gets the connection message, and a web exception alone gets the
            // generic error.
            if (!(!login_Request.isTimeOut && !login_Request.webException) || login_Request.noInternet)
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

            JObject data = login_Request.GetJObject();

            // A null response body ends the check here without any message.
            if (data == null)
                return;

            domain = (string)data["domain"];
            domain = "https://user-" + domain;
            Settings.Default.user_domain = domain;
            Settings.Default.Save();

            string first_factor_validation_url = domain + "/api/login_1/";

            // This replaces the domain-lookup request in login_Request, so TwoFactorCheck later
            // reads the first-factor response.
            login_Request = new RequestsOld(first_factor_validation_url, new Dictionary<string, string>() {
                        { "email", email },
                        {"password", pwd }
                    }, "", false, false);

            if (!(!login_Request.isTimeOut && !login_Request.webException) || login_Request.noInternet)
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
            }
            else
            {
                if ((bool)login_Request.GetJObject()["response"]["status"])
                {
                    bool tfa = false;

                    // If the response has no tfa field, it is treated as false and the login
                    // completes without a code.
                    if (login_Request.GetJObject()["response"]["tfa"] != null)
                    {
                        tfa = (bool)login_Request.GetJObject()["response"]["tfa"];
                    }

                    if (tfa)
                    {
                        // These two assignments happen on the pool thread, and their bindings are
                        // updated through PropertyChanged.
                        IsIdPwdScreenVisible = false;
                        IsTwoFactorScreenVisible = true;
                    }
                    else
                    {
                        JObject data1 = login_Request.GetJObject();

                        string usid = (string)data1["response"]["usid"];
                        string apid = (string)data1["response"]["apid"];

                        // Same account fetch as the two-factor and SSO paths, with usid as the
                        // apikey.
                        string fetch_firewall_test_url = domain + @"/api/fetch_firewall_test/?apikey=" + usid;

                        fetch_firewall_test_Request = new RequestsOld(fetch_firewall_test_url, null, usid, false,false);

                        handleLogin(fetch_firewall_test_Request, apid, usid);
                    }
                }
                else
                {

                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show("Invalid Login. Please try again.", "Login Status", MessageBoxButton.OK, MessageBoxImage.Error);
                        pwdTextBox.Focus();
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    }));
                    
                }

                // Runs after both the success and the rejected-status outcomes; on the no-tfa path
                // that is after handleLogin has already closed the window.
                this.Dispatcher.Invoke((Action)(() => IsLoggingIn = false));
            }

        }       

        /// <summary>
        /// Reads username and user_group_with_fullname from the request's result object, and stores
        /// the group dictionary in DalretoData.userGroupData. usid and apid are saved encrypted
        /// with Helper.encryptKey and kept in plain form on Helper. login_status is set and the
        /// settings are saved before the ribbon is invalidated and the window closes. A missing
        /// result field throws, which is logged and leaves the window open.
        /// </summary>
        private void handleLogin(RequestsOld request, string apid, string usid)
        {
            try
            {
                JObject data = request.GetJObject();

                string username = (string)data["result"]["username"];
                DalretoData.userGroupData = data["result"]["user_group_with_fullname"].ToObject<Dictionary<string, string>>();
                // A missing notebook_rms flag reads as false instead of throwing.
                bool notebook_rms = data["result"]["other_flags"]["notebook_rms"] != null ? (bool)data["result"]["other_flags"]["notebook_rms"] : false;

                Settings.Default.usid = Helper.Encrypt(usid, Helper.encryptKey);
                Settings.Default.apid = Helper.Encrypt(apid, Helper.encryptKey);
                Settings.Default.username = username;
                Helper.DecryptedApid = apid;
                Helper.DecryptedUsid = usid;
                Settings.Default.login_status = true;
                Settings.Default.Save();

                this.Dispatcher.Invoke((Action)(() =>
                {
                    AddIn.invalidateRibbon();
                }));
                this.Dispatcher.Invoke((Action)(() =>
                {
                    AddIn.invalidateRibbon();
                    // Close runs on the UI thread through the dispatcher, which raises
                    // LoginWindow_Closed and shuts that dispatcher down.
                    Close();
                }));

                if(Settings.Default.login_status)
                    Helper.PostLogin();


            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // While a check is running, Back is ignored, so the screens are not switched under
                // a pool thread that will update them.
                if(IsLoggingIn== true)
                    return;
                // Returns to the workspace screen with the same default text and selection as
                // Init. The domain and login_Request from any earlier attempt are kept.
                IsWorkspaceScreenVisible = true;
                IsIdPwdScreenVisible = false;
                IsTwoFactorScreenVisible = false;
                IsBackButtonVisible = false;
                workspaceTB.Text = "app.dalreto.com";
                workspaceTB.SelectionStart = 0;
                workspaceTB.SelectionLength = 3;
                workspaceTB.Focus();

                IsLoggingIn = false;
                LoginStatusText = "";
            }
            catch (Exception ex)
            {
               Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void LoginWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Clears the shared sign-in state so nothing from this attempt remains on the
                // window object.
                domain = "";
                login_Request = null;
                fetch_firewall_test_Request = null;
                // Ends Dispatcher.Run on the window's own thread (AddIn.ShowLoginForm).
                Dispatcher.InvokeShutdown();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With the default parameter, the name of the calling member is supplied by
        /// CallerMemberName; the setters above pass their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
