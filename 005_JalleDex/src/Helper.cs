/*
 * Holds the add-in's process-wide static state and helpers: proxy-aware HttpClient setup, a
 * size-capped exception log, AES string encryption for the saved proxy password, logout,
 * auto-update download and background note syncing. Every proxy probe goes through
 * DownloadPageAsync, which writes its result into the shared testStatusCode field. GetHttpClient
 * and CheckValidProxyConnection read that field right after the call, so probes must not overlap.
 * Update checks flow from FetchPowerPointMeta into PostLogin or CheckForUpdatesBG.
 * DownloadNewPowerPointPlugin then replaces files in the AppData folder, keeping _old copies it
 * can restore if a write fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Web;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using OfficeCommon.Models;
using JalleDex.Misc;
using JalleDex.Models;
using JalleDex.Forms;

namespace JalleDex
{
    /// <summary>
    /// Every member is static, so the fields below act as state shared by the ribbon, the forms and
    /// the thread-pool callbacks started from here.
    /// </summary>
    internal class Helper
    {
        #region GLOBAL VARIABLES
        /// <summary>
        /// Shared client; FetchPowerPointMeta returns null early while this is still unset.
        /// </summary>
        public static HttpClient httpClient = null;
        /// <summary>
        /// Status code of the last probe made by DownloadPageAsync, or -1 when that request threw.
        /// Callers read it right after probing, so two probes running at once would overwrite each
        /// other's result.
        /// </summary>
        public static int testStatusCode;

        internal static bool IsUpDownClicked = false;
        /// <summary>
        /// Reset at the start of each DownloadNewPowerPointPlugin call and set by any failed
        /// download or write step. Its final value decides whether that method reports success.
        /// </summary>
        private static bool ErrorDuringUpdate = false;
        public static string[] tickers = null;
        public static string apiKey = null;
        public static PowerPointRibbon ribbon;
        public static bool noInternet = false;
        public static System.Timers.Timer aTimer;
        public static List<UserEntity> UserEntityData;
        public static List<TickerInfo> UsedTickers;
        /// <summary>
        /// Key passed to Encrypt and Decrypt for the stored proxy password. Its UTF-8 bytes are
        /// used directly as the AES key, so their count must be a valid AES key size (16, 24 or
        /// 32), or encryption fails.
        /// </summary>
        public static string encryptKey = "PLACEHOLDER-KEY1";
        /// <summary>
        /// Set once an update has been written to disk. While it is true, PostLogin does not offer
        /// the update again.
        /// </summary>
        public static bool IsRestartRequired = false;
        /// <summary>
        /// Serialises appends to the log file, because LogExceptionOnSystem is called from UI and
        /// thread-pool threads alike.
        /// </summary>
        private static System.Threading.ReaderWriterLock locker = new System.Threading.ReaderWriterLock();

        /// <summary>
        /// In-memory plain copy of the apid; LogoutUser clears it together with the saved setting.
        /// </summary>
        private static string _DecryptedApid = "";
        public static string DecryptedApid
        {
            get { return _DecryptedApid; }
            set { _DecryptedApid = value; }
        }

        /// <summary>
        /// In-memory plain copy of the usid. GetHttpClient sends it as a cookie and LogoutUser
        /// sends it with the logout request, so it must be set before either call.
        /// </summary>
        private static string _DecryptedUsid = "";
        public static string DecryptedUsid
        {
            get { return _DecryptedUsid; }
            set { _DecryptedUsid = value; }
        }

        #endregion


        /// <summary>
        /// Flattens a URL and its parameters into one URL-encoded string. Each &amp; becomes ***
        /// and each key is joined to its value with |||, with no separator between pairs: url
        /// "a?x=1&amp;y=2" with {k: v} becomes "a?x=1***y=2k|||v" before UrlEncode. A null or empty
        /// url gives an empty string. A null parameter value makes Replace throw, which is logged
        /// and also gives an empty string.
        /// </summary>
        public static string GetDebugString(string url, Dictionary<string, string> parameters)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }

                var encodedUrl = url.Replace("&", "***");

                if (parameters != null)
                {
                    foreach (var kvp in parameters)
                    {
                        encodedUrl += kvp.Key.Replace("&", "***") + "|||" + kvp.Value.Replace("&", "***");
                    }
                }
                encodedUrl = System.Web.HttpUtility.UrlEncode(encodedUrl);
                return encodedUrl;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return string.Empty;
            }
        }

        /*Function to uniquely determine proxy settings of the user and return an HTTPClient object both for auto and manual proxy detection*/
        public static HttpClient GetHttpClient(Uri uri = null)
        {
            // Builds the client by first probing google.com through a handler chosen by the
            // IsManualProxyMode setting. If the proxy demands authentication, it asks once for new
            // credentials and probes again. It returns null on a second 407 or on any exception,
            // so callers must handle a null result.
            try
            {
                var useManualDetection = Properties.Settings.Default.IsManualProxyMode;

                HttpClientHandler clienthandlerRecieved = useManualDetection ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();

                bool isProxyAuthError = false;

                HttpClient testHttpClient = new HttpClient(clienthandlerRecieved);

                // The probe runs synchronously; its only output is testStatusCode, which the next
                // line reads.
                Helper.DownloadPageAsync(testHttpClient);
                // A 407 means the saved proxy credentials were rejected, so they are wiped and
                // saved before new ones are asked for.
                if (Helper.testStatusCode == (int)HttpStatusCode.ProxyAuthenticationRequired)
                {
                    isProxyAuthError = true;
                    Properties.Settings.Default.ProxyUsername = "";
                    Properties.Settings.Default.ProxyPassword = "";
                    Properties.Settings.Default.Save();
                }
                HttpClientHandler clienthandler = null;
                if (isProxyAuthError)
                {
                    // The username was just blanked, so after a 407 the modal credentials dialog
                    // is shown. The handler is rebuilt afterwards, after the modal credentials
                    // dialog closes, so it reads whatever the dialog saved.
                    if (string.IsNullOrEmpty(Properties.Settings.Default.ProxyUsername.Trim()))
                    {
                        var proxyCredSave = new ProxyCredentialForm { TopMost = true };
                        proxyCredSave.ShowDialog();
                    }
                    clienthandler = Properties.Settings.Default.IsManualProxyMode ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();
                    testHttpClient = new HttpClient(clienthandler);
                    Helper.DownloadPageAsync(testHttpClient);
                }
                // Re-evaluated after the optional retry. If the first probe was fine, this repeats
                // that negative result. A second 407 shows an error and the method returns null.
                isProxyAuthError = Helper.testStatusCode == (int)HttpStatusCode.ProxyAuthenticationRequired;
                if (isProxyAuthError)
                {
                    ShowInvalidProxyCredentials();
                    return null;
                }

                // Prefers the handler built for the retry, falling back to the first one when no
                // retry happened.
                var handler = clienthandler ?? clienthandlerRecieved;
                // Attaching the usid cookie to the given host is what authenticates later
                // requests, so DecryptedUsid must already hold the session id.
                if (uri != null)
                    handler.CookieContainer.Add(uri, new Cookie("usid", DecryptedUsid));
                // Passing true makes the client dispose the handler when the client itself is
                // disposed.
                var newHttpClient = new HttpClient(handler, true);
                newHttpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                newHttpClient.DefaultRequestHeaders.Add("User-Agent", "Excel");
                // 100000 ms is a 100-second limit per request.
                newHttpClient.Timeout = TimeSpan.FromMilliseconds(100000);

                // Raises the process-wide limit on concurrent connections per endpoint to 100,
                // affecting every ServicePoint-based request in the process, not only this client.
                ServicePointManager.DefaultConnectionLimit = 100;
                return newHttpClient;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return null;
            }
        }

        private static void ShowInvalidProxyCredentials()
        {
            System.Windows.MessageBox.Show("Invalid Proxy Credentials", " Dalreto", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
        }

        private static HttpClientHandler GetAutoHttpClienthandler()
        {
            // Asks the system proxy settings which proxy would serve a request to google.com.
            // GetProxy returns the destination itself when no proxy applies, and the host-name
            // test below uses that to detect a direct connection.
            IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
            Uri ww = proxy.GetProxy(new Uri("https://www.google.com"));
            // Decrypt returns an empty string on any failure, so an unreadable saved password
            // becomes an empty one rather than an error.
            ICredentials credentials = new NetworkCredential(Properties.Settings.Default.ProxyUsername.Trim(), Helper.Decrypt(Properties.Settings.Default.ProxyPassword, encryptKey));
            WebProxy webProxy = new WebProxy(ww, true, null, credentials);
            // Direct-connection case: the handler turns proxying off entirely, and the credentials
            // built above are not used.
            if (ww.ToString().Contains("www.google.com"))
            {
                return new HttpClientHandler
                {
                    UseProxy = false
                };
            }
            else
            {
                return new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = webProxy
                };
            }
        }

        private static HttpClientHandler GetManualHttpClientHandler()
        {
            // Builds the proxy address from the saved IP and port. A non-numeric port makes
            // int.Parse throw, which GetHttpClient's catch logs before returning null.
            UriBuilder proxy_uri = new UriBuilder(Properties.Settings.Default.ProxyIP);
            proxy_uri.Port = int.Parse(Properties.Settings.Default.ProxyPort);

            WebProxy webProxy = new WebProxy
            {
                Address = proxy_uri.Uri,
                UseDefaultCredentials = false,
            };
            // Credentials are attached only when both the username and the decrypted password are
            // non-empty; otherwise the proxy is contacted without credentials.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyUsername) && !string.IsNullOrEmpty(Helper.Decrypt(Properties.Settings.Default.ProxyPassword, encryptKey)))
                webProxy.Credentials = new NetworkCredential(Properties.Settings.Default.ProxyUsername.Trim(), Helper.Decrypt(Properties.Settings.Default.ProxyPassword, encryptKey));

            return new HttpClientHandler
            {
                Proxy = webProxy,
            };
        }

        public static void LogExceptionOnSystem(string messageArg, params object[] args)
        {
            // Appends one timestamped entry to the log file. Each extra arg goes on its own line
            // via ToString, so a null arg throws, and the whole entry is silently dropped by the
            // outer catch.
            try
            {
                var message = messageArg;
                if (args != null && args.Any())
                {
                    foreach (var arg in args)
                        message += System.Environment.NewLine + arg.ToString();
                }

                // Keeps the log small. Integer division means the file is emptied once Length /
                // 1024 exceeds 10, that is at 11264 bytes or more, before the new entry is
                // appended.
                if (File.Exists(OfficeCommon.OfficeConstants.dalretoPowerPointLogsDir) && (((new FileInfo(OfficeCommon.OfficeConstants.dalretoPowerPointLogsDir)).Length / 1024)) > 10)
                {
                    File.WriteAllText(OfficeCommon.OfficeConstants.dalretoPowerPointLogsDir, string.Empty);
                    File.WriteAllText(OfficeCommon.OfficeConstants.dalretoPowerPointLogsDir, string.Empty);
                }

                // The entry starts with a blank line, then the local timestamp, then the message
                // lines.
                message = System.Environment.NewLine + System.DateTime.Now.ToString() + System.Environment.NewLine + message;
                try
                {
                    // Waits as long as needed for the writer lock. The finally block ensures the
                    // lock is not left held if the append throws.
                    locker.AcquireWriterLock(int.MaxValue);
                    File.AppendAllText(OfficeCommon.OfficeConstants.dalretoPowerPointLogsDir, message + System.Environment.NewLine);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
            }
            catch { }
        }

        public static string ReplaceLastOccurrence(string Source, string Find, string Replace, bool returnEmptyIfNotFound = true)
        {
            // Replaces only the last match of Find; LastIndexOf(string) here uses the current
            // culture's comparison. Example: Source "a.b.c", Find ".", Replace "-" gives index 3
            // and returns "a.b-c". If Find is absent, the result is empty by default, or Source
            // unchanged when returnEmptyIfNotFound is false.
            int place = Source.LastIndexOf(Find);

            if (place == -1)
            {
                if (returnEmptyIfNotFound)
                    return string.Empty;
                else
                    return Source;
            }

            string result = Source.Remove(place, Find.Length).Insert(place, Replace);
            return result;
        }

        /// <summary>
        /// This function is used to logout  the user and delete the usid from the settings file
        /// </summary>
        public static void LogoutUser()
        {
            // A logout request is built only when a usid is held in memory; the local state below
            // is cleared in either case.
            if (!string.IsNullOrEmpty(Helper.DecryptedUsid))
            {
                var requestDict = new Dictionary<string, string> { { "redirect", "False" } };
                var req = new RequestsOld(Properties.Settings.Default.user_domain + "/api/logout_account/",
                                requestDict, Helper.DecryptedUsid, false, false);
            }

            // Cached ribbon and user data are dropped so nothing from the old session stays
            // visible. ribbon must already be assigned, or this line throws.
            ribbon.UserGroupData = null;
            ribbon.CategoryData = null;
            ribbon.TagsData = null;
            PowerPointRibbon.TagsDetails = null;
            PowerPointRibbon.TagCategoryDetails = null;

            Helper.UserEntityData = null;
            Helper.UsedTickers = null;

            // The saved settings are cleared and saved so the next start also begins logged out.
            // The in-memory copies are cleared too, because GetHttpClient reads DecryptedUsid
            // directly.
            Properties.Settings.Default.usid = "";
            Properties.Settings.Default.apid = "";
            Properties.Settings.Default.user_domain = "";
            Properties.Settings.Default.login_status = false;
            DecryptedUsid = string.Empty;
            DecryptedApid = string.Empty;
            Properties.Settings.Default.Save();
            // Makes the ribbon redraw so its controls reflect the logged-out state.
            PowerPointRibbon.invalidateRibbon(null);
        }

        /// <summary>
        /// Encrypts given string based on given key
        /// </summary>
        /// <param name="input">String that needs to be encrypted</param>
        /// <param name="key">Key to encrypt the content</param>
        /// <returns>Encrypted string</returns>
        public static string Encrypt(string input, string key)
        {
            // Uses AES in ECB mode with PKCS7 padding and returns Base64. Example: a 5-byte input
            // pads to one 16-byte block, which encodes to 24 Base64 characters. A key whose UTF-8
            // length is not a valid AES size makes setting Key throw, which is logged and returns
            // an empty string.
            try
            {
                byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
                AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
                AES.Key = System.Text.Encoding.UTF8.GetBytes(key);
                AES.Mode = CipherMode.ECB;
                AES.Padding = PaddingMode.PKCS7;
                ICryptoTransform cTransform = AES.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                AES.Clear();
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Dencrypts given string based on given key
        /// </summary>
        /// <param name="input">String that needs to be decrypted</param>
        /// <param name="key">Key to decrypt the content</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(string input, string key)
        {
            // Reverses Encrypt with the same mode, padding and key rules. Any failure (bad Base64,
            // wrong key length, bad padding) returns an empty string without logging, so callers
            // cannot tell a failure from an empty plaintext.
            try
            {
                byte[] inputArray = Convert.FromBase64String(input);
                AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
                AES.Key = System.Text.Encoding.UTF8.GetBytes(key);
                AES.Mode = CipherMode.ECB;
                AES.Padding = PaddingMode.PKCS7;
                // An empty Base64 input decodes to zero bytes and returns before a decryptor is
                // created.
                if (inputArray.Length == 0)
                    return "";
                ICryptoTransform cTransform = AES.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                AES.Clear();
                return UTF8Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                return "";
            }
        }




        /*Function return whether the user is able to access and connect to internet through the given proxy*/
        public static bool CheckValidProxyConnection(string ip, string port, string userNameArg, string passwordArg)
        {
            // Checks candidate credentials before they are saved. The branch follows the saved
            // IsManualProxyMode flag, not the arguments, so ip and port are used only in manual
            // mode. It returns true only when the google.com probe answers 200; a 407, any other
            // status or a thrown request (-1) gives false.
            bool isValidProxy = false;
            try
            {
                if (Properties.Settings.Default.IsManualProxyMode)
                {
                    WebProxy webProxy = null;
                    UriBuilder proxy_uri = new UriBuilder(ip);
                    // A non-numeric port makes int.Parse throw; the catch logs it and the method
                    // returns false.
                    proxy_uri.Port = int.Parse(port);
                    webProxy = new WebProxy
                    {
                        Address = proxy_uri.Uri,
                    };
                    //To Handle Authentication
                    if (!string.IsNullOrEmpty(userNameArg) && !string.IsNullOrEmpty(passwordArg))
                        webProxy.Credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);

                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = webProxy
                    };
                    HttpClient testHttpClient = new HttpClient(httpClientHandler);
                    Helper.DownloadPageAsync(testHttpClient);

                }
                else
                {
                    // Auto mode always attaches the given credentials to the system proxy. A null
                    // userNameArg makes Trim throw, which ends in the catch and returns false.
                    IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
                    Uri ww = proxy.GetProxy(new Uri("https://www.google.com"));
                    ICredentials credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);
                    WebProxy webProxy = new WebProxy(ww, true, null, credentials);
                    var httpClientHandler = new HttpClientHandler
                    {
                        UseProxy = true,
                        Proxy = webProxy
                    };

                    HttpClient testHttpClient = new HttpClient(httpClientHandler);
                    Helper.DownloadPageAsync(testHttpClient);
                }
                // Reads the status stored by the probe just above; this relies on no other probe
                // running in between.
                isValidProxy = Helper.testStatusCode == (int)HttpStatusCode.OK;
                return isValidProxy;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return isValidProxy;
            }
        }

        public static void DownloadPageAsync(HttpClient testHttpClient)
        {
            // Runs synchronously: it blocks on .Result until the GET to google.com finishes, then
            // stores the status code. Any exception, including timeouts, DNS and proxy failures,
            // stores -1 instead.
            try
            {
                var uri = "https://www.google.com/";
                using (HttpResponseMessage response = testHttpClient.GetAsync(uri).Result)
                {
                    Helper.testStatusCode = (int)response.StatusCode;
                }
            }
            catch
            {
                Helper.testStatusCode = -1;
            }
        }

        public static void ProcessUITasks()
        {
            try
            {
                // Pumps pending dispatcher work on the current thread. A Background-priority
                // callback is queued to end a nested frame, and PushFrame runs the message loop
                // until that callback executes. That happens only after higher-priority items such
                // as input and rendering have been processed, which lets the UI repaint during
                // long work on the UI thread.
                var frame = new System.Windows.Threading.DispatcherFrame();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Windows.Threading.DispatcherOperationCallback(delegate (object parameter)
                {
                    frame.Continue = false;
                    return null;
                }), null);
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        public static void PostLogin()
        {
            #region Auto Update Check
            // Runs two steps after login: the update check, then the user and tag fetch. Each has
            // its own catch, so an exception in the first step does not stop the second.
            try
            {
                DalretoPowerPointMeta powerPointMeta = Helper.FetchPowerPointMeta();
                // A null meta returns from PostLogin entirely, so the user and tag fetch below is
                // skipped as well, not just the update check.
                if (powerPointMeta == null)
                    return;
                // The real gate here is IsRestartRequired: once an update is waiting for a
                // restart, the user is not asked again.
                if (powerPointMeta != null && !Helper.IsRestartRequired)
                {
                    if (powerPointMeta.IsNewestVersion)
                        ribbon.IsNewVersionAvailable = false;


                    if (!powerPointMeta.IsNewestVersion)
                    {
                        // Starts as Yes, but the box offers OK and Cancel, so only the user
                        // pressing OK matches below. If showing the box throws, result stays Yes
                        // and no download starts.
                        System.Windows.MessageBoxResult result = System.Windows.MessageBoxResult.Yes;
                        try
                        {
                            result = System.Windows.MessageBox.Show(OfficeCommon.OfficeConstants.powerpointUpdateDownloadMessage, "Update Available", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.Yes, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnSystem(ex.ToString());
                        }

                        if (result == System.Windows.MessageBoxResult.OK)
                        {

                            // On success the download has already set IsRestartRequired and the
                            // ribbon flag; the lines below repeat the flag and save settings.
                            bool fileDownload = Helper.DownloadNewPowerPointPlugin(powerPointMeta.PowerPointVersion);
                            if (fileDownload)
                            {
                                System.Windows.MessageBox.Show("We have downloaded the latest update for Dalreto Power Point Plugin, please restart Power Point for changes to reflect.", " Dalreto", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                                Helper.IsRestartRequired = true;
                                Properties.Settings.Default.Save();
                            }
                            else
                                System.Windows.MessageBox.Show("Error in Auto Update", " Dalreto PowerPoint", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }


            #endregion
            #region Fetching user and tag data
            try
            {
                // Loads user and tag data through the ribbon, independent of the update outcome
                // above.
                ribbon.FetchUserAndTagsBG(null, false);
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
            #endregion
        }

        public static bool DownloadNewPowerPointPlugin(string powerPointVersion, bool fromForceUpdate = false)
        {
            // Two-stage update: first a list file naming each file to install, then each listed
            // file, both fetched from the same host into the AppData folder. Every existing file
            // is renamed to name_old.ext before it is overwritten, so a failed write can be rolled
            // back. Returns true only when every step succeeded, and then marks a restart as
            // required.
            ErrorDuringUpdate = false;
            try
            {
                byte[] buffer = null;
                using (WebClient client = new WebClient())
                {
                    // Manual mode routes the WebClient through the saved proxy and credentials. In
                    // auto mode Proxy is null, which makes WebClient connect directly instead of
                    // using the system proxy.
                    if (Properties.Settings.Default.IsManualProxyMode)
                    {
                        client.Proxy = new WebProxy(Properties.Settings.Default.ProxyIP, int.Parse(Properties.Settings.Default.ProxyPort))
                        {
                            Credentials = new NetworkCredential(Properties.Settings.Default.ProxyUsername.Trim(), Helper.Decrypt(Properties.Settings.Default.ProxyPassword, Helper.encryptKey)),

                        };

                    }
                    else
                        client.Proxy = null;


                    string extractDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\JalleDex";

                    string dllPath = string.Empty;
                    string fileName = string.Empty;
                    string fileExtension = string.Empty;
                    // Splits the list file name at its last dot into a base name and ".txt", so
                    // the list is stored as base.txt and its previous copy as base_old.txt in
                    // extractDir.
                    fileName = "PowerPointFilesToDownload.txt".Substring(0, "PowerPointFilesToDownload.txt".LastIndexOf('.'));
                    fileExtension = "PowerPointFilesToDownload.txt".Substring("PowerPointFilesToDownload.txt".LastIndexOf('.'));
                    dllPath = extractDir + "\\" + fileName;

                    try
                    {
                        // Rotates the previous list file to its _old name. Failures are ignored,
                        // so a locked or missing file does not stop the update.
                        if (System.IO.File.Exists(dllPath + "_old" + fileExtension))
                            System.IO.File.Delete(dllPath + "_old" + fileExtension);
                        if (System.IO.File.Exists(dllPath + fileExtension))
                            System.IO.File.Move(dllPath + fileExtension, dllPath + "_old" + fileExtension);

                    }
                    catch { }

                    //Download List File 
                    try
                    {
                        // On failure buffer stays null, which makes the write below throw and take
                        // its restore path.
                        buffer = client.DownloadData("https://installers.example/PowerPointFilesToDownload.txt");
                    }
                    catch (System.Exception ex)
                    {
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(ex.ToString());
                        if (fromForceUpdate)
                            System.Windows.MessageBox.Show(ex.ToString(), " Error in Auto Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                    }

                    try
                    {
                        // When the write fails, including when buffer is null, the catch deletes
                        // the partial file and moves the _old list back. If no _old copy exists,
                        // that Move throws to the outer catch, which returns false.
                        using (FileStream writeStream = new FileStream(dllPath + fileExtension, FileMode.Create))
                        {
                            writeStream.Write(buffer, 0, buffer.Length);
                            writeStream.Close();
                            buffer = null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        if (System.IO.File.Exists(dllPath + fileExtension))
                            System.IO.File.Delete(dllPath + fileExtension);
                        System.IO.File.Move(dllPath + "_old" + fileExtension, dllPath + fileExtension);
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(ex.ToString());
                    }

                    // Read List File
                    string[] newDllNames = null;

                    // The list is read only when every step so far succeeded. Otherwise
                    // newDllNames stays null and the throw sends control to the outer catch, which
                    // logs and returns false.
                    if (!ErrorDuringUpdate)
                        newDllNames = File.ReadAllLines(dllPath + fileExtension);
                    if (newDllNames == null)
                        throw new ArgumentNullException();
                    // Every entry is checked before any file is touched. Quotes are trimmed, and
                    // the resolved path must lie inside extractDir, so one entry like ..\x.dll
                    // aborts the whole update.
                    foreach (string f in newDllNames)
                    {
                        if (!IsWithinFolder(extractDir, extractDir + "\\" + f.Trim('"')))
                            throw new InvalidDataException("Update file list entry points outside the plugin folder: " + f);
                    }
                    // Backup names created in this run. A failed write restores only the files
                    // this run renamed, not older leftovers.
                    List<string> oldFileFolderPaths = new List<string>();

                    //Building latest DLLs
                    foreach (string f in newDllNames)
                    {
                        // Each entry needs a dot. Without one, LastIndexOf returns -1 and
                        // Substring throws, ending the update through the outer catch. Example:
                        // "lib\a.dll" gives fileName "lib\a" and extension ".dll".
                        string s = f.Trim('"');
                        fileName = s.Substring(0, s.LastIndexOf('.'));
                        fileExtension = s.Substring(s.LastIndexOf('.'));
                        dllPath = extractDir + "\\" + fileName;

                        try
                        {
                            if (System.IO.File.Exists(dllPath + "_old" + fileExtension))
                                System.IO.File.Delete(dllPath + "_old" + fileExtension);
                            if (System.IO.File.Exists(dllPath + fileExtension))
                            {
                                System.IO.File.Move(dllPath + fileExtension, dllPath + "_old" + fileExtension);
                                oldFileFolderPaths.Add(fileName + "_old" + fileExtension);
                            }

                        }
                        catch { }
                        try
                        {
                            // Each file is fetched from the same base URL as the list, with the
                            // trimmed entry as its relative path. A failed download leaves buffer
                            // null (it was cleared after the previous write), so the write below
                            // throws and the rollback runs.
                            buffer = client.DownloadData("https://installers.example/" + s);
                        }
                        catch (System.Exception ex)
                        {
                            LogExceptionOnSystem(ex.ToString());
                            ErrorDuringUpdate = true;
                            if (fromForceUpdate)
                                System.Windows.MessageBox.Show(ex.ToString(), " Error in Auto Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                        try
                        {
                            using (FileStream writeStream = new FileStream(dllPath + fileExtension, FileMode.Create))
                            {
                                writeStream.Write(buffer, 0, buffer.Length);
                                writeStream.Close();
                                buffer = null;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            //Revert 
                            foreach (string oldFile in oldFileFolderPaths)
                            {
                                // Undoes this run's renames. For backup "a_old.dll", fileName is
                                // "a_old" and dropping its last 4 characters gives "a". Any new
                                // a.dll is deleted and a_old.dll is moved back to a.dll.
                                fileName = oldFile.Substring(0, oldFile.LastIndexOf('.'));
                                fileExtension = oldFile.Substring(oldFile.LastIndexOf('.'));
                                dllPath = extractDir + "\\" + fileName;
                                string folderName = fileName.Substring(0, fileName.Length - 4);
                                string folderDllPath = extractDir + "\\" + folderName;

                                if (System.IO.File.Exists(folderDllPath + fileExtension))
                                    System.IO.File.Delete(folderDllPath + fileExtension);
                                if (System.IO.File.Exists(dllPath + fileExtension))
                                    System.IO.File.Move(dllPath + fileExtension, folderDllPath + fileExtension);

                            }

                            ErrorDuringUpdate = true;
                            LogExceptionOnSystem(ex.ToString());
                            // Stops at the first failed write; entries later in the list are not
                            // downloaded or renamed.
                            break;
                        }
                    }
                    // Any failed list write, list download or file step leaves the flag set, and
                    // the ribbon is not told about a new version.
                    if (ErrorDuringUpdate)
                    {
                        return false;
                    }
                    //Download Complete
                    ribbon.IsNewVersionAvailable = true;
                    IsRestartRequired = true;

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, which resolves .. segments, and the
        /// candidate must start with the base folder plus one separator, ignoring case. The added
        /// separator keeps a sibling such as C:\x\plugin2\f.dll from matching base C:\x\plugin.
        /// </summary>
        private static bool IsWithinFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        internal static DalretoPowerPointMeta FetchPowerPointMeta()
        {
            // Returns null when the shared httpClient is unset or the JSON is null; otherwise the
            // version comes from result.powerpoint_version. The update flag is read from
            // response.newest_version, a different object from result. The string "false", in any
            // case, marks an update and loads result.update_msg; any other value counts as up to
            // date. A missing key throws, and the catch returns whatever was built so far,
            // possibly a partly filled meta.
            DalretoPowerPointMeta powerpointMeta = null;
            try
            {

                var requestObj = new RequestsOld("fetch_powerpoint_meta", null, "", true, false);
                if (Helper.httpClient == null)
                    return null;
                JObject jobject = requestObj.GetJObject();
                if (jobject != null && !string.IsNullOrEmpty(jobject["result"].ToString()))
                {
                    powerpointMeta = new DalretoPowerPointMeta
                    {
                        PowerPointVersion = jobject["result"]["powerpoint_version"].ToString(),
                    };
                    string latestVersion = jobject["response"]["newest_version"].ToString();
                    if (latestVersion.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        powerpointMeta.IsNewestVersion = false;
                        powerpointMeta.UpdateMessage = jobject["result"]["update_msg"].ToString();
                    }
                    else
                    {
                        powerpointMeta.IsNewestVersion = true;
                        powerpointMeta.UpdateMessage = "You are already using the latest update.";
                    }

                }


                return powerpointMeta;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return powerpointMeta;
            }
        }

        /// <summary>
        /// Takes an object state so it fits thread-pool and timer callback signatures. The ribbon
        /// flag is set only when an update exists. A null meta throws on the next line, and the
        /// exception is only logged.
        /// </summary>
        public static void CheckForUpdatesBG(Object state)
        {
            try
            {
                DalretoPowerPointMeta latestVersion = Helper.FetchPowerPointMeta();

                if (!latestVersion.IsNewestVersion)
                {
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        ribbon.IsNewVersionAvailable = true;
                    });
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        public static void SendFailedItemsTimer()
        {
            // A System.Timers.Timer repeats by default, so OnTimedEvent fires every 20 seconds on
            // a thread-pool thread once Enabled is set.
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            // Set the Interval to 20 seconds.
            aTimer.Interval = 20000;
            aTimer.Enabled = true;
        }
        public static void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Hands the retry work to another pool thread; the string passed in is the
                // callback's state argument.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ribbon.SendFailedNotesFromInternetList), "SendFailedNotesFromInternetList");
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }
        public static void UpdateNoteTickerTagAndUser(string noteIdToUpdate, string noteTickers, string noteTags, string noteShareSettings, string noteCategory)
        {
            // Runs on a thread-pool thread and returns at once. The note's current state is read
            // once, then only new tickers, tags, category and sharing are sent. Each
            // comma-separated input is split without trimming, so "A, B" yields " B" with a
            // leading space.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate (object unusedState)
            {

                try
                {
                    //To get note response
                    var noteHtmlResponse = new ApiCaller().GetNoteHtml(noteIdToUpdate);

                    // New tickers and the note's existing tickers (upper-cased) are merged and
                    // sent in one call, so the update carries the full list. Duplicates between
                    // the two sources are kept.
                    List<string> noteTickerList = new List<string>();
                    //If there are new tickers provided by the user, add them in the list 
                    if (!string.IsNullOrEmpty(noteTickers))
                        noteTickerList = noteTickers.Split(',').ToList();

                    try
                    {
                        if (noteHtmlResponse != null)
                        {
                            //To get existing tickers, extract existing tickers from the note response html
                            foreach (var existingNoteTicker in noteHtmlResponse.jobject["result"]["userTickers"].Values())
                            {
                                noteTickerList.Add(existingNoteTicker.ToString().ToUpper());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }
                    if (noteTickerList != null && noteTickerList.Any())
                        new ApiCaller().UpdateNoteTags(noteIdToUpdate, noteTickerList);

                    List<string> noteTagList = new List<string>();
                    //If there are new tags provided by the user, add them in the list
                    if (!string.IsNullOrEmpty(noteTags))
                        noteTagList = noteTags.Split(',').ToList();

                    // Existing tag ids are collected so only tags the note lacks are added. The
                    // comparison below is exact and case-sensitive.
                    List<string> existingTagIdsList = new List<string>();
                    try
                    {
                        if (noteHtmlResponse != null)
                        {
                            //To get existing tags, first extract tags id from the note response html
                            foreach (var existingTagId in noteHtmlResponse.jobject["result"]["tag_ids"].Values())
                            {
                                existingTagIdsList.Add(existingTagId.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }

                    if (noteTagList != null)
                    {
                        foreach (var tagId in noteTagList)
                        {
                            //If not already exist then only make a new call
                            if (!string.IsNullOrEmpty(tagId) && !existingTagIdsList.Any(u => u == tagId))
                            {
                                // Each new tag is sent as its own request.
                                new ApiCaller().UpdateNoteTagTicker(noteIdToUpdate, "tag", tagId);
                            }
                        }
                    }

                    // A category is set only when one is given and it differs from the
                    // uncategorized constant.
                    if (!string.IsNullOrEmpty(noteCategory) && noteCategory != OfficeCommon.OfficeConstants.uncategorized)
                        new ApiCaller().SetNoteCategory(noteIdToUpdate, noteCategory);


                    List<string> userEmailList = new List<string>();
                    List<string> userGroupNameList = new List<string>();
                    List<string> sharedUserAndGroupList = new List<string>();

                    // Every @ is removed before splitting. "@ann,Sales(Group)" gives "ann" and
                    // "Sales(Group)". The second ends with "(Group)", so its last 7 characters are
                    // cut and "Sales" is treated as a group name.
                    if (!string.IsNullOrEmpty(noteShareSettings))
                        userEmailList = noteShareSettings.Replace("@", "").Split(',').ToList();

                    if (userEmailList != null)
                    {
                        foreach (var nameOrEmail in userEmailList)
                        {
                            if (nameOrEmail.EndsWith("(Group)"))
                                userGroupNameList.Add(nameOrEmail.Substring(0, nameOrEmail.Length - 7));
                            else
                                sharedUserAndGroupList.Add(nameOrEmail);
                        }
                    }

                    // Users and groups the note is already shared with are not shared again.
                    try
                    {
                        if (noteHtmlResponse != null)
                        {
                            foreach (var existingUser in noteHtmlResponse.jobject["result"]["allowed"].Values())
                            {
                                string existingUserName = existingUser.ToString();
                                // Names already on the note's allowed users and allowed groups are
                                // removed, comparing upper-cased strings, so existing shares are
                                // not sent again.
                                sharedUserAndGroupList.RemoveAll(t => t.ToUpper() == existingUserName.ToUpper());
                            }
                            foreach (var existingUserGroup in noteHtmlResponse.jobject["result"]["allowed_groups"].Values())
                            {
                                string existingUserGroupName = existingUserGroup.ToString();
                                userGroupNameList.RemoveAll(t => t.ToUpper() == existingUserGroupName.ToUpper());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogExceptionOnSystem(ex.ToString());
                    }

                    // Each remaining group and user share is sent as its own request; empty names
                    // from stray commas are skipped.
                    if (userGroupNameList != null)
                    {
                        foreach (string userGroupName in userGroupNameList)
                        {
                            if (!string.IsNullOrEmpty(userGroupName))
                                new ApiCaller().ShareNewUserGroupNote(noteIdToUpdate, userGroupName);

                        }
                    }

                    if (sharedUserAndGroupList != null)
                    {
                        foreach (string userName in sharedUserAndGroupList)
                        {
                            if (!string.IsNullOrEmpty(userName))
                                new ApiCaller().ShareNewUserNote(noteIdToUpdate, userName);

                        }
                    }
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(ex.ToString());
                }
            }));
        }

        public static void SaveCustomDocProperties(string noteIdToSave, int timestamp)
        {
            // Stores one document custom property holding a JSON map from note id to timestamp.
            // Invoke on the calling thread's own dispatcher runs this work synchronously, before
            // the method returns.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                try
                {
                    CustomPropertyHandler customPropertyHandler = new CustomPropertyHandler();
                    var dalretoNotesProperty = customPropertyHandler.GetCustomPropertyFromKey(OfficeCommon.OfficeConstants.customDocPropertyKey);

                    Dictionary<string, int> notesInCurrentDoc;
                    // An empty property starts a new map. Otherwise the stored map is loaded and
                    // this note's entry is added or overwritten. Example: stored {"n1":5} with
                    // call (n2, 9) saves {"n1":5,"n2":9}.
                    if (string.IsNullOrEmpty(dalretoNotesProperty))
                    {
                        notesInCurrentDoc = new Dictionary<string, int> { { noteIdToSave, timestamp } };
                    }
                    else
                    {
                        notesInCurrentDoc = JsonConvert.DeserializeObject<Dictionary<string, int>>(dalretoNotesProperty);

                        // If the stored JSON is the literal null, the map is null and "null" is
                        // written back without this note.
                        if (notesInCurrentDoc != null)
                            notesInCurrentDoc[noteIdToSave] = timestamp;
                    }

                    customPropertyHandler.SaveCustomProperty(OfficeCommon.OfficeConstants.customDocPropertyKey, JsonConvert.SerializeObject(notesInCurrentDoc));
                }
                catch (Exception ex)
                {
                    LogExceptionOnSystem(ex.ToString());
                }
            });
        }

        public static void CheckInternetConnection()
        {
            // Sets noInternet from whether a stream to google.com/generate_204 can be opened; the
            // stream is closed at once. Any exception, such as a DNS, proxy, timeout or HTTP
            // error, counts as offline. The WebClient uses its default proxy, not the handler from
            // GetHttpClient.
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
    }
}
