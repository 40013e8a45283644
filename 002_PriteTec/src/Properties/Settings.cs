namespace PriteTec.Properties
{
    /// <summary>
    /// The app's user settings: the keys the code reads and writes, saved per user.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string APID
        {
            get { return (string)this["APID"]; }
            set { this["APID"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string USID
        {
            get { return (string)this["USID"]; }
            set { this["USID"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string UserDomain
        {
            get { return (string)this["UserDomain"]; }
            set { this["UserDomain"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string UserName
        {
            get { return (string)this["UserName"]; }
            set { this["UserName"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool LoginStatus
        {
            get { return (bool)this["LoginStatus"]; }
            set { this["LoginStatus"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool isNewVersionAvailable
        {
            get { return (bool)this["isNewVersionAvailable"]; }
            set { this["isNewVersionAvailable"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string DefaultUploadTagIds
        {
            get { return (string)this["DefaultUploadTagIds"]; }
            set { this["DefaultUploadTagIds"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string DefaultUploadShareSetting
        {
            get { return (string)this["DefaultUploadShareSetting"]; }
            set { this["DefaultUploadShareSetting"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string DefaultUploadTicker
        {
            get { return (string)this["DefaultUploadTicker"]; }
            set { this["DefaultUploadTicker"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool IsDefaultUploadInfoSaved
        {
            get { return (bool)this["IsDefaultUploadInfoSaved"]; }
            set { this["IsDefaultUploadInfoSaved"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool IsManualProxyMode
        {
            get { return (bool)this["IsManualProxyMode"]; }
            set { this["IsManualProxyMode"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyIP
        {
            get { return (string)this["ProxyIP"]; }
            set { this["ProxyIP"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyPort
        {
            get { return (string)this["ProxyPort"]; }
            set { this["ProxyPort"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyUsername
        {
            get { return (string)this["ProxyUsername"]; }
            set { this["ProxyUsername"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyPassword
        {
            get { return (string)this["ProxyPassword"]; }
            set { this["ProxyPassword"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string uploadRevisionInterval
        {
            get { return (string)this["uploadRevisionInterval"]; }
            set { this["uploadRevisionInterval"] = value; }
        }
    }
}
