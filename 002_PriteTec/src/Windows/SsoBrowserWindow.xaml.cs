using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PriteTec.Windows
{
    /// <summary>
    /// Interaction logic for SsoBrowserWindow.xaml
    /// </summary>
    public partial class SsoBrowserWindow : Window
    {
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, Int32 dwFlags, IntPtr lpReserved);

        private const int InternetCookieHttponly = 0x2000;
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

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
                // The handlers are attached after Navigate is called, so they only catch events
                // raised once it returns.
                ssoBrowser.LoadCompleted += WbSample_LoadCompleted;
                ssoBrowser.Navigated += WbSample_Navigated;
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void WbSample_Navigated(object sender, NavigationEventArgs e)
        {
            HideScriptErrors(sender as WebBrowser, true);
        }

        public void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            try
            {
                // Reaches the private ActiveX browser field by reflection; if the field is absent,
                // errors simply stay visible.
                FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fiComWebBrowser == null)
                    return;

                object objComWebBrowser = fiComWebBrowser.GetValue(wb);
                if (objComWebBrowser == null)
                    return;

                objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void WbSample_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                // Reset on every page load so values from an earlier page never combine with a
                // later one.
                apid = null;
                usid = null;

                Uri uri = e.Uri;
                CookieContainer ckContainer = GetUriCookieContainer(uri);
                if (ckContainer == null)
                    return;

                CookieCollection cookies = ckContainer.GetCookies(uri);

                foreach (Cookie item in cookies)
                {
                    if (item.Name == "apid") apid = item.Value;
                    if (item.Name == "usid") usid = item.Value;
                }

                // Both session cookies must be present and longer than five characters before the
                // login counts as complete; until then every page load just clears them and waits
                // for the next one.
                if (apid != null && usid != null && apid.Length > 5 && usid.Length > 5)
                {
                    domain = e.Uri.ToString();

                    string originalDomain = domain;
                    try
                    {

                        if (!domain.ToLower().Contains("user"))
                        {
                            domain = domain.Replace("https://", "https://user-");
                        }
                    }
                    catch
                    {
                        domain = originalDomain;
                    }

                    ssoLoginSuccessful = true;

                    // Ends the WinINet browser session, which drops session cookies held by this
                    // process, after apid and usid have already been copied out.
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);

                    Close();
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        public static CookieContainer GetUriCookieContainer(Uri uri)
        {
            // Returns null when no cookies exist, both calls fail, or an exception is logged.
            CookieContainer cookies = null;
            try
            {
                int datasize = 1024 * 128;
                StringBuilder cookieData = new StringBuilder(datasize);
                // The HTTP-only flag is what lets apid and usid be read here, since script-hidden
                // cookies are otherwise left out.
                if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
                {
                    // On failure datasize holds the length WinINet reports it needs, so the second
                    // call retries with a buffer of that size.
                    if (datasize < 0)
                        return null;

                    cookieData = new StringBuilder(datasize);
                    if (!InternetGetCookieEx(
                        uri.ToString(), 
                        null, 
                        cookieData, 
                        ref datasize, 
                        InternetCookieHttponly, 
                        IntPtr.Zero))
                        return null;
                }
                if (cookieData.Length > 0)
                {
                    cookies = new CookieContainer();
                    // WinINet returns "a=1; b=2" while SetCookies expects comma-separated cookies,
                    // hence the swap; a value that itself contains ';' or ',' would be split
                    // wrongly.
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
