using System.Globalization;

namespace OfficeCommon.Models
{
    /// <summary>
    /// Per-session settings. InvalidSession and IsManualProxyMode default to false, and every
    /// string, including the proxy fields, defaults to null.
    /// </summary>
    public class DataUploaderSettings
    {
        /// <summary>
        /// Decrypted User Id
        /// </summary>
        public string DecryptedUsid
        {
            get;
            set;
        }

        /// <summary>
        /// Decrypted Account Id
        /// </summary>
        public string DecryptedApid
        {
            get;
            set;
        }

        /// <summary>
        /// Api Key
        /// </summary>
        public string ApiKey
        {
            get;
            set;
        }

        public string UserDomain
        {
            get;
            set;
        }

        public bool InvalidSession
        {
            get;
            set;
        }
       
        public CultureInfo CurrentCultureInfo
        { 
            get; 
            set; 
        }    
        
        /// <summary>
        /// Proxy userName
        /// </summary>
        public string ProxyUsername { get; set; }

        /// <summary>
        /// Proxy password
        /// </summary>
        public string ProxyPassword { get; set; }

        public bool IsManualProxyMode { get; set; }

        /// <summary>
        /// Proxy IP
        /// </summary>
        public string ProxyIP { get; set; }

        /// <summary>
        /// Proxy port
        /// </summary>
        public string ProxyPort { get; set; }
    }
}
