namespace GalmeLix.Properties
{
    /// <summary>
    /// The add-in's user settings: the keys the code reads and writes, saved per user.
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
        public string user_domain
        {
            get { return (string)this["user_domain"]; }
            set { this["user_domain"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool login_status
        {
            get { return (bool)this["login_status"]; }
            set { this["login_status"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string username
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string usid
        {
            get { return (string)this["usid"]; }
            set { this["usid"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string apid
        {
            get { return (string)this["apid"]; }
            set { this["apid"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string thesisEnable
        {
            get { return (string)this["thesisEnable"]; }
            set { this["thesisEnable"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string thesisGroup
        {
            get { return (string)this["thesisGroup"]; }
            set { this["thesisGroup"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool isAutoSendOn
        {
            get { return (bool)this["isAutoSendOn"]; }
            set { this["isAutoSendOn"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool isNewVersionAvailable
        {
            get { return (bool)this["isNewVersionAvailable"]; }
            set { this["isNewVersionAvailable"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool errorInUpload
        {
            get { return (bool)this["errorInUpload"]; }
            set { this["errorInUpload"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool hideMailStatusWindow
        {
            get { return (bool)this["hideMailStatusWindow"]; }
            set { this["hideMailStatusWindow"] = value; }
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
        public string userAutoTickers
        {
            get { return (string)this["userAutoTickers"]; }
            set { this["userAutoTickers"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualTickers
        {
            get { return (string)this["userManualTickers"]; }
            set { this["userManualTickers"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userAutoTags
        {
            get { return (string)this["userAutoTags"]; }
            set { this["userAutoTags"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualTags
        {
            get { return (string)this["userManualTags"]; }
            set { this["userManualTags"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userAutoShares
        {
            get { return (string)this["userAutoShares"]; }
            set { this["userAutoShares"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualShares
        {
            get { return (string)this["userManualShares"]; }
            set { this["userManualShares"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userAutoNoteTitle
        {
            get { return (string)this["userAutoNoteTitle"]; }
            set { this["userAutoNoteTitle"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualNoteTitle
        {
            get { return (string)this["userManualNoteTitle"]; }
            set { this["userManualNoteTitle"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userAutoNoteComment
        {
            get { return (string)this["userAutoNoteComment"]; }
            set { this["userAutoNoteComment"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualNoteComment
        {
            get { return (string)this["userManualNoteComment"]; }
            set { this["userManualNoteComment"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userAutoNoteCategory
        {
            get { return (string)this["userAutoNoteCategory"]; }
            set { this["userAutoNoteCategory"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string userManualNoteCategory
        {
            get { return (string)this["userManualNoteCategory"]; }
            set { this["userManualNoteCategory"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool keepAutoAttachments
        {
            get { return (bool)this["keepAutoAttachments"]; }
            set { this["keepAutoAttachments"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool keepManualAttachments
        {
            get { return (bool)this["keepManualAttachments"]; }
            set { this["keepManualAttachments"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool manualUseEmailDate
        {
            get { return (bool)this["manualUseEmailDate"]; }
            set { this["manualUseEmailDate"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool isManualSameAsAuto
        {
            get { return (bool)this["isManualSameAsAuto"]; }
            set { this["isManualSameAsAuto"] = value; }
        }
    }
}
