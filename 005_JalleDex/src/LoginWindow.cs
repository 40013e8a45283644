/*
 * Runs a staged sign-in window: the user enters a workspace host, which is matched against fetched
 * workspace metadata, and then either signs in through a browser dialog (SSO) or through email and
 * password, with an optional one-time-code step. Button handlers hand the network checks to the
 * thread pool, and those workers read and update controls through Dispatcher.Invoke. Every
 * successful path ends in HandleLogin, which reads the user details from the fetch_firewall_test
 * response, saves the ids and login flag to settings, refreshes the ribbon and closes the window.
 * The fields domain and login_Request carry state between stages, so TwoFactorCheck can only work
 * after FirstFactorCheck has run in the same window.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using JalleDex.Properties;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalleDex.Windows;
using System.Web;
using OfficeCommon.Models;
using OfficeCommon;
using JalleDex.Misc;

#endregion

namespace JalleDex
{
	public partial class LoginWindow : Window, INotifyPropertyChanged
	{

		#region Global Variables

		/// <summary>
		/// Holds the latest login-stage request; after FirstFactorCheck it is the login_1 response,
		/// whose "response.ff" value TwoFactorCheck sends on.
		/// </summary>
		private RequestsOld login_Request = null;
		private RequestsOld fetch_firewall_test_Request = null;
		/// <summary>
		/// Base URL of the user's server, to which every API path is appended; set by
		/// FirstFactorCheck or by the SSO dialog and emptied when the window closes.
		/// </summary>
		public string domain;

		/// <summary>
		/// These flags choose which of the workspace, email/password and code screens is shown
		/// through the bindings; Init starts on the workspace screen.
		/// </summary>
		bool _IsWorkspaceScreenVisible;
		bool _IsIdPwdScreenVisible = false;
		bool _IsTwoFactorScreenVisible = false;
		bool _IsBackButtonVisible = false;
		/// <summary>
		/// True while a thread-pool check is running; BackButton_Click does nothing while it is
		/// set.
		/// </summary>
		bool _IsLoggingIn = false;
		string _WorkspaceText;
		string _LoginStatusText;
		#endregion

		#region Public Variables

		/// <summary>
		/// Each bindable property raises PropertyChanged only when the value really changes, so
		/// repeated assignments cause no extra binding updates.
		/// </summary>
		public bool IsWorkspaceScreenVisible
		{
			get { return _IsWorkspaceScreenVisible; }
			set
			{
				if (value != _IsWorkspaceScreenVisible)
				{
					_IsWorkspaceScreenVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsIdPwdScreenVisible
		{
			get { return _IsIdPwdScreenVisible; }
			set
			{
				if (value != _IsIdPwdScreenVisible)
				{
					_IsIdPwdScreenVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsTwoFactorScreenVisible
		{
			get { return _IsTwoFactorScreenVisible; }
			set
			{
				if (value != _IsTwoFactorScreenVisible)
				{
					_IsTwoFactorScreenVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsBackButtonVisible
		{
			get { return _IsBackButtonVisible; }
			set
			{
				if (value != _IsBackButtonVisible)
				{
					_IsBackButtonVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsLoggingIn
		{
			get { return _IsLoggingIn; }
			set
			{
				if (value != _IsLoggingIn)
				{
					_IsLoggingIn = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string WorkspaceText
		{
			get { return _WorkspaceText; }
			set
			{
				if (value != _WorkspaceText)
				{
					_WorkspaceText = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string LoginStatusText
		{
			get { return _LoginStatusText; }
			set
			{
				if (value != _LoginStatusText)
				{
					_LoginStatusText = value;
					NotifyPropertyChanged();
					// Unlike the other properties, the status text also calls
					// Helper.ProcessUITasks after notifying, so a new status can be shown while
					// the caller keeps working.
					Helper.ProcessUITasks();
				}
			}
		}

		#endregion

		#region Constructor

		public LoginWindow()
		{
			InitializeComponent();
			// Binding to the window itself lets the XAML reach the properties above; Init runs
			// after InitializeComponent because it uses named controls.
			this.DataContext = this;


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

			// Selecting the first three characters covers the first label of the default host, so
			// typing a workspace name replaces only that label.
			workspaceTB.Text = "app.dalreto.com";
			workspaceTB.SelectionStart = 0;
			workspaceTB.SelectionLength = 3;

			workspaceTB.Focus();
		}

		#endregion

		#region Login For Addin


		private void LoginButton_Click(object sender, RoutedEventArgs e)
		{
			IsLoggingIn = true;
			LoginStatusText = "Verifying Credentials";
			// The check runs on the thread pool so the UI stays responsive; FirstFactorCheck
			// clears IsLoggingIn and the status text on each of its outcomes that shows a message.
			ThreadPool.QueueUserWorkItem(FirstFactorCheck);
		}

		private void ForgotPassword_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://user-app.dalreto.com/?password_reset");
		}

		private void TfaSubmitButton_Click(object sender, RoutedEventArgs e)
		{
			IsLoggingIn = true;
			LoginStatusText = "Verifying Credentials";
			ThreadPool.QueueUserWorkItem(TwoFactorCheck);
		}

		/// <summary>
		/// Posts the email, the typed code and the "ff" value from the first-factor response to
		/// login_2, then on success fetches user info and finishes through HandleLogin; exceptions
		/// are only logged.
		/// </summary>
		void TwoFactorCheck(object stateinfo)
		{
			try
			{
				string email = "";
				string otp = "";

				// Invoke is synchronous, so both strings are filled in before the request below is
				// built.
				Dispatcher.Invoke(() =>
				{
					email = emailTextBox.Text.Trim();
					otp = textBoxOTP.Text.Trim();
				});

				var ff = login_Request.GetJObject()["response"]["ff"];
				var link = domain + "/api/login_2/";

				var login_2Request = new RequestsOld(link, new Dictionary<string, string>
				{
					{"email",email},
					{"otp",otp},
					{"ff",(string)ff }
				}, "", false);

				// The timeout is tested first, so when both flags are set the connection message
				// wins.
				if (login_2Request.isTimeOut || login_2Request.webException)
				{
					if (login_2Request.isTimeOut)
					{
						Dispatcher.Invoke(() =>
						{
							MessageBox.Show("Please check your Internet Connection.");
							LoginStatusText = "";
							IsLoggingIn = false;
						});
					}
					else if (login_2Request.webException)
					{
						Dispatcher.Invoke(() =>
						{
							MessageBox.Show("Dalreto Servers are Down. Please try again after some time.");
							LoginStatusText = "";
							IsLoggingIn = false;
						});
					}

					return;
				}

				if ((bool)login_2Request.GetJObject()["response"]["status"])
				{
					LoginStatusText = "";
					JObject temp = login_2Request.GetJObject();
					string usid = (string)temp["response"]["usid"];
					string apid = (string)temp["response"]["apid"];

					// The usid is passed both as the apikey query value and as the request's third
					// argument.
					var temp_link = domain + "/api/fetch_firewall_test/?apikey=" + usid;
					fetch_firewall_test_Request = new RequestsOld(temp_link, null, usid, false);
					HandleLogin(fetch_firewall_test_Request, apid, usid);
				}
				else
				{
					Dispatcher.Invoke(() =>
					{
						MessageBox.Show((string)login_2Request.GetJObject()["response"]["msg"], "Invalid Login", MessageBoxButton.OK, MessageBoxImage.Error);
						IsLoggingIn = false;
						LoginStatusText = "";
					});

				}
			}
			catch (Exception ex)
			{
				Helper.LogExceptionOnSystem(ex.ToString());
			}
		}

		/// <summary>
		/// Returns workspace metadata keyed by workspace name; the caller treats null or an empty
		/// result as a connection problem.
		/// </summary>
		public Dictionary<string, WorkspaceMeta> GetWorkspaceMeta()
		{
			ApiCaller apiCaller = new ApiCaller(null);
			Dictionary<string, WorkspaceMeta> workspaceDict = apiCaller.GetAddinWorkspaces();
			return workspaceDict;
		}

		/// <summary>
		/// Runs on the UI thread, so the window waits while the workspace list is fetched.
		/// </summary>
		private void WorkspaceButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (workspaceTB.Text == null || workspaceTB.Text == string.Empty)
				{
					MessageBox.Show("Please enter your workspace.");
					return;
				}

				Dictionary<string, WorkspaceMeta> workspaceDict = GetWorkspaceMeta();

				if (workspaceDict == null || workspaceDict.Count == 0)
				{
					MessageBox.Show("Please check your Internet connection!", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					workspaceTB.Text = "app.dalreto.com";
					workspaceTB.SelectionStart = 0;
					workspaceTB.SelectionLength = 3;
					workspaceTB.Focus();
				}
				else
				{
					string domainUrl = workspaceTB.Text.ToLower();

					// Hosts containing "dalreto" are cut to their first label, e.g.
					// "acme.dalreto.com" gives "acme"; any other text is used whole as the key.
					string workspace;
					if (domainUrl.ToLower().Contains("dalreto"))
						workspace = domainUrl.Split('.')[0];
					else
						workspace = domainUrl;

					WorkspaceMeta workspaceMeta;

					// The lookup uses the lowercased text, whole or cut to its first label as
					// described above.
					bool wMatch = workspaceDict.TryGetValue(workspace, out workspaceMeta);
					if (wMatch)
					{
						// Password workspaces switch to the email/password screen and show the
						// back button; SSO workspaces go straight to the browser dialog.
						if (!workspaceMeta.isSso)
						{
							IsWorkspaceScreenVisible = false;
							IsIdPwdScreenVisible = true;
							emailTextBox.Focus();
							IsBackButtonVisible = true;
						}

						else
						{
							LoginWithSso(workspaceMeta.ssoUrl);
						}
					}
					else
					{
						MessageBox.Show("We could not recognise this workspace. If you believe this is a mistake please contact Dalreto Support for further assistance.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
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
		/// Opens the SSO browser modally and only acts once it reports success; the trailing slash
		/// is trimmed so that appending "/api/..." gives a single slash, and the domain is saved to
		/// settings before the user info is fetched.
		/// </summary>
		private void LoginWithSso(string ssoUrl)
		{
			try
			{
				SsoBrowserWindow ssoBrowserWindow = new SsoBrowserWindow(ssoUrl);
				ssoBrowserWindow.ShowDialog();
				if (ssoBrowserWindow.ssoLoginSuccessful)
				{
					ssoBrowserWindow.domain = ssoBrowserWindow.domain.TrimEnd('/');
					domain = ssoBrowserWindow.domain;

					Settings.Default.user_domain = ssoBrowserWindow.domain;
					Settings.Default.Save();

					var temp_link = ssoBrowserWindow.domain + "/api/fetch_firewall_test/?apikey=" + ssoBrowserWindow.usid;
					fetch_firewall_test_Request = new RequestsOld(temp_link, null, ssoBrowserWindow.usid, false);

					JObject temp = fetch_firewall_test_Request.GetJObject();
					HandleLogin(fetch_firewall_test_Request, ssoBrowserWindow.apid, ssoBrowserWindow.usid);
				}
			}
			catch (Exception ex)
			{
				Helper.LogExceptionOnSystem(ex.ToString());
			}
		}

		#endregion

		#region First Factor Check
		/// <summary>
		/// Makes two requests in turn: the first sends the email to the domain-check endpoint to
		/// learn the user's server, the second posts email and password to that server's login_1.
		/// </summary>
		private void FirstFactorCheck(object stateInfo)
		{
			string email = "";
			string pwd = "";

			Dispatcher.Invoke(() =>
			{
				email = emailTextBox.Text;
				pwd = pwdTextBox.Password;

			});

			login_Request = new RequestsOld(OfficeCommon.OfficeConstants.checkDomainUrl, new Dictionary<string, string>
			{
				{"email",email },
				{"excel","app" }
			}, "", false);


			// A timeout or no connection gets the connection message; any other web error gets a
			// generic one.
			if (login_Request.isTimeOut || login_Request.webException || login_Request.noInternet)
			{
				if (login_Request.isTimeOut || login_Request.noInternet)
				{
					Dispatcher.Invoke(() =>
					{
						MessageBox.Show("Please check your Internet Connection.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
						LoginStatusText = "";
						IsLoggingIn = false;

					});
				}
				else if (login_Request.webException)
				{
					Dispatcher.Invoke(() =>
					{
						MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
						LoginStatusText = "";
						IsLoggingIn = false;
					});
				}
			}
			else
			{
				JObject objResponse = login_Request.GetJObject();
				if (objResponse == null)
					return;
				domain = (string)login_Request.GetJObject()["domain"];
				domain = "https://user-" + domain;

				Settings.Default.user_domain = domain;
				Settings.Default.Save();


				var link = domain + "/api/login_1/";

				login_Request = new RequestsOld(link, new Dictionary<string, string>
					{
						{"email",email },
						{"password",pwd}
					}, "", false);

				if (login_Request.isTimeOut || login_Request.webException || login_Request.noInternet)
				{
					if (login_Request.isTimeOut || login_Request.noInternet)
					{
						Dispatcher.Invoke(() =>
						{
							MessageBox.Show("Please check your Internet Connection.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
							LoginStatusText = "";
							IsLoggingIn = false;
						});
					}
					else if (login_Request.webException)
					{
						Dispatcher.Invoke(() =>
						{
							MessageBox.Show("Some error occurred", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
							LoginStatusText = "";
							IsLoggingIn = false;
						});
					}
				}
				else
				{
					if ((bool)login_Request.GetJObject()["response"]["status"])
					{
						bool tfa = false;
						// The "tfa" field is optional; when it is absent the login is treated as
						// single-factor.
						if (login_Request.GetJObject()["response"]["tfa"] != null)
						{
							tfa = (bool)login_Request.GetJObject()["response"]["tfa"];
						}
						if (tfa)
						{
							// Switching to the code screen leaves login_Request holding the
							// login_1 response that TwoFactorCheck reads.
							IsIdPwdScreenVisible = false;
							IsTwoFactorScreenVisible = true;

						}

						else
						{
							JObject temp = login_Request.GetJObject();
							string usid = (string)temp["response"]["usid"];
							string apid = (string)temp["response"]["apid"];

							link = domain + "/api/fetch_firewall_test/?apikey=" + usid;
							fetch_firewall_test_Request = new RequestsOld(link, null, usid, false);
							HandleLogin(fetch_firewall_test_Request, apid, usid);
						}

					}
					else
					{
						Dispatcher.Invoke(() =>
						{
							MessageBox.Show("Invalid Login. Please try again.", "Login Status", MessageBoxButton.OK, MessageBoxImage.Error);
							pwdTextBox.Focus();
							LoginStatusText = "";
							IsLoggingIn = false;
						});
					}

					// Reached after both the success and failure branches, so the busy flag is
					// cleared and the code screen can be used; on the single-factor path
					// HandleLogin has already asked the window to close.
					Dispatcher.Invoke(() => IsLoggingIn = false);
				}
			}
		}

		#endregion

		/// <summary>
		/// Reads username, user groups and flags from the "result" object, stores the ids,
		/// refreshes the ribbon and closes the window; any parse failure is logged and the window
		/// stays open.
		/// </summary>
		private void HandleLogin(RequestsOld request, string apid, string usid)
		{

			try
			{
				JObject fetch_firewall_test_response = request.GetJObject();
				string username = (string)fetch_firewall_test_response["result"]["username"];
				// The group object is serialized and deserialized again to turn the JSON token
				// into a string-to-string dictionary for userGroupData.
				var userGroupDicJson = JsonConvert.SerializeObject(fetch_firewall_test_response["result"]["user_group_with_fullname"]);
				var userGroupDic = JsonConvert.DeserializeObject<Dictionary<string, string>>(userGroupDicJson);
				DalretoData.userGroupData = userGroupDic;
				// A missing notebook_rms flag counts as false.
				bool isNotebookRMS = fetch_firewall_test_response["result"]["other_flags"]["notebook_rms"] != null ? (bool)fetch_firewall_test_response["result"]["other_flags"]["notebook_rms"] : false;

				// Settings keep encrypted ids, while Helper keeps the plain values for the current
				// session.
				Properties.Settings.Default.usid = Helper.Encrypt(usid, Helper.encryptKey);
				Properties.Settings.Default.apid = Helper.Encrypt(apid, Helper.encryptKey);
				Properties.Settings.Default.username = username;
				Helper.DecryptedApid = apid;
				Helper.DecryptedUsid = usid;
				Properties.Settings.Default.login_status = true;
				Properties.Settings.Default.Save();

				Dispatcher.Invoke(() =>
				{
					PowerPointRibbon.invalidateRibbon();
				});


				// Closing goes through the dispatcher because HandleLogin may be called from a
				// thread-pool worker.
				Dispatcher.Invoke(() =>
				{

					PowerPointRibbon.invalidateRibbon();
					this.Close();
				});

				// login_status was set to true above, so PostLogin runs whenever the earlier steps
				// did not throw.
				if (Properties.Settings.Default.login_status)		//user properly login
				{
					Helper.PostLogin();
				}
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
				// Going back is refused mid-request so a running worker cannot update screens the
				// user has left.
				if (IsLoggingIn)
					return;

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

		#region Property Changed
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName supplies the calling property's name, so setters call this without
		/// arguments.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		private void LoginWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				// Clearing the shared state means a new login window starts with no leftover
				// domain or request.
				domain = "";
				login_Request = null;
				fetch_firewall_test_Request = null;
			}
			catch (Exception ex)
			{
				Helper.LogExceptionOnSystem(ex.ToString());
			}
		}
	}

}
