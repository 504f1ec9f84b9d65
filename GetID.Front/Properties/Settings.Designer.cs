namespace LormeDor.iiko.Front.Biometric.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.7.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool FingerMain {
            get {
                return ((bool)(this["FingerMain"]));
            }
            set {
                this["FingerMain"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TimeControl {
            get {
                return ((bool)(this["TimeControl"]));
            }
            set {
                this["TimeControl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MultiControl {
            get {
                return ((bool)(this["MultiControl"]));
            }
            set {
                this["MultiControl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FaceScannerMain {
            get {
                return ((bool)(this["FaceScannerMain"]));
            }
            set {
                this["FaceScannerMain"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FaceScannerTimeControl {
            get {
                return ((bool)(this["FaceScannerTimeControl"]));
            }
            set {
                this["FaceScannerTimeControl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("192.168.0.155")]
        public string ScannerIp {
            get {
                return ((string)(this["ScannerIp"]));
            }
            set {
                this["ScannerIp"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IfCardProblems {
            get {
                return ((bool)(this["IfCardProblems"]));
            }
            set {
                this["IfCardProblems"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int TimeOutTimeControl {
            get {
                return ((int)(this["TimeOutTimeControl"]));
            }
            set {
                this["TimeOutTimeControl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseAlternativeAuthorizationMethod {
            get {
                return ((bool)(this["UseAlternativeAuthorizationMethod"]));
            }
            set {
                this["UseAlternativeAuthorizationMethod"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4")]
        public int CountOfAuthAttempt {
            get {
                return ((int)(this["CountOfAuthAttempt"]));
            }
            set {
                this["CountOfAuthAttempt"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseWpfNotifications {
            get {
                return ((bool)(this["UseWpfNotifications"]));
            }
            set {
                this["UseWpfNotifications"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://acs.example/api/0/")]
        public string BiometricServerAddress {
            get {
                return ((string)(this["BiometricServerAddress"]));
            }
            set {
                this["BiometricServerAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("192.168.1.3")]
        public string FaceScannerListenerIp {
            get {
                return ((string)(this["FaceScannerListenerIp"]));
            }
            set {
                this["FaceScannerListenerIp"] = value;
            }
        }
    }
}
