using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Net;

namespace JalleDex.Windows
{
    public partial class SsoBrowserWindow : Window
    {
        private const int InternetCookieHttponly = 0x00002000;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, Int32 dwFlags, IntPtr lpReserved);

        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

        /// <summary>
        /// Callers read these after the window closes. ssoLoginSuccessful is only ever set to true,
        /// just before Close.
        /// </summary>
        public string apid = null;
        public string usid = null;
        public string domain = null;
        public bool ssoLoginSuccessful = false;

        public SsoBrowserWindow(string ssoUrl)
        {
            try
            {
                InitializeComponent();

                ssoBrowser.Navigate(ssoUrl);
                ssoBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(this.WbSample_LoadCompleted);
                ssoBrowser.Navigated += new System.Windows.Navigation.NavigatedEventHandler(WbSample_Navigated);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void WbSample_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // This runs on every navigation, so each newly loaded page is also silenced.
            HideScriptErrors(sender as WebBrowser, true);
        }
        public void HideScriptErrors(System.Windows.Controls.WebBrowser wb, bool Hide)
        {
            try
            {
                // Reaches the private ActiveX browser through reflection. If the field or object
                // is missing, script errors stay visible and nothing is thrown.
                var fld = typeof(System.Windows.Controls.WebBrowser).GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (fld == null)
                    return;
                var obj = fld.GetValue(wb);
                if (obj == null)
                    return;
                obj.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { Hide });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

        }

        private void WbSample_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

            try
            {
                // Cleared on every load so cookies read for an earlier page never count toward
                // success on this one.
                apid = null;
                usid = null;

                Uri uri = e.Uri;
                CookieContainer cookie_container = GetUriCookieContainer(uri);
                CookieCollection cookies = cookie_container.GetCookies(uri);
                foreach (Cookie cookie in cookies)
                {
                    if (cookie.Name == "apid")
                        apid = cookie.Value;
                    if (cookie.Name == "usid")
                        usid = cookie.Value;

                }
                // Both identifiers must be present and longer than 5 characters; anything shorter
                // keeps the window open for the next load.
                if (apid != null && usid != null && apid.Length > 5 && usid.Length > 5)
                {
                    domain = e.Uri.ToString();
                    string fdomain = domain;
                    try
                    {
                        if (!domain.ToLower().Contains("user"))
                        {
                            domain = domain.Replace("https://", "https://user-");
                        }
                    }
                    catch { 
                        domain = fdomain; 
                    }
                    ssoLoginSuccessful = true;
                    // Ends the WinINet session so its session cookies are discarded and the next
                    // sign-on starts fresh. The return value is not checked.
                    bool ret = InternetSetOption(IntPtr.Zero, SsoBrowserWindow.INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
                    Close();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        public static System.Net.CookieContainer GetUriCookieContainer(Uri uri)
        {
            System.Net.CookieContainer cookies = null;
            try
            {
                int datasize = 131072;
                StringBuilder cookieData = new StringBuilder(datasize);
                // The HttpOnly flag is needed because the session cookies are normally HttpOnly
                // and would otherwise be left out. datasize is in/out: on failure it holds the
                // buffer size WinINet needs, which the second call then uses.
                if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
                {
                    if (datasize < 0)
                        return null;
                    cookieData = new StringBuilder(datasize);
                    if (!InternetGetCookieEx(
                        uri.ToString(),
                        null, cookieData,
                        ref datasize,
                        InternetCookieHttponly,
                        IntPtr.Zero))
                        return null;
                }
                if (cookieData.Length > 0)
                {
                    cookies = new System.Net.CookieContainer();
                    // WinINet returns pairs as "a=1; b=2", but SetCookies expects a
                    // comma-separated list, so each ';' becomes ','.
                    cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }

            return cookies;
        }

    }
}
