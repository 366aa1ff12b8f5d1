namespace Simple.SharePoint.Properties
{
    /// <summary>
    /// The on-premises service account SimpleSharePoint signs in with (user scope, app.config).
    /// An empty UserID means the process's own Windows identity.
    /// </summary>
    public sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string UserID
        {
            get { return (string)this["UserID"]; }
            set { this["UserID"] = value; }
        }

        /// <summary>Encrypted by SecureIt; a value under 20 characters is taken as plain text.</summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }
    }
}
