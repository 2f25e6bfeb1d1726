namespace Logos.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0" +
        ".0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString DefOriginValue {
            get {
                return ((CfgString)(this["DefOriginValue"]));
            }
            set {
                this["DefOriginValue"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString DetectExprBreak {
            get {
                return ((CfgString)(this["DetectExprBreak"]));
            }
            set {
                this["DetectExprBreak"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString TargetFps {
            get {
                return ((CfgString)(this["TargetFps"]));
            }
            set {
                this["TargetFps"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString ExpressionHighlight {
            get {
                return ((CfgString)(this["ExpressionHighlight"]));
            }
            set {
                this["ExpressionHighlight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString InsertWelcomeCode {
            get {
                return ((CfgString)(this["InsertWelcomeCode"]));
            }
            set {
                this["InsertWelcomeCode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString PlotStyle {
            get {
                return ((CfgString)(this["PlotStyle"]));
            }
            set {
                this["PlotStyle"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString AllowInfNaN {
            get {
                return ((CfgString)(this["AllowInfNaN"]));
            }
            set {
                this["AllowInfNaN"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public CfgString CheckUpdates {
            get {
                return ((CfgString)(this["CheckUpdates"]));
            }
            set {
                this["CheckUpdates"] = value;
            }
        }
    }
}
