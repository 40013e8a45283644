/*
 * Holds static helpers shared across the add-in: signing the user out, building proxy-aware
 * HttpClient instances, encrypting the stored proxy password, appending to a local log file,
 * checking for and installing plug-in updates with rollback, and syncing a note's tickers, tags,
 * category and sharing in the background. The methods share static state rather than passing it
 * around: testStatusCode carries each connectivity probe's result back to its caller, ribbon is
 * used without null checks, and user and proxy values come from Settings.Default. Almost every
 * method catches its own exceptions and sends them to LogExceptionOnSystem, so failures show up as
 * null, false or empty return values instead of thrown errors.
 */
using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using OfficeCommon;
using OfficeCommon.Models;
using TaldaTro.Forms;
using TaldaTro.Helpers;
using TaldaTro.Models;
using TaldaTro.Properties;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Threading;

namespace TaldaTro
{
    /// <summary>
    /// Every member is static, so the class is only a container for these helpers and their shared
    /// state.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Shared client field; FetchOneNoteMeta treats it still being null after building a
        /// request as "no connection" and returns null.
        /// </summary>
        public static HttpClient httpClient = null;

        /// <summary>
        /// Used as the AES key for the stored proxy password, so its UTF-8 byte length must be 16,
        /// 24 or 32, or Encrypt and Decrypt fail and fall back to an empty string.
        /// </summary>
        public static string encryptKey = "<encryption-key>";
        /// <summary>
        /// Serializes appends to the log file when several threads log at once.
        /// </summary>
        private static ReaderWriterLock locker = new ReaderWriterLock();

        /// <summary>
        /// Set once an update has been written to disk; while it is true, PostLogin does not offer
        /// the update again.
        /// </summary>
        public static bool IsRestartRequired = false;
        public static bool IsUpDownClicked = false;

        /// <summary>
        /// Status code of the most recent DownloadPageAsync probe, or -1 if the request threw;
        /// callers read it immediately after the probe.
        /// </summary>
        public static int testStatusCode;
        /// <summary>
        /// Dereferenced without null checks in LogoutUser, PostLogin, OnTimedEvent and the update
        /// code, so it has to be assigned before any of them run.
        /// </summary>
        public static AddIn ribbon;

        public static System.Timers.Timer bTimer;
        /// <summary>
        /// Timer started by SendFailedItemsTimer for periodically resending failed notes.
        /// </summary>
        public static System.Timers.Timer aTimer;

        /// <summary>
        /// Result of the last CheckInternetConnection call: true when the probe request threw for
        /// any reason.
        /// </summary>
        public static bool noInternet;
        /// <summary>
        /// Failure flag shared by the steps of DownloadNewOneNotePlugin; it is reset at the start
        /// of each run.
        /// </summary>
        static bool ErrorDuringUpdate;

        public static List<OfficeCommon.Models.UserEntity> UserEntityData;

        public static List<TickerInfo> UsedTickers;
        /// <summary>
        /// Session values in plain text, starting empty and cleared on logout; the usid value is
        /// sent as a cookie by GetHttpClient.
        /// </summary>
        private static string _DecryptedApid = "";
        public static string DecryptedApid
        {
            get { return _DecryptedApid; }
            set { _DecryptedApid = value; }
        }
        private static string _DecryptedUsid = "";
        public static string DecryptedUsid
        {
            get { return _DecryptedUsid; }
            set { _DecryptedUsid = value; }
        }

        /// <summary>
        /// Ends the session in this order: build the server logout request while the session id
        /// still exists, drop every cached user, tag and ticker list, wipe the stored credentials,
        /// then refresh the ribbon.
        /// </summary>
        public static void LogoutUser()
        {
            // Without a session id there is nothing to log out on the server, so only the local
            // state is cleared.
            if (!string.IsNullOrEmpty(DecryptedUsid))
            {
                RequestsOld req1 = new RequestsOld(Settings.Default.user_domain + "/api/logout_account/", new Dictionary<string, string>()
                {
                    {"redirect","False" }
                }, DecryptedUsid, false, false);
            }
            // Clearing these caches makes the next login reload user groups, categories and tags
            // instead of showing the previous account's data.
            ribbon.UserGroupData = null;
            ribbon.CategoryData = null;
            ribbon.TagsData = null;
            AddIn.TagsDetails = null;
            AddIn.TagCategoryDetails = null;
            UserEntityData = null;
            UsedTickers = null;
            // Emptying the stored ids and the domain and setting login_status to false leaves the
            // add-in signed out after a restart as well.
            Settings.Default.usid = "";
            Settings.Default.apid = "";
            Settings.Default.user_domain = "";
            Settings.Default.login_status = false;
            DecryptedUsid = String.Empty;
            DecryptedApid = String.Empty;
            // Persists the cleared settings before the ribbon is redrawn.
            Settings.Default.Save();
            // Invalidating the ribbon makes it re-query its state, so the controls now reflect the
            // signed-out user.
            AddIn.invalidateRibbon(null);
        }

        /// <summary>
        /// Builds a client and tests it against a probe page. If the proxy answers 407, the stored
        /// proxy credentials are wiped, the user is asked for new ones, and the client is rebuilt
        /// and tested again. A second 407 shows an error and returns null; any exception is logged
        /// and also returns null. Other probe results, including -1 when offline, still return a
        /// client.
        /// </summary>
        public static HttpClient GetHttpClient(System.Uri uri = null)
        {
            try
            {
                // Manual mode uses the proxy address typed into settings; otherwise the system
                // proxy is detected.
                HttpClientHandler handler = (Settings.Default.IsManualProxyMode) ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();

                bool AskForProxyPasswordAgain = false;

                // This client is only used to probe; its result comes back through testStatusCode,
                // not through a return value.
                HttpClient testHttpClient = new HttpClient(handler);
                DownloadPageAsync(testHttpClient);

                // 407 means the proxy rejected the credentials. They are wiped so the next handler
                // is not built with them again.
                if (testStatusCode == 407)
                {
                    AskForProxyPasswordAgain = true;
                    Settings.Default.ProxyUsername = "";
                    Settings.Default.ProxyPassword = "";
                    Settings.Default.Save();
                }

                HttpClientHandler ntLoginHandler = null;

                if (AskForProxyPasswordAgain)
                {
                    // Because the username was just set to empty, this check is always true at
                    // this point, so the credential form is always shown after a 407.
                    if (string.IsNullOrEmpty(Settings.Default.ProxyUsername.Trim()))
                        ShowProxyCredentialForm();
                    ntLoginHandler = (Settings.Default.IsManualProxyMode) ? GetManualHttpClientHandler() : GetAutoHttpClienthandler();

                    testHttpClient = new HttpClient(ntLoginHandler);
                    DownloadPageAsync(testHttpClient);
                }
                // Reads the result of the second probe; if only the first probe ran, it re-reads
                // that result, which is not 407 at this point.
                AskForProxyPasswordAgain = testStatusCode == 407;
                if (AskForProxyPasswordAgain)
                {
                    MessageBox.Show("Invalid Proxy Credentials", " Dalreto", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // Uses the handler rebuilt with the new credentials when there is one, otherwise
                // the handler that passed the first probe.
                HttpClientHandler finalHandler = ntLoginHandler ?? handler;

                // The session cookie is attached only when the caller names the site it is for,
                // because CookieContainer ties each cookie to a URI.
                if(uri !=null)
                    finalHandler.CookieContainer.Add(uri, new Cookie("usid", DecryptedUsid));

                // Passing true makes the client dispose the handler along with itself.
                HttpClient client = new HttpClient(finalHandler, true);
                client.DefaultRequestHeaders.Add("Connection", "keep-alive");
                client.DefaultRequestHeaders.Add("User-Agent", "Excel");
                // 100000 ms is 100 seconds per request.
                client.Timeout = TimeSpan.FromMilliseconds(100000);
                // This is a process-wide setting that allows up to 100 simultaneous connections
                // per host for every client, not just this one.
                ServicePointManager.DefaultConnectionLimit = 100;
                return client;  
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Callers run on pool (MTA) threads, so the WPF-hosting form gets its own STA thread,
        /// and the caller waits until it is closed.
        /// </summary>
        private static void ShowProxyCredentialForm()
        {
            Thread thread = new Thread(() =>
            {
                var frm = new ProxyCredentialForm() { TopMost = true };
                frm.ShowDialog();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks the caller until the form closes, so the handler rebuilt afterwards
            // reads whatever proxy settings exist by then.
            thread.Join();
        }

        /// <summary>
        /// Builds a handler for the proxy given in settings. Int32.Parse throws if the port is not
        /// numeric; the exception reaches the caller's catch.
        /// </summary>
        private static HttpClientHandler GetManualHttpClientHandler()
        {
            UriBuilder proxyHttpBuilder = new UriBuilder(Settings.Default.ProxyIP);
            proxyHttpBuilder.Port = Int32.Parse(Settings.Default.ProxyPort);

            WebProxy proxy = new WebProxy();
            proxy.Address = proxyHttpBuilder.Uri;
            proxy.UseDefaultCredentials = false;

            // Credentials are set only when both a username exists and the stored password
            // decrypts to something; a password that fails to decrypt becomes "" and leaves the
            // proxy unauthenticated.
            if (!string.IsNullOrEmpty(Settings.Default.ProxyUsername)
                                   && !string.IsNullOrEmpty(Decrypt(Settings.Default.ProxyPassword, encryptKey)))
                proxy.Credentials = new NetworkCredential(Settings.Default.ProxyUsername.Trim(),
                                                                                    Decrypt(Settings.Default.ProxyPassword, encryptKey));
            var handler = new HttpClientHandler
            {
                Proxy = proxy 
            };
            return handler;
        }

        /// <summary>
        /// Asks the system proxy configuration which proxy it would use for the probe address and
        /// builds a handler to match, sending along the stored proxy credentials.
        /// </summary>
        private static HttpClientHandler GetAutoHttpClienthandler()
        {
            var webProxy = WebRequest.GetSystemWebProxy();
            // GetProxy returns the destination address itself when no proxy applies to it, which
            // is what the Contains check below detects.
            var url1 = webProxy.GetProxy(new Uri("https://www.google.com"));
            var cn = new System.Net.NetworkCredential(Settings.Default.ProxyUsername.Trim(), Decrypt(Settings.Default.ProxyPassword, encryptKey));

            var default_proxy = new WebProxy(url1, true, null, cn);

            HttpClientHandler handler;
            // The probe address came back unchanged, meaning the traffic goes direct, so the proxy
            // is switched off completely.
            if (url1.ToString().Contains("www.google.com"))
            {
                handler = new HttpClientHandler
                {
                    UseProxy = false
                };
            }
            else
            {
                handler = new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = default_proxy
                };
            }
            return handler;
        }
        /// <summary>
        /// AES in ECB mode with PKCS7 padding, returned as Base64. Padding always adds at least one
        /// byte, so a 5-byte input becomes 16 bytes (24 Base64 characters) and a 16-byte input
        /// becomes 32 bytes (44 characters). Any failure, such as a key of the wrong length, is
        /// logged and returns "".
        /// </summary>
        public static string Encrypt(string input, string key)
        {
            try
            {
                byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
                AesCryptoServiceProvider tripleDES = new AesCryptoServiceProvider();

                // The key is the raw UTF-8 bytes of the string, with no hashing, so only 16, 24 or
                // 32-byte keys are accepted.
                tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tripleDES.CreateEncryptor();
                // TransformFinalBlock processes the whole input in one call, so no stream is
                // needed.
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Reverses Encrypt using the same key, mode and padding. Null, non-Base64 input, a wrong
        /// key or bad padding all return "" without logging, so callers cannot tell a failure from
        /// an empty password.
        /// </summary>
        public static string Decrypt(string input, string key)
        {
            try
            {
                // An empty string decodes to an empty array, which is handled just below.
                byte[] inputArray = Convert.FromBase64String(input);
                AesCryptoServiceProvider tripleDES = new AesCryptoServiceProvider();
                tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tripleDES.CreateDecryptor();
                // Returning early skips TransformFinalBlock for an empty array, so a password
                // stored as "" reads back as "".
                if (inputArray.Length == 0) return "";
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return UTF8Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Despite the name, this blocks: .Result waits for the request to finish. It reports only
        /// through testStatusCode.
        /// </summary>
        public static void DownloadPageAsync(HttpClient testHttpClient)
        {
            try
            {
                string page = "https://www.google.com/";
                // Non-success codes such as 407 still arrive as a response, so they are recorded;
                // only network-level failures reach the catch.
                using (HttpResponseMessage response = testHttpClient.GetAsync(page).Result)
                    testStatusCode = (int)response.StatusCode;
            }
            catch
            {
                // -1 stands for "no response at all". It is neither 200 nor 407, so GetHttpClient
                // does not ask for credentials in this case.
                testStatusCode = -1;
            }
        }

        /// <summary>
        /// Tests proxy credentials typed by the user, with the password in plain text, against the
        /// probe page without storing anything. Returns true only when the probe gets a 200; parse
        /// errors, a null username and any other exception return false.
        /// </summary>
        public static bool CheckValidProxyConnection(string ip, string port, string userNameArg, string passwordArg)
        {
            bool isCorrectProxyCredentials = false;
            try
            {
                if (Settings.Default.IsManualProxyMode)
                {
                    WebProxy proxy = null;
                    UriBuilder proxyHttpBuilder = new UriBuilder(ip);
                    proxyHttpBuilder.Port = Int32.Parse(port);
                    proxy = new WebProxy();
                    proxy.Address = proxyHttpBuilder.Uri;

                    // Credentials are attached only when both fields are filled, so an empty field
                    // tests the proxy without authentication.
                    if (!string.IsNullOrEmpty(userNameArg) && !string.IsNullOrEmpty(passwordArg))
                        proxy.Credentials = new NetworkCredential(userNameArg.Trim(), passwordArg);

                    HttpClientHandler handler = new HttpClientHandler
                    {
                        Proxy = proxy  
                    };

                    HttpClient testHttpClient = new HttpClient(handler);
                    DownloadPageAsync(testHttpClient);                    
                }
                else
                {
                    var webProxy = WebRequest.GetSystemWebProxy();
                    var url1 = webProxy.GetProxy(new Uri("https://www.google.com"));
                    // Unlike GetAutoHttpClienthandler, this branch has no check for a bypassed
                    // proxy; the address returned by the system is always set as the proxy.
                    var cn = new System.Net.NetworkCredential(userNameArg.Trim(), passwordArg);

                    var default_proxy = new WebProxy(url1, true, null, cn);
                    HttpClientHandler handler;
                    handler = new HttpClientHandler
                    {
                        UseProxy = true,
                        Proxy = default_proxy
                    };

                    HttpClient testHttpClient = new HttpClient(handler);
                    DownloadPageAsync(testHttpClient);

                }
                // Reads the status that the probe in either branch stored.
                isCorrectProxyCredentials = testStatusCode == 200;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
            return isCorrectProxyCredentials;
        }

        /// <summary>
        /// Flattens a URL and its parameters into one URL-encoded string. Each &amp; becomes *** so
        /// it cannot split the value if the result is later placed in a query string. For
        /// "a?x=1&amp;y=2" with {k: v} the result is "a?x=1***y=2k|||v" before encoding; pairs are
        /// joined with no separator between them.
        /// </summary>
        public static string GetDebugString(string url, Dictionary<string, string> parameters)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }
                // An empty or null URL returns "" early and the parameters are ignored.
                string debugString = (url).Replace("&", "***");
                if (parameters != null)
                {
                    foreach (var item in parameters)
                    {
                        // A parameter with a null value throws here; the catch logs it and returns
                        // "".
                        debugString += item.Key.Replace("&", "***") + "|||" +
                            item.Value.Replace("&", "***");
                    }
                }
                // UrlEncode also turns the *** and ||| markers into their encoded form.
                debugString = HttpUtility.UrlEncode(debugString);
                return debugString;
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
                return String.Empty;
            }
        }

        /// <summary>
        /// Lets the current thread's dispatcher drain its queue before returning. It pushes a
        /// nested frame and queues a Background-priority callback that ends that frame, so every
        /// pending item of higher priority, such as rendering and input, runs first.
        /// </summary>
        public static void ProcessUITasks()
        {
            try
            {
                DispatcherFrame frame = new DispatcherFrame();
                // Dispatcher.CurrentDispatcher refers to the calling thread's own dispatcher, so
                // this only processes work queued to that thread.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate (object parameter)
                {
                    frame.Continue = false;
                    return null;
                }), null);

                // PushFrame blocks here until the callback above sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Appends a timestamped entry to the log file, with each extra argument on its own line.
        /// Every exception is swallowed, including one from an argument whose ToString fails, so
        /// logging never throws into the caller; the entry is then simply lost.
        /// </summary>
        public static void LogExceptionOnSystem(string messageArg, params object[] args)
        {
            try
            {
                string placeHolder = messageArg;
                // params gives an empty array when no extra arguments are passed, so the Any check
                // skips the loop.
                if (args != null && args.Any())
                {
                    foreach (var argument in args)
                        placeHolder += Environment.NewLine + argument.ToString();
                }
                if (!Directory.Exists(OfficeConstants.dalretoOneNoteFilesDir))
                    Directory.CreateDirectory(OfficeConstants.dalretoOneNoteFilesDir);
                // The size check runs only when the log already exists; AppendAllText creates the
                // file otherwise.
                if (File.Exists(OfficeConstants.dalretoOneNoteLogsDir))
                {
                    // Resetting logs if file size increases more than 10 KB
                    if ((new FileInfo(OfficeConstants.dalretoOneNoteLogsDir)).Length / (1024) > 10)
                    {
                        File.WriteAllText(OfficeConstants.dalretoOneNoteLogsDir, String.Empty);
                        File.WriteAllText(OfficeConstants.dalretoOneNoteLogsDir, String.Empty);
                    }
                }
                // Each entry is a blank line, a local timestamp and then the message.
                placeHolder = Environment.NewLine + DateTime.Now.ToString() + Environment.NewLine +  placeHolder;
                try
                {
                    // With int.MaxValue as the timeout, the writer waits for the lock for as long
                    // as it takes rather than giving up.
                    locker.AcquireWriterLock(int.MaxValue);
                    System.IO.File.AppendAllText(OfficeConstants.dalretoOneNoteLogsDir, placeHolder + Environment.NewLine);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the server for plug-in version information. It reads result.onenote_version,
        /// response.newest_version and, when that flag is "false", result.update_msg. Returns null
        /// on no client or no result; a missing key is logged and whatever object has been filled
        /// so far is returned.
        /// </summary>
        internal static DalretoOneNoteMeta FetchOneNoteMeta()
        {
            DalretoOneNoteMeta retMeta = null;
            try
            {
                // The request object is built before the shared client is checked, so the null
                // check below sees the client state after construction.
                RequestsOld req = new RequestsOld("fetch_onenote_meta", null, "", true);
                if (httpClient == null) return null;
                JObject metaResult = req.GetJObject();
                // A null result token throws on ToString; the catch logs it and the method returns
                // null.
                if (metaResult != null && !string.IsNullOrEmpty(metaResult["result"].ToString()))
                {
                    retMeta = new DalretoOneNoteMeta()
                    {
                        OneNoteVersion = metaResult["result"]["onenote_version"].ToString(),
                    };

                    // Note that this flag is read from the "response" object, while the other
                    // values come from "result".
                    string isNewestVersion = metaResult["response"]["newest_version"].ToString();
                    // Only "false", in any letter case, counts as outdated; any other value,
                    // including an empty string, is treated as the newest version.
                    if (isNewestVersion.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        retMeta.IsNewestVersion = false;
                        retMeta.UpdateMessage = metaResult["result"]["update_msg"].ToString();
                    }
                    else
                    {
                        retMeta.IsNewestVersion = true;
                        retMeta.UpdateMessage = "You are already using the latest update.";
                    }
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }

            return retMeta;
        }

        /// <summary>
        /// Runs after login: checks for an update, offers to install it, then loads the user's
        /// groups and tags. If no metadata comes back, the method returns before the tag loading
        /// step, so that step is skipped as well.
        /// </summary>
        public static void PostLogin()
        {
            try
            {
                DalretoOneNoteMeta meta = FetchOneNoteMeta();
                // This return leaves the whole method, not just this try block.
                if (meta == null) return;
                // Once an update has been downloaded in this session, the prompt is not shown
                // again.
                if (meta != null && !IsRestartRequired)
                {
                    if (meta.IsNewestVersion) ribbon.IsNewVersionAvailable = false;
                    if (!meta.IsNewestVersion)
                    {
                        // Starting at Yes means that if the message box throws, the code carries
                        // on as if the user accepted.
                        MessageBoxResult result = MessageBoxResult.Yes;
                        try
                        {
                            result = MessageBox.Show(OfficeConstants.onenoteUpdateDownloadMessage, "Update Available",
                                                                      MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnSystem(ex.ToString());
                        }
                        // The box shows OK and Cancel, so OK is the normal accept; Yes is only
                        // reached through the default set above.
                        if (result == MessageBoxResult.Yes || result == MessageBoxResult.OK)
                        {
                            bool success = DownloadNewOneNotePlugin(meta.OneNoteVersion);
                            if (success)
                            {
                                MessageBox.Show("We have downloaded the latest update for Dalreto OneNote Plug-in, please restart OneNote for changes to reflect.",
                                               " Dalreto", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                                IsRestartRequired = true;
                                // Persists the current settings after a successful download.
                                Settings.Default.Save();
                            }
                            else
                                MessageBox.Show("Error in Auto Update", " DalretoOneNote", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
            try
            {
                // Runs whether or not the update step succeeded or threw, so tags and users load
                // even when the update fails.
                ribbon.FetchUserAndTagsBG(null, false);
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Treats any failure to open the 204 probe, whether from DNS, proxy or timeout, as no
        /// internet. WebClient uses the system default proxy here.
        /// </summary>
        public static void CheckInternetConnection()
        {
            try {
                // Opening the stream is enough to prove connectivity; the body is never read.
                using (var client = new WebClient())
                using (var stream = client.OpenRead("https://google.com/generate_204"))
                {
                    noInternet = false;
                }
            }
            catch
            {
                noInternet = true;
            }
        }

        /// <summary>
        /// Starts a repeating 20-second timer; AutoReset is true by default, so it keeps firing
        /// until disabled.
        /// </summary>
        public static void SendFailedItemsTimer()
        {
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            aTimer.Interval = 20 * 1000;
            aTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. It hands the resend work to another pool
        /// item and returns straight away, so a slow resend does not hold up the timer's thread.
        /// </summary>
        public static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                // The string is only the state argument passed to the queued method.
                ThreadPool.QueueUserWorkItem(ribbon.SendFailedNotesFromInternetList, "SendFailedNotesFromInternetList");
            }
            catch (Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Brings a note's tickers, tags, category and sharing on the server in line with the
        /// comma-separated input. It returns at once and does the work on a pool thread. The note's
        /// current data is fetched once and used to skip tags, users and groups that are already
        /// present. Each section catches its own parse errors, so a missing field in one section
        /// does not stop the others.
        /// </summary>
        public static void UpdateNoteTickerTagAndUser(string noteIdToUpdate, string noteTickers,
                                                      string noteTags, string noteShareSettings, string noteCategory,string extraTags="")
        {
            // The caller is not told about success or failure; errors are only logged.
            ThreadPool.QueueUserWorkItem((unusedState) =>
            {
                try
                {
                    // If this returns null, none of the existing-value filters below apply, and
                    // every item from the input is sent.
                    var noteHtml = new TaldaTro.Helpers.ApiCaller(null).GetNoteHtml(noteIdToUpdate);
                    List<string> discoveredTickersNoBrackets = new List<string>();
                    // Split does not trim, so "AA, BB" yields "AA" and " BB".
                    if (!string.IsNullOrEmpty(noteTickers))
                        discoveredTickersNoBrackets = noteTickers.Split(',').ToList();
                    try
                    {
                        if (noteHtml != null)
                        {
                            // Existing tickers are added to the list, so the update call below
                            // receives the existing and new tickers together, uppercased for the
                            // existing ones and without removing duplicates.
                            foreach (var item in noteHtml.jobject["result"]["userTickers"].Values())
                            {
                                discoveredTickersNoBrackets.Add(item.ToString().ToUpper());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogExceptionOnSystem(ex.ToString());
                    }
                    // All tickers go in a single call, and only when the list is not empty.
                    if (discoveredTickersNoBrackets != null && discoveredTickersNoBrackets.Any())
                        new TaldaTro.Helpers.ApiCaller(null).UpdateNoteTags(noteIdToUpdate, discoveredTickersNoBrackets);

                    List<string> discoveredTags = new List<string>();
                    if (!string.IsNullOrEmpty(noteTags))
                        discoveredTags = noteTags.Split(',').ToList();
                    List<string> existingTagIds = new List<string>();
                    try
                    {
                        if (noteHtml != null)
                        {
                            foreach (var item in noteHtml.jobject["result"]["tag_ids"].Values())
                            {
                                existingTagIds.Add(item.ToString());
                            }

                            // Extra tags are names, not ids. They are resolved through the loaded
                            // tag details, and names with no match are dropped. This only happens
                            // when the note data was fetched.
                            List<string> discoveredExtraTags = new List<string>();
                            if (!string.IsNullOrEmpty(extraTags))
                                discoveredExtraTags = extraTags.Split(',').ToList();
                            foreach (string tag in discoveredExtraTags)
                            {
                                string tagId = CommonHelper.GetTagIdFromTagDetails(AddIn.TagsDetails, tag);
                                if (tagId != null)
                                    discoveredTags.Add(tagId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogExceptionOnSystem(ex.ToString());
                    }
                    if (discoveredTags != null)
                    {
                        foreach (var tagId in discoveredTags)
                        {
                            // Tags are sent one call each, and only when the id is not already on
                            // the note. The comparison is exact and case-sensitive.
                            if (!string.IsNullOrEmpty(tagId) &&
                                !existingTagIds.Any(u => u == tagId))
                            {
                                new TaldaTro.Helpers.ApiCaller(null).UpdateNoteTagTicker(noteIdToUpdate, "tag", tagId);
                            }
                        }
                    }

                    // A category is set only when one is given and it is not the "uncategorized"
                    // placeholder.
                    if (!string.IsNullOrEmpty(noteCategory) && noteCategory != OfficeConstants.uncategorized)
                        new TaldaTro.Helpers.ApiCaller(null).SetNoteCategory(noteIdToUpdate, noteCategory);

                    List<string> discoveredShareSettings = new List<string>();
                    List<string> discoveredSharedUsers = new List<string>();
                    List<string> discoveredSharedGroups = new List<string>();
                    if (!string.IsNullOrEmpty(noteShareSettings))
                        discoveredShareSettings = noteShareSettings.Replace("@", "").Split(',').ToList();
                    if (discoveredShareSettings != null)
                    {
                        foreach (var setting in discoveredShareSettings)
                        {
                            // Removes the 7-character "(Group)" suffix, so "Sales(Group)" becomes
                            // "Sales"; "Sales (Group)" would keep its trailing space.
                            if (setting.EndsWith("(Group)"))
                                discoveredSharedGroups.Add(setting.Substring(0, setting.Length - 7));
                            else
                                discoveredSharedUsers.Add(setting);
                        }
                    }
                    try
                    {
                        if (noteHtml != null)
                        {
                            foreach (var item in noteHtml.jobject["result"]["allowed"].Values())
                            {
                                string existingUser = item.ToString();
                                // The comparison ignores letter case, so anyone already allowed is
                                // removed from the share list whatever their capitalization.
                                discoveredSharedUsers.RemoveAll(t => t.ToUpper() == existingUser.ToUpper());
                            }
                            foreach (var item in noteHtml.jobject["result"]["allowed_groups"].Values())
                            {
                                string existingUserGroup = item.ToString();
                                discoveredSharedGroups.RemoveAll(t => t.ToUpper() == existingUserGroup.ToUpper());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogExceptionOnSystem(ex.ToString());
                    }

                    if (discoveredSharedGroups != null)
                    {
                        // Groups are shared before individual users, one call per name.
                        foreach (var setting in discoveredSharedGroups)
                        {
                            if (!string.IsNullOrEmpty(setting))
                            {
                                new TaldaTro.Helpers.ApiCaller(null).ShareNewUserGroupNote(noteIdToUpdate, setting);
                            }
                        }
                    }
                    if (discoveredSharedUsers != null)
                    {
                        foreach (var setting in discoveredSharedUsers)
                        {
                            if (!string.IsNullOrEmpty(setting))
                            {
                                new TaldaTro.Helpers.ApiCaller(null).ShareNewUserNote(noteIdToUpdate, setting);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogExceptionOnSystem(ex.ToString());
                }
            });
        }
        /// <summary>
        /// Updates the plug-in files in %AppData%\TaldaTro. It replaces a manifest file, then
        /// downloads each file it lists, first renaming any existing copy to NAME_old.EXT. If any
        /// file fails, every backed-up file is restored and the method returns false. Returns true
        /// only when every file was written, and then flags that a new version and a restart are
        /// pending.
        /// </summary>
        public static bool DownloadNewOneNotePlugin(string oneNoteVersion, bool fromForceUpdate = false)
        {
            ErrorDuringUpdate = false;
            try
            {
                Byte[] bytes = null;
                using (WebClient client = new WebClient())
                {
                    // Manual mode routes through the configured proxy with the decrypted password;
                    // otherwise a null Proxy makes WebClient connect directly, ignoring the system
                    // proxy.
                    if (Settings.Default.IsManualProxyMode)
                        client.Proxy = new WebProxy(Settings.Default.ProxyIP, Int32.Parse(Settings.Default.ProxyPort))
                        { Credentials = new NetworkCredential(Settings.Default.ProxyUsername.Trim(), Decrypt(Settings.Default.ProxyPassword, Helper.encryptKey)) };
                    else
                        client.Proxy = null;
                    // All files, the manifest included, live flat in this one folder.
                    String appDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\TaldaTro";
                    string filepath = string.Empty;
                    string fileName = string.Empty;
                    string fileext = string.Empty;
                    // Splits the manifest name at its last dot into "OneNoteFilesToDownload" and
                    // ".txt"; the same name and extension variables are reused for each listed
                    // file below.
                    fileName = "OneNoteFilesToDownload.txt".Substring(0, "OneNoteFilesToDownload.txt".LastIndexOf('.'));
                    fileext = "OneNoteFilesToDownload.txt".Substring("OneNoteFilesToDownload.txt".LastIndexOf('.'));
                    filepath = appDataDir + "\\" + fileName;
                    try
                    {
                        // Keeps one backup of the manifest: any older backup is removed and the
                        // current manifest becomes OneNoteFilesToDownload_old.txt. Failures here
                        // are ignored.
                        if (File.Exists(filepath + "_old" + fileext))
                            File.Delete(filepath + "_old" + fileext);
                        if (File.Exists(filepath + fileext))
                            File.Move(filepath + fileext, filepath + "_old" + fileext);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // On failure bytes stays null, so the write below throws and its catch
                        // restores the previous manifest.
                        bytes = client.DownloadData("https://updates.example" + "/" + "OneNoteFilesToDownload.txt");
                    }
                    catch (Exception ex)
                    {
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(ex.ToString());
                        if (fromForceUpdate)
                            MessageBox.Show(ex.ToString(), " Error in Auto Update", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    try
                    {
                        // FileMode.Create overwrites or creates the file.
                        using (var fs = new FileStream(filepath + fileext, FileMode.Create))
                        {
                            fs.Write(bytes, 0, bytes.Length);
                            fs.Close();
                            bytes = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Restores the backed-up manifest; if no backup exists, File.Move throws
                        // and the outer catch returns false.
                        if (File.Exists(filepath + fileext))
                            File.Delete(filepath + fileext);
                        File.Move(filepath + "_old" + fileext, filepath + fileext);
                        ErrorDuringUpdate = true;
                        LogExceptionOnSystem(ex.ToString());
                    }
                    string[] filesToDownload = null;
                    if(!ErrorDuringUpdate)
                     filesToDownload = File.ReadAllLines(filepath + fileext);
                    // After any manifest error, filesToDownload is null, so this throw sends
                    // control to the outer catch, which logs it and returns false.
                    if (filesToDownload == null) throw new ArgumentNullException();
                    List<string> oldFileList = new List<string>();
                    foreach (var item in filesToDownload)
                    {
                        // Manifest lines may be wrapped in double quotes, e.g. "\"Plugin.dll\""
                        // becomes "Plugin.dll".
                        string fileToDownload = item.Trim(new char[] { '"' });
                        // A line with no dot, including a blank line, makes LastIndexOf return -1
                        // and Substring throw, which aborts the whole update through the outer
                        // catch.
                        fileName = fileToDownload.Substring(0, fileToDownload.LastIndexOf('.'));
                        fileext = fileToDownload.Substring(fileToDownload.LastIndexOf('.'));

                        filepath = appDataDir + "\\" + fileName;
                        try
                        {
                            // Only files that actually existed are recorded in oldFileList, so
                            // rollback touches nothing else.
                            if (File.Exists(filepath + "_old" + fileext))
                                File.Delete(filepath + "_old" + fileext);
                            if (File.Exists(filepath + fileext))
                            {
                                File.Move(filepath + fileext, filepath + "_old" + fileext);
                                oldFileList.Add(fileName + "_old" + fileext);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // bytes was set to null after the previous write, so a failed download
                            // always makes the write below throw and triggers rollback.
                            bytes = client.DownloadData("https://updates.example" + "/" + fileToDownload);
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnSystem(ex.ToString());
                            ErrorDuringUpdate = true;
                            if (fromForceUpdate)
                                MessageBox.Show(ex.ToString(), " Error in Auto Update", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        try
                        {
                            using (var fs = new FileStream(filepath + fileext, FileMode.Create))
                            {
                                fs.Write(bytes, 0, bytes.Length);
                                fs.Close();
                                bytes = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rollback for every file backed up so far, the current one included:
                            // "Plugin_old.dll" splits into "Plugin_old" and ".dll", the last 4
                            // characters ("_old") are removed to get "Plugin", then any new
                            // Plugin.dll is deleted and Plugin_old.dll is moved back.
                            foreach (var file in oldFileList)
                            {
                                fileName = file.Substring(0, file.LastIndexOf('.'));
                                fileext = file.Substring(file.LastIndexOf('.'));
                                filepath = appDataDir + "\\" + fileName;
                                // Relies on every backup name ending in the 4-character "_old"
                                // that was added above.
                                string realFileName = fileName.Substring(0, (fileName.Length- 4));
                                string filepathext = appDataDir + "\\" + realFileName;
                                if (File.Exists(filepathext + fileext))
                                    File.Delete(filepathext + fileext);
                                if (File.Exists(filepath + fileext))
                                    File.Move(filepath + fileext, filepathext + fileext);
                            }
                            ErrorDuringUpdate = true;
                            LogExceptionOnSystem(ex.ToString());
                            // Stops at the first failed file; the remaining manifest entries are
                            // not attempted, and the new manifest stays in place.
                            break;
                        }
                    }
                    if (ErrorDuringUpdate)
                    {
                        return false;
                    }
                    // Reached only when every listed file was written.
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
        /// Background check, for use as a pool callback (the state argument is ignored). It sets
        /// the ribbon's new-version flag when the server reports an outdated version.
        /// </summary>
        public static void CheckForUpdatesBG(object state)
        {
            try
            {
                DalretoOneNoteMeta meta = FetchOneNoteMeta();
                // A null result from FetchOneNoteMeta throws here and is logged, so an offline
                // check simply does nothing.
                if (!meta.IsNewestVersion)
                {
                    // Dispatcher.CurrentDispatcher is the dispatcher of the thread running this
                    // method, not necessarily the UI thread's.
                    Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
                    {
                        ribbon.IsNewVersionAvailable = true;
                    }));
                }
            }
            catch(Exception ex)
            {
                LogExceptionOnSystem(ex.ToString());
            }
        }

        /// <summary>
        /// Resolves a tag written as "#Tag" or "#Category:Tag" to its id in AddIn.TagsDetails,
        /// returning null when nothing matches. The tag list is not null-checked, so calling this
        /// after LogoutUser has cleared it throws.
        /// </summary>
        public static string GetTagIdFromTagDetails(string tag)
        {
            String Tag;
            String Category;
            OfficeCommon.Models.Tag tagRecord = null;
            // Removes any number of leading '#' characters and splits on ':'. "#Fin:Q1" gives
            // ["Fin", "Q1"]; in "a:b:c" the "c" part is ignored.
            List<String> TagKey = tag.TrimStart(new char[] { '#' }).Split(new char[] { ':' }).ToList<String>();
            // With a category, both the name and the parent category must match exactly.
            if (TagKey.Count > 1)
            {
                Category = TagKey[0];
                Tag = TagKey[1];
                tagRecord = AddIn.TagsDetails.FirstOrDefault(n => (n.Name == Tag && n.ParentCategory == Category));
            }
            else
            {
                Tag = TagKey[0];
                // Without a category, only tags that have no parent category can match, so "#Q1"
                // will not find "Fin:Q1".
                tagRecord = AddIn.TagsDetails.FirstOrDefault(n => (n.Name == Tag && string.IsNullOrEmpty(n.ParentCategory)));
            }
            if (tagRecord != null)
                return tagRecord.Id.ToString();
            return null;
        }

        /// <summary>
        /// Trims charToTrim from both ends of each separated piece, e.g. " a , b " becomes "a,b".
        /// Null or empty input is returned unchanged.
        /// </summary>
        public static string TrimIndividualStrings(string InputString,string separator = ",",char charToTrim=' ')
        {
            if (string.IsNullOrEmpty(InputString)) return InputString;
            List<string> list = new List<string>();
            // Only the separator's first character is used for splitting, while the whole
            // separator is used when joining again, e.g. "; " splits on ';' and joins with "; ".
            foreach(string item in InputString.Split(new char[] {separator[0]}).ToList())
            {
                list.Add(item.Trim(new char[] { charToTrim }));
            }
            return String.Join(separator, list);
        }
    }
}
