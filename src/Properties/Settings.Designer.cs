namespace Seldanix.GISquirrel.Properties {
    
    
    /// <summary>
    ///   The user-scoped settings of Settings.settings, written by hand in the form the settings
    ///   designer gives.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastUsedConnectionFile {
            get {
                return ((string)(this["LastUsedConnectionFile"]));
            }
            set {
                this["LastUsedConnectionFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastUsedDatabaseType {
            get {
                return ((string)(this["LastUsedDatabaseType"]));
            }
            set {
                this["LastUsedDatabaseType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int CommandTimeout {
            get {
                return ((int)(this["CommandTimeout"]));
            }
            set {
                this["CommandTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IdColumnNameDefaultToDb {
            get {
                return ((bool)(this["IdColumnNameDefaultToDb"]));
            }
            set {
                this["IdColumnNameDefaultToDb"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MaintainOgcMetadata {
            get {
                return ((bool)(this["MaintainOgcMetadata"]));
            }
            set {
                this["MaintainOgcMetadata"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PreserveIdentifierCase {
            get {
                return ((bool)(this["PreserveIdentifierCase"]));
            }
            set {
                this["PreserveIdentifierCase"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseInMemoryEditWorkspace {
            get {
                return ((bool)(this["UseInMemoryEditWorkspace"]));
            }
            set {
                this["UseInMemoryEditWorkspace"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseFileGDBEditWorkspace {
            get {
                return ((bool)(this["UseFileGDBEditWorkspace"]));
            }
            set {
                this["UseFileGDBEditWorkspace"] = value;
            }
        }
    }
}
