/*
 * Starts the WPF application as a single instance and keeps shared process-wide helpers. The first
 * launch owns a named mutex and runs a background listener on a named event; any later launch sets
 * that event so the first instance brings its window forward, then shuts itself down. The first
 * instance restores stored ids into Helper's static fields, checks the session with a sample
 * ticker lookup, opens the primary window, and then either loads data or shows the login control.
 * Helper's HTTP setup picks a proxy handler and tests it through DownloadPageAsync, which leaves
 * its result in the shared testStatusCode. The other Helper methods cover AES text encryption,
 * logging to a file that is cleared once it grows too large, and queuing note updates on the
 * thread pool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using OfficeCommon.Models;
using PriteTec.ViewModels;
using OfficeCommon;
using PriteTec.Helpers;
using System.Collections.Generic;
using PriteTec.Windows;
using PriteTec.Forms;
using PriteTec.Properties;

namespace PriteTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Created only in the first instance; a second launch leaves it null, which is why
        /// Application_SessionEnding checks it.
        /// </summary>
        public MainVM mainVM;
        public PrimaryWindow primaryWindow;

        /// <summary>
        /// Every launch must use the same name so that a second launch reaches the event the first
        /// instance waits on.
        /// </summary>
        const string UniqueEventName = "{GUID}";
        const string UniqueMutexName = "{GUID12}";
        private System.Threading.EventWaitHandle eventWaitHandle;
 
        private System.Threading.Mutex mutex;
 
        /// <summary>
        /// True only in a launch that found a running instance, signalled it and is shutting down.
        /// </summary>
        public bool IsSecondApp { get; set; }
 
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // The |= adds TLS 1.1 and 1.2 while keeping any protocols already enabled, and it
                // runs before any HTTP call below.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                SessionEnding += Application_SessionEnding;
                Directory.CreateDirectory(OfficeConstants.priteTecFilesDir);
                IsSecondApp = false;
                bool aIsNewInstance;
                // Asks for initial ownership; aIsNewInstance is true only when this call created
                // the mutex, meaning no other instance holds it.
                mutex = new System.Threading.Mutex(true, UniqueMutexName, out aIsNewInstance);
                // AutoReset means each Set releases the waiting listener once and then resets, so
                // each extra launch triggers one BringToForeground.
                eventWaitHandle = new System.Threading.EventWaitHandle(false,
                                                         System.Threading.EventResetMode.AutoReset, UniqueEventName);
                GC.KeepAlive(mutex);
 
                if (aIsNewInstance)
                {
                    // The listener blocks in WaitOne for the life of the process and hands each
                    // wake-up to the UI thread through the Dispatcher, because the window may only
                    // be touched there. IsBackground stops it from keeping the process alive at
                    // exit.
                    Thread t = new Thread(() => {
                        while (eventWaitHandle.WaitOne())
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)(()=> ((PrimaryWindow)Application.Current.MainWindow).BringToForeground()));
                        }
                    });
                    t.IsBackground = true;
                    t.Start();
                    mainVM = new MainVM();
                    if (mainVM.IsUserLoggedIn)
                    {
                        // Each id is decrypted only while still empty. Any failure leaves "",
                        // which is the same value that marks it as not yet loaded.
                        if (Helper.DecryptedApid == "")
                        {
                            try
                            {
                                Helper.DecryptedApid = Helper.Decrypt(Settings.Default.APID, Helper.encryptKey);
                            }
                            catch
                            {
                                Helper.DecryptedApid = "";
                            }
                        }
                        if (Helper.DecryptedUsid == "")
                        {
                            try
                            {
                                Helper.DecryptedUsid = Helper.Decrypt(Settings.Default.USID, Helper.encryptKey);
                            }
                            catch
                            {
                                Helper.DecryptedUsid = "";
                            }
                        }
                    }
                    // When online, a one-ticker lookup checks the session: an empty result clears
                    // IsUserLoggedIn so the login control is shown. Offline, the stored login
                    // state is kept as it is.
                    if (CommonHelper.CheckInternetConnection())
                    {
                        ApiCaller tickerCaller = new ApiCaller();
                        List<string> reTickersSample = new List<string>() { "aapl" };
                        Dictionary<string, string> allreTickers = tickerCaller.FetchExcelTickerLabels(reTickersSample);
                        if (!allreTickers.Any())
                        {
                            mainVM.IsUserLoggedIn = false;
                        }
                    }
                    // The window is opened after the session check because its width depends on
                    // IsUserLoggedIn. It is opened before the branch so that both the data calls
                    // and the login control have a window.
                    OpenPrimaryWindow();
                    if (mainVM.IsUserLoggedIn)
                    {
                        mainVM.MakeChildVmDbCalls();
                        // The update check runs on the thread pool so startup does not wait for
                        // it.
                        ThreadPool.QueueUserWorkItem(mainVM.CheckForUpdatesBG);
                    }
                    else
                        mainVM.ShowLoginControl();
                }
                else
                {
                    // This branch runs in the second launch only: it wakes the first instance's
                    // listener and exits without creating mainVM or a window.
                    eventWaitHandle.Set();
                    IsSecondApp = true;
                    Current.Shutdown();
                }
            }
            catch (Exception exception)
            {
                // Any startup exception is logged and swallowed, so the app keeps running with
                // whatever state was already built.
                Helper.LogExceptionOnSystem(exception.ToString());
            }
        }

        /// <summary>
        /// Lets a restarted copy take the single-instance mutex while this process shuts down.
        /// </summary>
        public void ReleaseSingleInstance()
        {
            // ReleaseMutex throws unless it is called on the thread that owns the mutex, which is
            // the startup thread that created it with initial ownership.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Pending uploads are written to disk when Windows logs off or shuts down.
            if (mainVM!=null && mainVM.UploadStatusViewModel != null)
            {
                mainVM.UploadStatusViewModel.SaveAllUploadsToDisc();
            }
        }

        public void OpenPrimaryWindow()
        {
            try
            {
                // The window is handed to mainVM through SetControl before the uploader-closing
                // event is wired through mainVM.PrimaryWindowControl.
                primaryWindow = new PrimaryWindow { DataContext = mainVM };
                mainVM.SetControl(primaryWindow);
                mainVM.PrimaryWindowControl.OnUploaderClosing += mainVM.UploadStatusViewModel.PrimaryWindowControl_OnUploaderClosing;
                // The window is 1100 wide for the logged-in layout and 400 wide for the login
                // control.
                primaryWindow.Width = mainVM.IsUserLoggedIn ? 1100 : 400;
                primaryWindow.Show();
            }
            catch (Exception exception)
            {
                Helper.LogExceptionOnSystem(exception.ToString());
            }
        }
    }

    /// <summary>
    /// Static members here are shared by the whole process, so a value written on any thread is
    /// seen by every caller.
    /// </summary>
    class Helper
    {
        public static bool IsUpDownClicked = false;
        /// <summary>
        /// Holds the most recent DownloadPageAsync result: the HTTP status, 407 when a proxy needs
        /// authentication, or -1 for other failures. Callers read it right after each probe.
        /// </summary>
        public static int testStatusCode = 0;
        /// <summary>
        /// Set by CheckInternetConnection: true when the test request failed.
        /// </summary>
        public static bool noInternet = false;
        public static List<UserEntity> UserEntityData;
        public static List<TickerInfo> UsedTickers;
        /// <summary>
        /// Plain text of the stored APID. An empty string means it has not been loaded or could not
        /// be decrypted.
        /// </summary>
        public static string DecryptedApid
        {
            get
            {
                return _DecryptedApid;
            }
            set
            {
                _DecryptedApid = value;
            }
        }
        
        /// <summary>
        /// Plain text of the stored USID, which GetHttpClient sends as the "usid" cookie.
        /// </summary>
        public static string DecryptedUsid
        {
            get
            {
                return _DecryptedUsid;
            }
            set
            {
                _DecryptedUsid = value;
            }
        }

        public static HttpClient httpClient = null;
        /// <summary>
        /// The UTF-8 bytes of this string become the AES key, so they must be 16, 24 or 32 bytes
        /// long; otherwise setting Key throws and Encrypt and Decrypt return "".
        /// </summary>
        public static string encryptKey = "<encryption-key>";
        /// <summary>
        /// Serializes appends to the log file across threads.
        /// </summary>
        static readonly ReaderWriterLock locker = new ReaderWriterLock();
        private static string _DecryptedApid = "";
        private static string _DecryptedUsid = "";
        /// <summary>
        /// Turns UTF-8 text into AES-ECB with PKCS7 padding and then into Base64. A 5-byte input
        /// pads to one 16-byte block, giving 24 Base64 characters; a 16-byte input gains a full
        /// padding block, giving 32 bytes and 44 characters. Any failure, including null input,
        /// returns "".
        /// </summary>
        public static string Encrypt(string input, string key)
        {
            try
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                AesCryptoServiceProvider rijndaelCipher = new AesCryptoServiceProvider()
                {
                    Key = Encoding.UTF8.GetBytes(key),
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                };

                ICryptoTransform transform = rijndaelCipher.CreateEncryptor();
                byte[] cipherText = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                rijndaelCipher.Clear();
                return Convert.ToBase64String(cipherText, 0, cipherText.Length);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Reverses Encrypt: Base64 to bytes, AES decryption, then UTF-8 text. Empty input, bad
        /// Base64, a wrong key or bad padding all return "", so callers cannot tell an empty
        /// plaintext from a failure.
        /// </summary>
        public static string Decrypt(string input, string key)
        {
            try
            {
                byte[] inputBytes = Convert.FromBase64String(input);
                AesCryptoServiceProvider rijndaelCipher = new AesCryptoServiceProvider()
                {
                    Key = Encoding.UTF8.GetBytes(key),
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                };

                ICryptoTransform transform = rijndaelCipher.CreateDecryptor();
                if (inputBytes.Length == 0)
                    return "";
                byte[] cipherText = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                rijndaelCipher.Clear();
                return Encoding.UTF8.GetString(cipherText);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        
        /// <summary>
        /// Builds the handler for the current proxy mode and tests it against a fixed URL. On a 407
        /// it clears the saved proxy credentials, asks for new ones, rebuilds the handler and tests
        /// once more. It returns null if the second test still gets 407 or if anything throws. Any
        /// other test result, including -1, still yields a client.
        /// </summary>
        public static HttpClient GetHttpClient(Uri uri = null)
        {
            try
            {
                var httpClientHandler = Settings.Default.IsManualProxyMode ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();
                bool isReattempted = false;
                HttpClient HttpClienttest = new HttpClient(httpClientHandler);
                DownloadPageAsync(HttpClienttest);
                if (testStatusCode == 407)
                {
                    isReattempted = true;
                    Settings.Default.ProxyUsername = "";
                    Settings.Default.ProxyPassword = "";
                    Settings.Default.Save();
                }

                // Retrying the request if wrong credentials passed.
                HttpClientHandler httpClientHandlerReattempted = null;
                if (isReattempted)
                {
                    // Because the username was just cleared, this check always passes on a retry.
                    // The form is shown on the UI thread, and Invoke blocks until it closes, so
                    // the rebuilt handler reads whatever the form saved.
                    if (string.IsNullOrEmpty(Settings.Default.ProxyUsername.Trim()))
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProxyCredentialForm proxyForm = new ProxyCredentialForm { TopMost = true };
                            proxyForm.ShowDialog();
                        });
                    }
                    httpClientHandlerReattempted = Settings.Default.IsManualProxyMode ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();
                    HttpClienttest = new HttpClient(httpClientHandlerReattempted);
                    DownloadPageAsync(HttpClienttest);
                }

                // Only a second 407 aborts. Any other result lets the client be built.
                isReattempted = testStatusCode == 407;
                if (isReattempted)
                {
                    MessageBox.Show("Invalid Proxy Credentials", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                HttpClientHandler httpClientHandlerToBeUsed = httpClientHandlerReattempted != null ? httpClientHandlerReattempted : httpClientHandler;
                // The cookie is scoped to the given uri; without a uri, no usid cookie is sent.
                if (uri != null)
                    httpClientHandlerToBeUsed.CookieContainer.Add(uri, new Cookie("usid", DecryptedUsid));
                // Passing true means disposing the client also disposes the handler.
                var httpClient = new HttpClient(httpClientHandlerToBeUsed, true);
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                httpClient.DefaultRequestHeaders.Add("User-Agent", "Excel");
                // Requests time out after 100 seconds.
                httpClient.Timeout = TimeSpan.FromMilliseconds(100000);
                // This process-wide limit applies to connections opened from now on, not only to
                // this client.
                ServicePointManager.DefaultConnectionLimit = 100;

                return httpClient;
            }
            catch (Exception exception)
            {
                LogExceptionOnSystem(exception.ToString());
                return null;
            }
            
        }
        /// <summary>
        /// Asks the system proxy which proxy serves the test URL. When no proxy applies, GetProxy
        /// returns the URL itself, its host matches, and the handler connects directly. Otherwise
        /// the handler uses the returned proxy with the saved username and the decrypted saved
        /// password.
        /// </summary>
        private static HttpClientHandler GetAutoHttpClienthandler()
        {
            var systemProxy = WebRequest.GetSystemWebProxy();
            var uri = systemProxy.GetProxy(new Uri("https://www.google.com"));
            ICredentials credentials = new NetworkCredential(Settings.Default.ProxyUsername.Trim(), Decrypt(Settings.Default.ProxyPassword, encryptKey));
            var proxy = new WebProxy(uri, true, null, credentials);
            if (uri.ToString().Contains("www.google.com"))
            {
                return new HttpClientHandler()
                {
                    UseProxy = false
                };
            }
            else
            {
                return new HttpClientHandler()
                {
                    UseProxy = true,
                    Proxy = proxy
                };
            }
            
        }

        /// <summary>
        /// Uses the saved ProxyIP and ProxyPort. int.Parse throws on an empty or non-numeric port,
        /// which GetHttpClient's catch turns into a null client. Credentials are attached only when
        /// both the username and the decrypted password are non-empty, and UseDefaultCredentials is
        /// off so the Windows logon is never sent.
        /// </summary>
        private static HttpClientHandler GetManualHttpClientHandler()
        {
            var uribuilder = new UriBuilder(Settings.Default.ProxyIP) { Port = int.Parse(Settings.Default.ProxyPort) };

            var proxy = new WebProxy
            {
                Address = uribuilder.Uri,
                UseDefaultCredentials = false
            };

            if (!string.IsNullOrEmpty(Settings.Default.ProxyUsername) && !string.IsNullOrEmpty(Decrypt(Settings.Default.ProxyPassword, encryptKey)))
                proxy.Credentials = new NetworkCredential(Settings.Default.ProxyUsername.Trim(), Decrypt(Settings.Default.ProxyPassword, encryptKey));

            return new HttpClientHandler()
            {
                Proxy = proxy
            };
        }

        /// <summary>
        /// Replaces every &amp; with *** and appends each pair as key|||value with no separator
        /// between pairs. For example, "a?x=1&amp;y=2" with {k: "v&amp;w"} becomes
        /// "a?x=1***y=2k|||v***w" before URL-encoding. A null key or value throws.
        /// </summary>
        public static string GetDebugString(string url, Dictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(url)) return "";
            string debugString = url.Replace("&", "***");
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    debugString += pair.Key.Replace("&", "***") + "|||" + pair.Value.Replace("&", "***");
                }
            }
            debugString = HttpUtility.UrlEncode(debugString);
            return debugString;
        }

        /// <summary>
        /// Each extra argument goes on its own line, and the entry is prefixed with a timestamp.
        /// Every exception is swallowed, so logging can never throw to the caller.
        /// </summary>
        public static void LogExceptionOnSystem(string messageArg, params object[] args)
        {
            try
            {
                string message = messageArg;

                if (args != null && args.Any())
                {
                    foreach (var arg in args)
                        message = $"{message}{Environment.NewLine}{arg.ToString()}";
                }

                // Integer division means the file is cleared only at 11264 bytes or more:
                // 11263/1024 is 10, which does not exceed 10. The clearing happens outside the
                // lock.
                if (File.Exists(OfficeConstants.priteTecLogsDir) && new FileInfo(OfficeConstants.priteTecLogsDir).Length / 1024 > 10)
                {
                    File.WriteAllText(OfficeConstants.priteTecLogsDir, string.Empty);
                    File.WriteAllText(OfficeConstants.priteTecLogsDir, string.Empty);
                }

                message = Environment.NewLine + System.DateTime.Now.ToString() + Environment.NewLine + message;

                try
                {
                    // With a timeout of int.MaxValue milliseconds, the call waits about 24.8 days
                    // before giving up.
                    locker.AcquireWriterLock(int.MaxValue);
                    File.AppendAllText(OfficeConstants.priteTecLogsDir, message + Environment.NewLine);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
            }
            catch { }
        }

        /// <summary>
        /// Blocks on .Result until the response arrives and stores the status code in
        /// testStatusCode. On failure it looks two levels down the inner-exception chain for "407".
        /// If that chain is shorter, the NullReferenceException is caught and the result is -1.
        /// </summary>
        public static void DownloadPageAsync(HttpClient testHttpClient)
        {
            try
            {
                string testUri = "https://www.google.com/";
              
                using (HttpResponseMessage response = testHttpClient.GetAsync(testUri).Result)
                {
                    testStatusCode = (int)response.StatusCode;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex.InnerException.InnerException.Message.Contains("407"))
                    {
                        testStatusCode = 407;
                    }
                else
                    testStatusCode= - 1;
                }
                catch
                {
                    testStatusCode = -1;
                }
            }
        }

        /// <summary>
        /// WebClient throws on any connection failure or error status, which sets noInternet. A
        /// successful response clears it.
        /// </summary>
        public static void CheckInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead("https://google.com/generate_204"))
                    {
                        noInternet = false;
                    }
                }
            }
            catch
            {
                noInternet = true;
            }
        }

        /// <summary>
        /// Returns at once and does the API calls on the thread pool. All tickers go in one call,
        /// while each non-empty tag gets its own call. An exception stops the remaining calls and
        /// is only logged.
        /// </summary>
        public static void UpdateNoteTickerTagAndUser(string noteIdToUpdate, string noteTickers, string noteTags, string noteShareSettings, string noteCategory)
        {
            ThreadPool.QueueUserWorkItem(unusedState =>
            {
                try
                {
                    string[] tags = null, tickers = null;
                    if (!string.IsNullOrEmpty(noteTickers))
                        tickers = noteTickers.Split(',');
                    if (tickers != null && tickers.Any())
                        new ApiCaller().UpdateNoteTags(noteIdToUpdate, tickers.ToList());
                    if (!string.IsNullOrEmpty(noteTags))
                        tags = noteTags.Split(',');
                    if (tags != null)
                        foreach (var tag in tags)
                        {
                            if (!string.IsNullOrEmpty(tag))
                                new ApiCaller().UpdateNoteTagTicker(noteIdToUpdate, "tag", tag);
                        }
                    // A category is sent unless it is empty or the uncategorized constant.
                    if (!string.IsNullOrEmpty(noteCategory) && noteCategory != OfficeConstants.uncategorized)
                        new ApiCaller().SetNoteCategory(noteIdToUpdate, noteCategory);
                    //{name}(Group) = value
                    string[] sharedUsers = null;
                    List<string> users = new List<string>();
                    List<string> groups = new List<string>();
                    if (!string.IsNullOrEmpty(noteShareSettings))
                        sharedUsers = noteShareSettings.Replace("@", "").Split(',');
                    if (sharedUsers != null)
                    {
                        foreach (var user in sharedUsers)
                        {
                            // Removes the 7 characters of "(Group)" to leave the group name.
                            if (user.EndsWith("(Group)"))
                                groups.Add(user.Substring(0, user.Length - 7));
                            else
                                users.Add(user);
                        }
                    }

                    if (groups != null)
                        foreach (var item in groups)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                new ApiCaller().ShareNewUserGroupNote(noteIdToUpdate, item);
                            }
                        }
                    if (users != null)
                        foreach (var item in users)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                new ApiCaller().ShareNewUserNote(noteIdToUpdate, item);
                            }
                        }
                }
                catch (Exception exception)
                {
                    LogExceptionOnSystem(exception.ToString());
                }
            });
        }

        /// <summary>
        /// Tests the given proxy values rather than the saved ones, though the mode still comes
        /// from the IsManualProxyMode setting. It returns true only when the test request gets a
        /// 200. Any exception, such as a bad port or a null username in auto mode, returns false.
        /// </summary>
        public static bool CheckValidProxyConnection(string ip, string port, string userNameArg, string passwordArg)
        {
            bool isCorrect = false;
            try
            {

                if (PriteTec.Properties.Settings.Default.IsManualProxyMode)
                {
                    WebProxy httpProxy = null;
                    var uribuilder = new UriBuilder(ip) { Port = int.Parse(port) };

                    httpProxy = new WebProxy
                    {
                        Address = uribuilder.Uri
                    };

                    // In manual mode, credentials are attached only when both the username and the
                    // password are non-empty.
                    if (!string.IsNullOrEmpty(userNameArg) && !string.IsNullOrEmpty(passwordArg))
                        httpProxy.Credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);

                    HttpClientHandler httpClient = new HttpClientHandler { Proxy = httpProxy };

                    HttpClient HttpClienttest = new HttpClient(httpClient);
                    DownloadPageAsync(HttpClienttest);
                }
                else
                {
                    // Auto Proxy Connvention.
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    var uri = systemProxy.GetProxy(new Uri("https://www.google.com"));
                    // In auto mode, credentials are always attached and the proxy is always used,
                    // unlike GetAutoHttpClienthandler, which connects directly when no proxy
                    // applies.
                    ICredentials credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);
                    var proxy = new WebProxy(uri, true, null, credentials);
                    HttpClientHandler httpClient = new HttpClientHandler()
                    {
                        UseProxy = true,
                        Proxy = proxy
                    };

                    HttpClient HttpClienttest = new HttpClient(httpClient);                   
                    DownloadPageAsync(HttpClienttest);
                }

                isCorrect = testStatusCode == 200;
                return isCorrect;               

            }
            catch (Exception exception)
            {
                LogExceptionOnSystem(exception.ToString());
                return isCorrect;
            }
        }
    }

    /// <summary>
    /// A global object.
    /// </summary>
    public class DalretoData
    {
        public DalretoData()
        {
        }

        public static string userDllVersion = "2.0";
        /// <summary>
        /// Static and shared across the process, starting as null.
        /// </summary>
        public static Dictionary<string, string> userGroupData = null;
    }
}
