using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Misc;
using OfficeCommon.Models;
using PriteTec.Helpers;
using PriteTec.Properties;
using PriteTec.Views;
using PriteTec.Windows;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace PriteTec.ViewModels
{
    /// <summary>
    /// Sign-in steps of the LoginControl: workspace, then single sign-on or email and password,
    /// then a one-time code when the server asks for it, ending in the firewall test.
    /// </summary>
    public class LoginVM : BaseViewModel
    {
        MainVM mainVM;
        RequestsOld login_Request;
        public string domain;

        private bool _IsWorkspaceScreenVisible;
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

        private bool _IsIdPwdScreenVisible;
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

        private bool _IsTwoFactorScreenVisible;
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

        private bool _IsBackButtonVisible;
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

        private bool _IsLoggingIn;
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

        private string _LoginStatusText;
        public string LoginStatusText
        {
            get { return _LoginStatusText; }
            set
            {
                if (value != _LoginStatusText)
                {
                    _LoginStatusText = value;
                    NotifyPropertyChanged("LoginStatusText");
                }
            }
        }

        public ICommand SubmitCmd { get; set; }
        public ICommand BackCmd { get; set; }

        public LoginControl Control { get; private set; }

        public LoginVM(MainVM MainVM)
        {
            mainVM = MainVM;
            SubmitCmd = new DelegateCommand(Submit);
            BackCmd = new DelegateCommand(Back);
        }

        public void SetControl(LoginControl control)
        {
            Control = control;
            Back();
        }

        void Submit()
        {
            if (IsLoggingIn) return;
            if (IsWorkspaceScreenVisible)
            {
                WorkspaceSubmit();
                return;
            }
            IsLoggingIn = true;
            LoginStatusText = "Verifying Credentials";
            // Network calls run on a pool thread so the window stays responsive.
            if (IsTwoFactorScreenVisible)
                ThreadPool.QueueUserWorkItem(TwoFactorCheck);
            else
                ThreadPool.QueueUserWorkItem(FirstFactorCheck);
        }

        void Back()
        {
            try
            {
                if (IsLoggingIn) return;
                IsWorkspaceScreenVisible = true;
                IsIdPwdScreenVisible = false;
                IsTwoFactorScreenVisible = false;
                IsBackButtonVisible = false;
                LoginStatusText = "";
                ResetWorkspace();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        void ResetWorkspace()
        {
            Control.workspaceTB.Text = "app.dalreto.com";
            Control.SelectWorkspace();
        }

        void WorkspaceSubmit()
        {
            try
            {
                if (string.IsNullOrEmpty(Control.workspaceTB.Text))
                {
                    MessageBox.Show("Please enter your workspace.");
                    return;
                }

                Dictionary<string, WorkspaceMeta> workspaceMeta = new ApiCaller(null).GetAddinWorkspaces();
                if (workspaceMeta == null || workspaceMeta.Count == 0)
                {
                    MessageBox.Show("Please check your Internet connection!", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    ResetWorkspace();
                    return;
                }

                string workspace = Control.workspaceTB.Text.ToLower();
                // The default text "app.dalreto.com" gives the key "app"; other text is looked up whole.
                string key = workspace.Contains("dalreto") ? workspace.Split('.')[0] : workspace;
                WorkspaceMeta workspaceFound;
                if (!workspaceMeta.TryGetValue(key, out workspaceFound))
                {
                    MessageBox.Show("We could not recognise this workspace. If you believe this is a mistake please contact Dalreto Support for further assistance.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    ResetWorkspace();
                }
                else if (!workspaceFound.isSso)
                {
                    IsWorkspaceScreenVisible = false;
                    IsIdPwdScreenVisible = true;
                    IsBackButtonVisible = true;
                    Control.UserNameTextBox.Focus();
                }
                else
                    LoginWithSso(workspaceFound.ssoUrl);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        void LoginWithSso(string ssoUrl)
        {
            SsoBrowserWindow ssoBrowserWindow = new SsoBrowserWindow(ssoUrl);
            ssoBrowserWindow.ShowDialog();
            // Closing the browser without signing in leaves the workspace screen as it is.
            if (!ssoBrowserWindow.ssoLoginSuccessful) return;
            domain = ssoBrowserWindow.domain.TrimEnd('/');
            Settings.Default.UserDomain = domain;
            Settings.Default.Save();
            string usid = ssoBrowserWindow.usid, apid = ssoBrowserWindow.apid;
            ThreadPool.QueueUserWorkItem(state => HandleLogin(apid, usid));
        }

        /// <summary>
        /// Shows the failure of a request, if any, and clears the busy state; true when it failed.
        /// </summary>
        bool RequestFailed(RequestsOld request)
        {
            if (!request.isTimeOut && !request.webException && !request.noInternet && request.GetJObject() != null)
                return false;
            string message = request.isTimeOut || request.noInternet ? "Please check your Internet Connection." : "Some error occurred";
            Control.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(message, " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                LoginStatusText = "";
                IsLoggingIn = false;
            });
            return true;
        }

        void FirstFactorCheck(object stateInfo)
        {
            try
            {
                string email = "";
                string pwd = "";
                Control.Dispatcher.Invoke(() =>
                {
                    email = Control.UserNameTextBox.Text.Trim();
                    pwd = Control.PasswordTextBox.Password;
                });

                login_Request = new RequestsOld(OfficeConstants.checkDomainUrl, new Dictionary<string, string>
                {
                    { "email", email },
                    { "excel", "app" }
                }, "", false);
                if (RequestFailed(login_Request)) return;

                domain = "https://user-" + (string)login_Request.GetJObject()["domain"];
                Settings.Default.UserDomain = domain;
                Settings.Default.Save();

                login_Request = new RequestsOld(domain + "/api/login_1/", new Dictionary<string, string>
                {
                    {"email",email},
                    {"password",pwd }
                }, "", false);
                if (RequestFailed(login_Request)) return;

                JObject response = (JObject)login_Request.GetJObject()["response"];
                if ((bool)response["status"])
                {
                    // A reply without "tfa" needs no code; with it, login_Request keeps this reply
                    // for the "ff" value of the second step.
                    if (response["tfa"] != null && (bool)response["tfa"])
                    {
                        Control.Dispatcher.Invoke(() =>
                        {
                            IsIdPwdScreenVisible = false;
                            IsTwoFactorScreenVisible = true;
                            LoginStatusText = "";
                            IsLoggingIn = false;
                            Control.TextBoxOTP.Focus();
                        });
                    }
                    else
                        HandleLogin((string)response["apid"], (string)response["usid"]);
                }
                else
                {
                    Control.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Invalid Login. Please try again.", "Login Status", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                        Control.PasswordTextBox.Focus();
                    });
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Control.Dispatcher.Invoke(() => { LoginStatusText = ""; IsLoggingIn = false; });
            }
        }

        void TwoFactorCheck(object stateInfo)
        {
            try
            {
                string email = "";
                string otp = "";
                Control.Dispatcher.Invoke(() =>
                {
                    email = Control.UserNameTextBox.Text.Trim();
                    otp = Control.TextBoxOTP.Text.Trim();
                });
                string ff = (string)login_Request.GetJObject()["response"]["ff"];

                RequestsOld login_2Request = new RequestsOld(domain + "/api/login_2/", new Dictionary<string, string>
                {
                    {"email",email},
                    {"otp",otp },
                    {"ff",ff }
                }, "", false);
                if (RequestFailed(login_2Request)) return;

                JObject response = (JObject)login_2Request.GetJObject()["response"];
                if ((bool)response["status"])
                    HandleLogin((string)response["apid"], (string)response["usid"]);
                else
                {
                    Control.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show((string)response["msg"], "Invalid Login", MessageBoxButton.OK, MessageBoxImage.Error);
                        LoginStatusText = "";
                        IsLoggingIn = false;
                    });
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Control.Dispatcher.Invoke(() => { LoginStatusText = ""; IsLoggingIn = false; });
            }
        }

        /// <summary>
        /// Shared end of all sign-in paths: reads the user from the firewall test, stores the keys
        /// (encrypted) and shows the uploader.
        /// </summary>
        void HandleLogin(string apid, string usid)
        {
            try
            {
                RequestsOld firewallTest = new RequestsOld(domain + "/api/fetch_firewall_test/?apikey=" + usid, null, usid, false);
                if (RequestFailed(firewallTest)) return;
                JObject result = firewallTest.GetJObject();
                string email = (string)result["result"]["username"];
                DalretoData.userGroupData = result["result"]["user_group_with_fullname"].ToObject<Dictionary<string, string>>();

                Settings.Default.USID = Helper.Encrypt(usid, Helper.encryptKey);
                Settings.Default.APID = Helper.Encrypt(apid, Helper.encryptKey);
                Helper.DecryptedApid = apid;
                Helper.DecryptedUsid = usid;
                Control.Dispatcher.Invoke(() =>
                {
                    mainVM.UserName = email;
                    LoginStatusText = "";
                    IsLoggingIn = false;
                    mainVM.IsUserLoggedIn = true;
                });
                mainVM.MakeChildVmDbCalls();
                ThreadPool.QueueUserWorkItem(mainVM.CheckForUpdatesBG);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                Control.Dispatcher.Invoke(() => { LoginStatusText = ""; IsLoggingIn = false; });
            }
        }
    }
}
