namespace XL5Dash.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ReminderMeLater {
            get {
                return ((bool)(this["ReminderMeLater"]));
            }
            set {
                this["ReminderMeLater"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float RemindMeVersion {
            get {
                return ((float)(this["RemindMeVersion"]));
            }
            set {
                this["RemindMeVersion"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("192.168.0.2")]
        public string DirectConnectAddress {
            get {
                return ((string)(this["DirectConnectAddress"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://esbq.activation-service.example/ts.esb.pai.media.activation_Proxy/ts_esb_pai_m" +
            "edia_activation_MainProcess_Port_ReceivePostData.asmx")]
        public string SyteRel_com_ahurascientific_esbq_ts_esb_pai_media_activation_MainProcess_Port_ReceivePostData {
            get {
                return ((string)(this["SyteRel_com_ahurascientific_esbq_ts_esb_pai_media_activation_Ma" +
                        "inProcess_Port_ReceivePostData"]));
            }
        }
    }
}
