/*
 * Static helper state and utilities for an Outlook add-in: it builds proxy-aware HttpClient
 * instances, encrypts stored proxy passwords, writes a size-capped log file, walks Outlook
 * folders, checks for and installs updates, runs periodic clean-up timers, and pushes a note's
 * tickers, tags, category and sharing to the server. All members are static and share fields
 * across threads. The proxy probes report through testStatusCode, and the session ids held in
 * DecryptedUsid and DecryptedApid become cookies on new clients. ribbon and UiDispatcher must be
 * set before the logout, update and timer paths use them. Proxy handling is probe-then-build: a
 * test request is made first, a 407 reply leads to a credential prompt and a second probe, and
 * only then is the final client created.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Office = Microsoft.Office.Core;
using OfficeCommon.Models;
using System.IO;
using System.Timers;
using System.Threading;
using System.Security;
using System.Linq;
using OfficeCommon;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web;
using GalmeLix.Models;


namespace GalmeLix
{
    class Helper
    {
        /// <summary>
        /// Shared client slot; FetchOutlookMeta returns null while it is still null, so it gates
        /// the version check.
        /// </summary>
        public static HttpClient httpClient = null;
        /// <summary>
        /// Result of the latest DownloadPageAsync probe: the HTTP status code, or -1 when the
        /// request threw. GetHttpClient and CheckValidProxyConnection read it right after probing,
        /// so every probe overwrites the previous value.
        /// </summary>
        public static int testStatusCode = 0;
        internal static bool IsUpDownClicked = false;
        /// <summary>
        /// Set by DownloadNewOutlookPlugin whenever a manifest or file step fails; it decides
        /// whether the manifest is read and what the method returns.
        /// </summary>
        private static bool ErrorDuringUpdate = false;
        public static String[] tickers = null;
        /// <summary>
        /// Ribbon instance that logout, update and timer code dereference directly, so it must be
        /// set before they run.
        /// </summary>
        public static OutlookRibbon ribbon = null;
        /// <summary>
        /// Outlook's UI thread dispatcher, set by ThisAddIn at start-up; pool threads reach the UI through it.
        /// </summary>
        public static Dispatcher UiDispatcher = null;
        public static String apiKey = null;
        /// <summary>
        /// Key string for proxy password Encrypt/Decrypt; its UTF-8 bytes become the AES key, so
        /// their count must be a valid AES key length (16, 24 or 32) or both methods return empty
        /// strings.
        /// </summary>
        public static String encryptKey = "KEY-PLACEHOLDER1";
        /// <summary>
        /// Set once an update has been installed; PostLogin skips the update prompt while it is
        /// true.
        /// </summary>
        public static bool IsRestartRequired = false;
        /// <summary>
        /// Written only by CheckInternetConnection: true after its probe request threw.
        /// </summary>
        public static bool noInternet = false;
        /// <summary>
        /// Leaf folders collected by GetOutlookFolders and searched by GetOutlookMailItem; it must
        /// be created before GetOutlookFolders runs because that method only adds to it.
        /// </summary>
        internal static List<Microsoft.Office.Interop.Outlook.MAPIFolder> OutlookFoldersList = null;
        /// <summary>
        /// Timer handles kept in static fields; SendFailedItemsTimer and DeleteCopiedMailsTimer
        /// replace the reference on each call.
        /// </summary>
        private static System.Timers.Timer aTimer;
        private static System.Timers.Timer deleteFailedItemsTimer;
        /// <summary>
        /// Cached lists that LogoutUser resets to null.
        /// </summary>
        public static List<UserEntity> UserEntityData = null;
        public static List<TickerInfo> UsedTickers = null;
        /// <summary>
        /// Serializes appends to the log file among threads calling LogExceptionOnSystem.
        /// </summary>
        private static ReaderWriterLock locker = new ReaderWriterLock();
        private static string _DecryptedApid = "";

        /// <summary>
        /// Session id sent as the apid cookie by GetHttpClient and reset to empty by LogoutUser.
        /// </summary>
        public static string DecryptedApid
        {
            get { return _DecryptedApid; }
            set { _DecryptedApid = value; }
        }
        private static string _DecryptedUsid = "";

        /// <summary>
        /// Session id sent as the usid cookie; LogoutUser only builds the server logout request
        /// when it is non-empty.
        /// </summary>
        public static string DecryptedUsid
        {
            get { return Helper._DecryptedUsid; }
            set { Helper._DecryptedUsid = value; }
        }

        public static string GetDebugString(string url, Dictionary<string, string> parameters)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }
                // Each & becomes *** so the logged string keeps no query separators; parameters
                // are then appended as key|||value with nothing between pairs. Example: url
                // a?x=1&y=2 with {k: v} gives a?x=1***y=2k|||v before encoding.
                var urlLogString = url.Replace("&", "***");
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // A null key or value throws NullReferenceException here, which the catch
                        // logs before returning an empty string.
                        urlLogString += parameter.Key.Replace("&", "***") + "|||" + parameter.Value.Replace("&", "***");
                    }
                }
                // The whole combined string is URL-encoded as one value at the end.
                urlLogString = HttpUtility.UrlEncode(urlLogString);
                return urlLogString;
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the client used for server calls, probing the proxy first. Returns null when the
        /// second probe still gets 407 or when anything throws, for example a non-numeric ProxyPort
        /// in manual mode, so callers must handle null.
        /// </summary>
        public static HttpClient GetHttpClient(Uri uri = null)
        {
            try
            {
                HttpClientHandler httpClientHandler = GalmeLix.Properties.Settings.Default.IsManualProxyMode ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();


                bool repeatCall = false;
                HttpClient testClient = new HttpClient(httpClientHandler);
                // DownloadPageAsync blocks until the probe finishes and reports through
                // testStatusCode; only 407 (proxy authentication required) changes the path, so
                // other codes and -1 still lead to a client.
                DownloadPageAsync(testClient);
                if (testStatusCode == 407)
                {
                    repeatCall = true;
                    // Stored credentials are dropped on 407, which means the username check below
                    // is always true on this path and the credential form is shown.
                    GalmeLix.Properties.Settings.Default.ProxyUsername = "";
                    GalmeLix.Properties.Settings.Default.ProxyPassword = "";
                    GalmeLix.Properties.Settings.Default.Save();
                }
                HttpClientHandler httpClientProxyHandler = null;
                if (repeatCall)
                {

                    if (string.IsNullOrEmpty(GalmeLix.Properties.Settings.Default.ProxyUsername.Trim()))
                    {
                        GalmeLix.Forms.ProxyCredentialForm proxyCredentialWindow = new GalmeLix.Forms.ProxyCredentialForm
                        {
                            TopMost = true
                        };
                        // ShowDialog blocks until the form closes; the handler is then rebuilt
                        // from whatever settings the form left.
                        proxyCredentialWindow.ShowDialog();
                    }
                    httpClientProxyHandler = GalmeLix.Properties.Settings.Default.IsManualProxyMode ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();

                    testClient = new HttpClient(httpClientProxyHandler);
                    DownloadPageAsync(testClient);
                }
                // The second probe decides: a repeated 407 shows an error and returns null. When
                // no first 407 occurred, testStatusCode still holds the first probe's result,
                // which isn't 407.
                repeatCall = testStatusCode == 407;
                if (repeatCall)
                {
                    MessageBox.Show("Invalid Proxy Credentials", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                // The handler from the retry is preferred over the first one; cookies go into the
                // handler's CookieContainer, so they accompany requests this client sends to that
                // uri's domain.
                HttpClientHandler hanlder = httpClientProxyHandler != null ? httpClientProxyHandler : httpClientHandler;
                if (uri != null)
                {
                    hanlder.CookieContainer.Add(uri, new Cookie("usid", DecryptedUsid));
                    hanlder.CookieContainer.Add(uri, new Cookie("apid", DecryptedApid));
                }

                // Passing true makes the client dispose the handler along with itself. The timeout
                // is 100000 ms, i.e. 100 seconds. DefaultConnectionLimit is process-wide, so it
                // also affects other HTTP use in the process.
                HttpClient httpClient = new HttpClient(hanlder, true);
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                httpClient.DefaultRequestHeaders.Add("User-Agent", "Excel");
                httpClient.Timeout = TimeSpan.FromMilliseconds(100000);
                ServicePointManager.DefaultConnectionLimit = 100;
                return httpClient;
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Uses the system proxy. GetProxy returns the destination uri itself when that host
        /// bypasses the proxy, so a result still containing the test host means a direct connection
        /// and UseProxy is turned off.
        /// </summary>
        private static HttpClientHandler GetAutoHttpClienthandler()
        {
            //Getting windows default credentials(IE Proxy Credentials)
            IWebProxy a = WebRequest.GetSystemWebProxy();
            Uri proxy = a.GetProxy(new Uri("https://www.google.com"));
            // The stored username and decrypted password are attached to the proxy; a password
            // that can't be decrypted comes back from Decrypt as an empty string.
            ICredentials credentials = new NetworkCredential(GalmeLix.Properties.Settings.Default.ProxyUsername.Trim(), Decrypt(GalmeLix.Properties.Settings.Default.ProxyPassword, encryptKey));
            WebProxy webProxy = new WebProxy(proxy, true, null, credentials);
            if (proxy.ToString().Contains("www.google.com") == true)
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
                    Proxy = webProxy
                };
            }
        }

        private static HttpClientHandler GetManualHttpClientHandler()
        {
            var uriBuilder = new UriBuilder(GalmeLix.Properties.Settings.Default.ProxyIP)
            {
                Port = int.Parse(GalmeLix.Properties.Settings.Default.ProxyPort)
            };
            WebProxy proxy = new WebProxy()
            {
                Address = uriBuilder.Uri,
                UseDefaultCredentials = false
            };
            // Credentials are set only when both the username and the decrypted password are
            // non-empty; otherwise the proxy is used without credentials and UseDefaultCredentials
            // stays off.
            if (!string.IsNullOrEmpty(GalmeLix.Properties.Settings.Default.ProxyUsername) && !string.IsNullOrEmpty(Decrypt(GalmeLix.Properties.Settings.Default.ProxyPassword, encryptKey)))
                proxy.Credentials = new NetworkCredential(GalmeLix.Properties.Settings.Default.ProxyUsername.Trim(), Decrypt(GalmeLix.Properties.Settings.Default.ProxyPassword, encryptKey));

            HttpClientHandler httpClientHandler = new HttpClientHandler() { Proxy = proxy };

            return httpClientHandler;
        }


        /// <summary>
        /// Appends a timestamped entry to the log file, adding extra args one per line. The whole
        /// body sits in a catch that discards everything, so logging never throws into callers, but
        /// a failed write loses the entry.
        /// </summary>
        public static void LogExceptionOnSystem(string messageArg, params object[] args)
        {
            try
            {
                string message = messageArg;
                if (args != null && args.Any())
                {
                    foreach (var arg in args)
                        message += (Environment.NewLine + arg.ToString());
                }
                // Size cap in whole kilobytes: the file is emptied once Length/1024 exceeds 10,
                // i.e. from 11264 bytes on (11263/1024 is 10, 11264/1024 is 11). This truncation
                // runs before the writer lock is taken.
                if (File.Exists(OfficeConstants.dalretoOutlookLogsDir) && new FileInfo(OfficeConstants.dalretoOutlookLogsDir).Length / 1024 > 10)
                {
                    File.WriteAllText(OfficeConstants.dalretoOutlookLogsDir, string.Empty);
                }
                message = Environment.NewLine + DateTime.Now.ToString() + Environment.NewLine + message;
                try
                {
                    // int.MaxValue milliseconds makes the wait effectively unbounded; the finally
                    // releases the lock even when the append throws.
                    locker.AcquireWriterLock(int.MaxValue);

                    File.AppendAllText(OfficeConstants.dalretoOutlookLogsDir, message + Environment.NewLine);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces only the last match of Find. Example: Source a,b,c with Find , and Replace ;
        /// gives a,b;c. With no match it returns an empty string by default, or Source unchanged
        /// when returnEmptyIfNotFound is false. LastIndexOf(string) compares using the current
        /// culture.
        /// </summary>
        public static String ReplaceLastOccurrence(string Source, string Find, string Replace, bool returnEmptyIfNotFound = true)
        {
            int place = Source.LastIndexOf(Find);

            if (place == -1)
                if (returnEmptyIfNotFound)
                    return string.Empty;
                else
                    return Source;

            string result = Source.Remove(place, Find.Length).Insert(place, Replace);
            return result;
        }

        /// <summary>
        /// Ends the session: a server logout when a usid is held, then clearing of ribbon caches,
        /// cached entity lists and stored login settings, and finally a settings save and ribbon
        /// invalidation so it redraws in the logged-out state. Helper.ribbon must be non-null.
        /// </summary>
        public static void LogoutUser()
        {
            // The logout request needs the usid, so it is built only while one is held; the local
            // clean-up below runs either way.
            if (!string.IsNullOrEmpty(DecryptedUsid))
            {
                Dictionary<string, string> postParameters = new Dictionary<string, string>();
                postParameters.Add("redirect", "False");
                var response = new RequestsOld(Properties.Settings.Default.user_domain + "/api/logout_account/", postParameters, DecryptedUsid, false, false);
            }
            Helper.ribbon.UserGroupData = null;
            Helper.ribbon.CategoryData = null;
            Helper.ribbon.TagsData = null;
            OutlookRibbon.TagsDetails = null;
            OutlookRibbon.TagCategoryDetails = null;
            Helper.UserEntityData = null;
            Helper.UsedTickers = null;
            Properties.Settings.Default.usid = "";
            Properties.Settings.Default.apid = "";
            Properties.Settings.Default.user_domain = "";
            Properties.Settings.Default.login_status = false;
            Properties.Settings.Default.thesisEnable = "";
            Properties.Settings.Default.thesisGroup = "";

            // In-memory session ids are cleared as well, so later GetHttpClient calls attach empty
            // cookies.
            DecryptedUsid = string.Empty;
            DecryptedApid = string.Empty;

            // Save comes after every settings change so they persist together, and invalidation
            // comes last so the ribbon reads the cleared state.
            GalmeLix.Properties.Settings.Default.Save();
            OutlookRibbon.invalidateRibbon();
        }

        /// <summary>
        /// AES in ECB mode with PKCS7 padding; the key is the UTF-8 bytes of key, and the output is
        /// Base64 so it fits a settings string. Any failure, including a key of invalid length or a
        /// null input, is logged and yields an empty string.
        /// </summary>
        public static string Encrypt(string input, string key)
        {
            try
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                AesCryptoServiceProvider aesCryptoServiceProvider = new AesCryptoServiceProvider();
                aesCryptoServiceProvider.Key = System.Text.Encoding.UTF8.GetBytes(key);
                aesCryptoServiceProvider.Mode = CipherMode.ECB;
                aesCryptoServiceProvider.Padding = PaddingMode.PKCS7;

                var transform = aesCryptoServiceProvider.CreateEncryptor();
                byte[] encrypted = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                aesCryptoServiceProvider.Clear();
                return Convert.ToBase64String(encrypted, 0, encrypted.Length);
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Reverses Encrypt with the same key, mode and padding. Empty Base64 input returns empty
        /// at once; bad Base64, a wrong key or bad padding also return empty, without logging, so
        /// an empty result doesn't tell these cases apart.
        /// </summary>
        public static string Decrypt(string input, string key)
        {
            try
            {
                byte[] bytesToBeDecrypted = Convert.FromBase64String(input);

                if (bytesToBeDecrypted.Length == 0)
                    return "";
                AesCryptoServiceProvider aesCryptoServiceProvider = new AesCryptoServiceProvider();
                aesCryptoServiceProvider.Key = System.Text.Encoding.UTF8.GetBytes(key);
                aesCryptoServiceProvider.Mode = CipherMode.ECB;
                aesCryptoServiceProvider.Padding = PaddingMode.PKCS7;

                var transform = aesCryptoServiceProvider.CreateDecryptor();
                byte[] decrypted = transform.TransformFinalBlock(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                aesCryptoServiceProvider.Clear();
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Tests proxy credentials passed in as arguments without storing them: builds a one-off
        /// client, probes, and returns true only when the probe got 200. A 407, any other status, a
        /// failed request (-1) or an exception such as a bad port or null username all give false.
        /// </summary>
        public static bool CheckValidProxyConnection(string ip, string port, string userNameArg, string passwordArg)
        {
            bool isCorrectCredentials = false;
            try
            {
                if (GalmeLix.Properties.Settings.Default.IsManualProxyMode)
                {
                    WebProxy proxy = null;
                    var uriBuilder = new UriBuilder(ip)
                    {
                        Port = int.Parse(port)
                    };
                    proxy = new WebProxy()
                    {
                        Address = uriBuilder.Uri
                    };
                    if (!string.IsNullOrEmpty(userNameArg) && !string.IsNullOrEmpty(passwordArg))
                        proxy.Credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);

                    HttpClientHandler httpClientProxyHandler = new HttpClientHandler()
                    {
                        Proxy = proxy
                    };

                    HttpClient testClient = new HttpClient(httpClientProxyHandler);
                    DownloadPageAsync(testClient);
                }
                else
                {
                    // Unlike GetAutoHttpClienthandler, the system proxy is always applied here,
                    // even when GetProxy returns the destination itself.
                    IWebProxy a = WebRequest.GetSystemWebProxy();
                    Uri proxy = a.GetProxy(new Uri("https://www.google.com"));
                    ICredentials credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);
                    WebProxy webProxy = new WebProxy(proxy, true, null, credentials);

                    HttpClientHandler testHttpclient = new HttpClientHandler()
                    {
                        UseProxy = true,
                        Proxy = webProxy
                    };

                    HttpClient testClient = new HttpClient(testHttpclient);
                    DownloadPageAsync(testClient);
                }
                isCorrectCredentials = testStatusCode == 200;
                return isCorrectCredentials;
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return isCorrectCredentials;
            }
        }

        /// <summary>
        /// Despite its name this call is synchronous: .Result blocks the calling thread until the
        /// response arrives or the client's timeout ends it. The status goes into testStatusCode,
        /// and any exception, such as a proxy refusal or timeout, sets -1.
        /// </summary>
        public static void DownloadPageAsync(HttpClient testHttpClient)
        {
            try
            {
                string page = "https://www.google.com/";

                using (HttpResponseMessage response = testHttpClient.GetAsync(page).Result)
                {
                    testStatusCode = (int)response.StatusCode;
                }
            }
            catch
            {
                testStatusCode = -1;
            }
        }

        /// <summary>
        /// Depth-first walk that adds only leaf folders (no subfolders) to OutlookFoldersList;
        /// parent folders are not added. An exception in one call ends that call silently, so the
        /// rest of that folder's subtree is skipped while siblings higher up continue.
        /// </summary>
        public static void GetOutlookFolders(Microsoft.Office.Interop.Outlook.MAPIFolder folder)
        {
            try
            {
                if (folder.Folders.Count == 0)
                    OutlookFoldersList.Add(folder);
                else
                {
                    foreach (Microsoft.Office.Interop.Outlook.MAPIFolder f in folder.Folders)
                    {
                        GetOutlookFolders(f);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks the entry id up in the store of each collected folder, walking the list from the
        /// end to the start. The loop never stops early, so the returned item comes from the last
        /// lookup that didn't throw, i.e. the lowest-index such folder; a lookup that finds a
        /// non-mail item gives null through as. Failures are logged per folder.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.MailItem GetOutlookMailItem(String entryID)
        {
            Microsoft.Office.Interop.Outlook.NameSpace outlookNs = Globals.ThisAddIn.Application.GetNamespace("MAPI");
            Microsoft.Office.Interop.Outlook.MailItem item = null;
            for (int j = OutlookFoldersList.Count - 1; j >= 0; j--)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder folder = OutlookFoldersList[j];
                    item = outlookNs.GetItemFromID(entryID, folder.StoreID) as Microsoft.Office.Interop.Outlook.MailItem;
                }
                catch (Exception e)
                {
                    LogExceptionOnSystem(e.ToString());
                }
            }
            return item;
        }

        /// <summary>
        /// Sets noInternet by opening a small fixed test address; only whether OpenRead throws
        /// matters, and the content isn't read. Any exception, including DNS, proxy or timeout
        /// failures, counts as no internet.
        /// </summary>
        public static void CheckInternetConnection()
        {
            noInternet = false;
            try
            {
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead("https://google.com/generate_204"))
                    {
                        noInternet = false;
                    }
                }
            }
            catch (Exception e)
            {
                noInternet = true;
            }
        }

        /// <summary>
        /// Runs pending dispatcher work on the calling thread's dispatcher, much like DoEvents: a
        /// nested frame is pushed and a Background-priority callback ends it. Pending work at
        /// higher priority, and earlier work at the same priority, runs before that callback stops
        /// the frame.
        /// </summary>
        public static void ProcessUITasks()
        {
            try
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new DispatcherOperationCallback(parameter =>
                    {
                        frame.Continue = false;
                        return null;
                    }), null);
                Dispatcher.PushFrame(frame);
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
        }

        /// <summary>
        /// Runs after sign-in: reads the server's version info, offers and installs an update, then
        /// starts the background user and tag fetch.
        /// </summary>
        public static void PostLogin()
        {
            try
            {
                DalretoOutlookMeta dalretoOutlookMeta = FetchOutlookMeta();
                // Returning here also skips FetchUserAndTagsBG below, so a failed meta fetch
                // leaves user and tag data unloaded by this call.
                if (dalretoOutlookMeta == null)
                    return;

                // No prompt is shown once an update has already been installed
                // (IsRestartRequired).
                if (dalretoOutlookMeta != null && !IsRestartRequired)
                {
                    if (dalretoOutlookMeta.IsNewestVersion)
                        Properties.Settings.Default.isNewVersionAvailable = false;

                    if (!dalretoOutlookMeta.IsNewestVersion)
                    {
                        // Yes is the fallback if showing the dialog throws, so the download still
                        // proceeds; the OKCancel dialog itself returns OK or Cancel, hence both
                        // Yes and OK are accepted.
                        MessageBoxResult dialogResult = MessageBoxResult.Yes;
                        try
                        {
                            dialogResult = MessageBox.Show(OfficeCommon.OfficeConstants.outlookUpdateDownloadMessage, "Update Available", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        catch (Exception e)
                        {
                            LogExceptionOnSystem(e.ToString());
                        }

                        if (dialogResult == MessageBoxResult.Yes || dialogResult == MessageBoxResult.OK)
                        {
                            bool isSuccess = DownloadNewOutlookPlugin(dalretoOutlookMeta.OutlookVersion);
                            if (isSuccess)
                            {
                                MessageBox.Show("We have downloaded the latest update for Dalreto Outlook Plug-in, please restart Outlook for changes to reflect.", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                                IsRestartRequired = true;
                                GalmeLix.Properties.Settings.Default.Save();
                            }
                            else
                                MessageBox.Show("Error in Auto Update", " Dalreto Outlook", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }

            try
            {
                // Kept in its own try so a failure in the update steps above doesn't stop the user
                // and tag fetch.
                Helper.ribbon.FetchUserAndTagsBG();
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
        }

        /// <summary>
        /// Reads result.other_flags.notebook_thesis from the initial-loading call as a string;
        /// returns null when any level of that path is absent, when the call returns null, or on an
        /// exception, which is logged.
        /// </summary>
        public static string GetThesisGroup()
        {
            string thesisGroup = null;
            try
            {
                GalmeLix.Misc.ApiCaller apicaller = new GalmeLix.Misc.ApiCaller();
                var mainJobject = apicaller.InitialLoading("fetch_search_settings,fetch_user_portfolio_data");
                //Check if thesis enable
                if (mainJobject != null && mainJobject["result"] != null && mainJobject["result"]["other_flags"] != null && mainJobject["result"]["other_flags"]["notebook_thesis"] != null)
                    thesisGroup = mainJobject["result"]["other_flags"]["notebook_thesis"].ToString();
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
            return thesisGroup;
        }


        /// <summary>
        /// Installs an update into the add-in's ApplicationData folder. A manifest listing file
        /// names is downloaded first, every listed name is checked to stay inside that folder, and
        /// then each file is downloaded while the existing copy is kept as name_old.ext for
        /// restoring. Returns true only when every step succeeded; fromForceUpdate additionally
        /// shows download errors in a message box.
        /// </summary>
        public static bool DownloadNewOutlookPlugin(String outlookVersion, bool fromForceUpdate = false)
        {
            ErrorDuringUpdate = false;
            try
            {
                byte[] data = null;
                using (WebClient client = new WebClient())
                {
                    // Manual proxy mode uses the stored address, port and credentials; otherwise
                    // Proxy = null makes WebClient connect directly without any proxy.
                    if (GalmeLix.Properties.Settings.Default.IsManualProxyMode)
                    {
                        client.Proxy = new WebProxy(GalmeLix.Properties.Settings.Default.ProxyIP, int.Parse(GalmeLix.Properties.Settings.Default.ProxyPort))
                        {
                            Credentials = new NetworkCredential(GalmeLix.Properties.Settings.Default.ProxyUsername.Trim(), Decrypt(GalmeLix.Properties.Settings.Default.ProxyPassword, encryptKey))
                        };
                    }
                    else
                        client.Proxy = null;

                    String appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\GalmeLix";
                    String writeFileName1 = String.Empty;
                    String fileNameWithoutExtension = String.Empty;
                    String fileExtension = String.Empty;

                    // The manifest name is split at its last dot into OutlookFilesToDownload and
                    // .txt, so its backup becomes OutlookFilesToDownload_old.txt.
                    fileNameWithoutExtension = "OutlookFilesToDownload.txt".Substring(0, "OutlookFilesToDownload.txt".LastIndexOf('.'));
                    fileExtension = "OutlookFilesToDownload.txt".Substring("OutlookFilesToDownload.txt".LastIndexOf('.'));
                    writeFileName1 = appDataFolder + "\\" + fileNameWithoutExtension;

                    try
                    {
                        // The previous manifest is moved aside first so it can be restored if
                        // writing the new one fails; errors in this step are ignored.
                        if (File.Exists(writeFileName1 + "_old" + fileExtension))
                            File.Delete(writeFileName1 + "_old" + fileExtension);

                        if (File.Exists(writeFileName1 + fileExtension))
                            File.Move(writeFileName1 + fileExtension, writeFileName1 + "_old" + fileExtension);
                    }
                    catch
                    {

                    }

                    try
                    {
                        data = client.DownloadData("https://installers.example/OutlookFilesToDownload.txt");

                    }
                    catch (Exception e)
                    {
                        // On download failure data stays null, so the write below throws and takes
                        // its restore path.
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(e.ToString());
                        if (fromForceUpdate)
                            MessageBox.Show(e.ToString(), " Error in Auto Update", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                    }



                    try
                    {
                        using (FileStream fs = new FileStream(writeFileName1 + fileExtension, FileMode.Create))
                        {
                            fs.Write(data, 0, data.Length);
                            fs.Close();
                            data = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // FileMode.Create may already have made an empty file, which is removed
                        // before the backup is moved back. If no backup exists, the Move throws
                        // and the outer catch returns false.
                        if (File.Exists(writeFileName1 + fileExtension))
                            File.Delete(writeFileName1 + fileExtension);

                        File.Move(writeFileName1 + "_old" + fileExtension, writeFileName1 + fileExtension);
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(e.ToString());
                    }

                    String[] fileNames = null;
                    // The manifest is read only when no error occurred; otherwise fileNames stays
                    // null and the thrown exception sends control to the outer catch, which
                    // returns false.
                    if (!ErrorDuringUpdate)
                        fileNames = File.ReadAllLines(writeFileName1 + fileExtension);
                    if (fileNames == null)
                        throw new ArgumentNullException();

                    // Validation covers the whole list before anything is downloaded, so one bad
                    // name aborts the update with no listed file touched. Each name must contain a
                    // dot; a line without one, such as an empty line, makes Substring throw and
                    // the outer catch returns false.
                    foreach (String listedName in fileNames)
                    {
                        String listedNameTrimmed = listedName.Trim('"');
                        String listedNameWithoutExtension = listedNameTrimmed.Substring(0, listedNameTrimmed.LastIndexOf('.'));
                        String listedExtension = listedNameTrimmed.Substring(listedNameTrimmed.LastIndexOf('.'));
                        // Both the target and its _old backup path must resolve inside the folder;
                        // IsInsideFolder rejects names whose .. segments or rooted form lead
                        // elsewhere.
                        if (!IsInsideFolder(appDataFolder, appDataFolder + "\\" + listedNameWithoutExtension + listedExtension)
                            || !IsInsideFolder(appDataFolder, appDataFolder + "\\" + listedNameWithoutExtension + "_old" + listedExtension))
                        {
                            ErrorDuringUpdate = true;
                            LogExceptionOnSystem("Update file name outside plugin folder: " + listedNameTrimmed);
                            return false;
                        }
                    }

                    // Backup names (name_old.ext) of files moved aside so far; the rollback below
                    // walks this list.
                    List<string> filesDownloaded = new List<string>();

                    foreach (String fileName in fileNames)
                    {
                        String fileNameTrimmed = fileName.Trim('"');
                        fileNameWithoutExtension = fileNameTrimmed.Substring(0, fileNameTrimmed.LastIndexOf('.'));
                        fileExtension = fileNameTrimmed.Substring(fileNameTrimmed.LastIndexOf('.'));

                        writeFileName1 = appDataFolder + "\\" + fileNameWithoutExtension;
                        try
                        {
                            if (File.Exists(writeFileName1 + "_old" + fileExtension))
                                File.Delete(writeFileName1 + "_old" + fileExtension);

                            if (File.Exists(writeFileName1 + fileExtension))
                            {
                                // Only files that already existed get a backup entry, so newly
                                // added files have nothing to restore.
                                File.Move(writeFileName1 + fileExtension, writeFileName1 + "_old" + fileExtension);
                                filesDownloaded.Add(fileNameWithoutExtension + "_old" + fileExtension);
                            }
                        }
                        catch
                        {

                        }
                        try
                        {
                            // data was set to null after the previous write, so a failed download
                            // leaves it null and the write below throws into the rollback.
                            data = client.DownloadData("https://installers.example/" + fileNameTrimmed);
                        }
                        catch (Exception e)
                        {
                            LogExceptionOnSystem(e.ToString());
                            ErrorDuringUpdate = true;
                            if (fromForceUpdate)
                                MessageBox.Show(e.ToString(), " Error in Auto Update", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                        }


                        try
                        {
                            using (FileStream fs = new FileStream(writeFileName1 + fileExtension, FileMode.Create))
                            {
                                fs.Write(data, 0, data.Length);
                                fs.Close();
                                data = null;
                            }
                        }
                        catch (Exception e)
                        {
                            // Rollback: for each recorded backup, the _old suffix (last 4
                            // characters of the name part) is cut off to find the live file, which
                            // is deleted and replaced by the backup. Example: Addin_old.dll gives
                            // Addin_old, then Addin, so Addin_old.dll is moved back to Addin.dll.
                            // The break afterwards leaves the remaining listed files unprocessed.
                            foreach (String fileN in filesDownloaded)
                            {
                                fileNameWithoutExtension = fileN.Substring(0, fileN.LastIndexOf('.'));
                                fileExtension = fileN.Substring(fileN.LastIndexOf('.'));

                                writeFileName1 = appDataFolder + "\\" + fileNameWithoutExtension;
                                String writeFileExceptold = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - 4);
                                String writeFileExcept = appDataFolder + "\\" + writeFileExceptold;
                                if (File.Exists(writeFileExcept + fileExtension))
                                    File.Delete(writeFileExcept + fileExtension);

                                if (File.Exists(writeFileName1 + fileExtension))
                                    File.Move(writeFileName1 + fileExtension, writeFileExcept + fileExtension);

                            }

                            ErrorDuringUpdate = true;
                            LogExceptionOnSystem(e.ToString());
                            break;
                        }
                    }

                    // Success flags the ribbon and sets IsRestartRequired, which PostLogin checks
                    // to skip further update prompts.
                    if (ErrorDuringUpdate)
                    {
                        return false;
                    }
                    else
                    {
                        Helper.ribbon.IsNewVersionAvailable = true;
                        IsRestartRequired = true;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// GetFullPath resolves . and .. segments, and the base gets exactly one trailing separator
        /// so a sibling such as GalmeLixOld doesn't count as inside GalmeLix. Example:
        /// base\..\x.dll resolves above base and gives false. The comparison ignores case, as
        /// Windows paths do.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the server for version info and maps it to DalretoOutlookMeta. Returns null when
        /// httpClient hasn't been set, when the reply or its result is missing, or on any
        /// exception, which is logged. newest_version is read from response, not result; only the
        /// text false in any case marks an update as available, and every other value counts as
        /// newest.
        /// </summary>
        internal static DalretoOutlookMeta FetchOutlookMeta()
        {
            DalretoOutlookMeta dalretoOutlookMeta = null;
            try
            {
                RequestsOld request = new RequestsOld("fetch_outlook_meta", null);
                if (Helper.httpClient == null)
                    return null;
                JObject mainJobject = request.GetJObject();
                if (mainJobject != null && !string.IsNullOrEmpty(mainJobject["result"].ToString()))
                {
                    dalretoOutlookMeta = new DalretoOutlookMeta();
                    dalretoOutlookMeta.OutlookVersion = mainJobject["result"]["outlook_version"].ToString();
                    String isNewestVersion = mainJobject["response"]["newest_version"].ToString();
                    if (isNewestVersion.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        dalretoOutlookMeta.IsNewestVersion = false;
                        dalretoOutlookMeta.UpdateMessage = mainJobject["result"]["update_msg"].ToString();
                    }
                    else
                    {
                        dalretoOutlookMeta.IsNewestVersion = true;
                        dalretoOutlookMeta.UpdateMessage = "You are already using the latest update.";
                    }
                }
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }

            return dalretoOutlookMeta;
        }


        /// <summary>
        /// Takes an object state so it fits timer and thread-pool callbacks. The ribbon flag is set
        /// through UiDispatcher.Invoke, which blocks this thread until the UI thread has run it. A
        /// null meta throws on the IsNewestVersion read and ends in the logged catch.
        /// </summary>
        public static void CheckForUpdatesBG(object state)
        {
            try
            {
                DalretoOutlookMeta dalretoOutlookMeta = FetchOutlookMeta();
                if (!dalretoOutlookMeta.IsNewestVersion)
                    UiDispatcher.Invoke(() =>
                    {
                        Helper.ribbon.IsNewVersionAvailable = true;
                    });
            }
            catch (Exception e)
            {
                LogExceptionOnSystem(e.ToString());
            }
        }

        /// <summary>
        /// Starts a repeating 20-second (20000 ms) timer; System.Timers.Timer raises Elapsed on a
        /// pool thread and AutoReset defaults to true, so the handler keeps firing.
        /// </summary>
        public static void SendFailedItemsTimer()
        {
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            aTimer.Interval = 20000;
            aTimer.Enabled = true;
        }
        /// <summary>
        /// Queues ribbon.SendFailedItems to the thread pool with a fixed string as its state, so
        /// the timer thread returns at once; a run that outlasts the interval can overlap the next
        /// one.
        /// </summary>
        public static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                ThreadPool.QueueUserWorkItem(Helper.ribbon.SendFailedItems, "SendFailedItems");
            }
            catch (Exception err)
            {
                LogExceptionOnSystem(err.ToString());
            }
        }

        /// <summary>
        /// Same pattern every 60 seconds (60000 ms), running ClearTempNotes.
        /// </summary>
        public static void DeleteCopiedMailsTimer()
        {
            deleteFailedItemsTimer = new System.Timers.Timer();
            deleteFailedItemsTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent1);
            deleteFailedItemsTimer.Interval = 60000;
            deleteFailedItemsTimer.Enabled = true;
        }
        public static void OnTimedEvent1(object source, ElapsedEventArgs e)
        {
            try
            {
                Helper.ClearTempNotes();
            }
            catch (Exception err)
            {
                LogExceptionOnSystem(err.ToString());
            }
        }
        /// <summary>
        /// Deletes files in the temp folder whose creation time is more than 24 hours old, on a
        /// pool thread. Example: a file created 25 hours ago is deleted, one created 23 hours ago
        /// is kept. A failing delete is logged as a warning and the loop continues.
        /// </summary>
        public static void ClearTempNotes()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                DirectoryInfo di = new DirectoryInfo(OfficeConstants.dalretoOutlookTempFilesDir);
                foreach (FileInfo file in di.GetFiles())
                {
                    if ((DateTime.Now - file.CreationTime).TotalHours > 24)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception err)
                        {
                            LogExceptionOnSystem("Warning:", err.ToString());
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Pushes a note's edited tickers, tags, category and sharing to the server on a pool
        /// thread, first reading the note's current state so only new tags and new shares are sent.
        /// The string arguments are comma-separated lists. Reading each part of the current state
        /// has its own try, so a missing JSON field is logged and the later parts still run.
        /// </summary>
        public static void UpdateNoteTickerTagAndUser(String noteIdToUpdate, String noteTickers, String noteTags, String noteShareSettings, String noteCategory)
        {
            ThreadPool.QueueUserWorkItem(unusedState =>
            {
                try
                {
                    // data may be null; then nothing is treated as existing and all entered values
                    // are sent.
                    GetNoteHtmlResponse data = (new GalmeLix.Misc.ApiCaller()).GetNoteHtml(noteIdToUpdate);

                    List<string> newTickers = new List<string>();
                    if (!string.IsNullOrEmpty(noteTickers))
                    {
                        // Blank entries are dropped and exact duplicates removed. Example:
                        // AAA,,aaa,AAA gives AAA and aaa, since Distinct is case-sensitive.
                        newTickers = noteTickers.Split(',').ToList();
                        newTickers = newTickers.Where(t =>
                        {
                            return !string.IsNullOrWhiteSpace(t);
                        }).Distinct().ToList();
                    }

                    try
                    {
                        if (data != null)
                        {
                            // The note's current tickers are appended in upper case, so
                            // UpdateNoteTags receives the full list rather than only additions.
                            foreach (JToken tickerToken in data.jobject["result"]["userTickers"].Values())
                            {
                                //check I Note was updated with same ticker but different case
                                newTickers.Add(tickerToken.ToString().ToUpper());
                            }
                        }
                    }
                    catch (Exception exg)
                    {
                        LogExceptionOnSystem(exg.ToString());
                    }
                    // Called only when the combined list is non-empty.
                    if (newTickers != null && newTickers.Any())
                        (new GalmeLix.Misc.ApiCaller()).UpdateNoteTags(noteIdToUpdate, newTickers);

                    List<string> newTags = new List<string>();
                    if (!string.IsNullOrEmpty(noteTags))
                        newTags = noteTags.Split(',').ToList();

                    List<string> existingTags = new List<string>();

                    try
                    {
                        if (data != null)
                        {
                            foreach (JToken t in data.jobject["result"]["tag_ids"].Values())
                            {
                                existingTags.Add(t.ToString());
                            }
                        }
                    }
                    catch (Exception exg)
                    {
                        LogExceptionOnSystem(exg.ToString());
                    }
                    if (newTags != null)
                    {
                        foreach (var tagId in newTags)
                        {

                            // Tags are added one request per id, and only when the id isn't
                            // already on the note; the match is exact and case-sensitive.
                            if (!string.IsNullOrEmpty(tagId) && !existingTags.Any(u => u == tagId))
                            {

                                (new GalmeLix.Misc.ApiCaller()).UpdateNoteTagTicker(noteIdToUpdate, "tag", tagId);
                            }
                        }
                    }

                    // The category is set unless it is empty or equal to the uncategorized
                    // constant.
                    if (!string.IsNullOrEmpty(noteCategory) && noteCategory != OfficeConstants.uncategorized)
                        (new GalmeLix.Misc.ApiCaller()).SetNoteCategory(noteIdToUpdate, noteCategory);



                    List<string> newUserGroups = new List<string>();
                    List<string> newUsers = new List<string>();
                    List<string> existingUserGroups = new List<string>();
                    if (!string.IsNullOrEmpty(noteShareSettings))
                        newUserGroups = noteShareSettings.Replace("@", "").Split(',').ToList();

                    try
                    {
                        if (data != null)
                        {
                            //existing users
                            foreach (JToken l in data.jobject["result"]["allowed"].Values())
                            {
                                string existingUser = l.ToString();
                                // Already-shared users are removed case-insensitively; groups are
                                // compared after adding the (Group) suffix, matching how the input
                                // names groups.
                                newUserGroups.RemoveAll(t => t.ToUpper() == existingUser.ToUpper());
                            }
                            //existing user groups
                            foreach (JToken l in data.jobject["result"]["allowed_groups"].Values())
                            {
                                string existingUserGroup = l.ToString();
                                newUserGroups.RemoveAll(t => t.ToUpper() == (existingUserGroup + "(Group)").ToUpper());
                            }
                        }
                    }
                    catch (Exception exg)
                    {
                        LogExceptionOnSystem(exg.ToString());
                    }
                    //new user
                    if (newUserGroups != null)
                    {
                        foreach (string ut in newUserGroups)
                        {
                            // Entries ending in (Group) are groups: the 7-character suffix is cut
                            // off and the name collected in existingUserGroups; everything else is
                            // a user. Example: u1,Team(Group) gives user u1 and group Team.
                            if (ut.EndsWith("(Group)"))
                                existingUserGroups.Add(ut.Substring(0, ut.Length - 7));
                            else
                                newUsers.Add(ut);
                        }
                    }
                    if (existingUserGroups != null)
                    {
                        // Each remaining group and user is shared with its own request; empty
                        // names are skipped.
                        foreach (string userGroup in existingUserGroups)
                        {
                            if (!string.IsNullOrEmpty(userGroup))
                                (new GalmeLix.Misc.ApiCaller()).ShareNewUserGroupNote(noteIdToUpdate, userGroup);
                        }
                    }
                    if (newUsers != null)
                    {
                        foreach (string newUser in newUsers)
                        {
                            if (!string.IsNullOrEmpty(newUser))
                                (new GalmeLix.Misc.ApiCaller()).ShareNewUserNote(noteIdToUpdate, newUser);
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogExceptionOnSystem(exception.ToString());
                }
            });


        }

    }
}
