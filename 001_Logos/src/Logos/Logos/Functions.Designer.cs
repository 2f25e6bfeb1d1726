namespace Logos.Functions {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class EventHandleNames {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal EventHandleNames() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Logos.Functions.EventHandleNames", typeof(EventHandleNames).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string COLLIDE_EVENT_DREST {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_DREST", resourceCulture);
            }
        }
        
        public static string COLLIDE_EVENT_MAG {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_MAG", resourceCulture);
            }
        }
        
        public static string COLLIDE_EVENT_TDIST {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_TDIST", resourceCulture);
            }
        }
        
        public static string COLLIDE_EVENT_TURTLE {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_TURTLE", resourceCulture);
            }
        }
        
        public static string COLLIDE_EVENT_VDIR {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_VDIR", resourceCulture);
            }
        }
        
        public static string COLLIDE_EVENT_WALL {
            get {
                return ResourceManager.GetString("COLLIDE_EVENT_WALL", resourceCulture);
            }
        }
        
        public static string EVENTDISABLE {
            get {
                return ResourceManager.GetString("EVENTDISABLE", resourceCulture);
            }
        }
        
        public static string EVENTENABLE {
            get {
                return ResourceManager.GetString("EVENTENABLE", resourceCulture);
            }
        }
        
        public static string KEY_EVENT_CODE {
            get {
                return ResourceManager.GetString("KEY_EVENT_CODE", resourceCulture);
            }
        }
        
        public static string KEY_EVENT_KEY {
            get {
                return ResourceManager.GetString("KEY_EVENT_KEY", resourceCulture);
            }
        }
        
        public static string KEY_EVENT_MODIFIERS {
            get {
                return ResourceManager.GetString("KEY_EVENT_MODIFIERS", resourceCulture);
            }
        }
        
        public static string MOUSE_EVENT_BUTTON {
            get {
                return ResourceManager.GetString("MOUSE_EVENT_BUTTON", resourceCulture);
            }
        }
        
        public static string MOUSE_EVENT_BUTTONS {
            get {
                return ResourceManager.GetString("MOUSE_EVENT_BUTTONS", resourceCulture);
            }
        }
        
        public static string MOUSE_EVENT_POS {
            get {
                return ResourceManager.GetString("MOUSE_EVENT_POS", resourceCulture);
            }
        }
        
        public static string ONKEYDOWN {
            get {
                return ResourceManager.GetString("ONKEYDOWN", resourceCulture);
            }
        }
        
        public static string ONKEYUP {
            get {
                return ResourceManager.GetString("ONKEYUP", resourceCulture);
            }
        }
        
        public static string ONMOUSECLICK {
            get {
                return ResourceManager.GetString("ONMOUSECLICK", resourceCulture);
            }
        }
        
        public static string ONMOUSEDBLCLICK {
            get {
                return ResourceManager.GetString("ONMOUSEDBLCLICK", resourceCulture);
            }
        }
        
        public static string ONMOUSEDOWN {
            get {
                return ResourceManager.GetString("ONMOUSEDOWN", resourceCulture);
            }
        }
        
        public static string ONMOUSEMOVE {
            get {
                return ResourceManager.GetString("ONMOUSEMOVE", resourceCulture);
            }
        }
        
        public static string ONMOUSEUP {
            get {
                return ResourceManager.GetString("ONMOUSEUP", resourceCulture);
            }
        }
        
        public static string ONSIGNAL {
            get {
                return ResourceManager.GetString("ONSIGNAL", resourceCulture);
            }
        }
        
        public static string ONTURTLECLICKED {
            get {
                return ResourceManager.GetString("ONTURTLECLICKED", resourceCulture);
            }
        }
        
        public static string ONTURTLECOLLISION {
            get {
                return ResourceManager.GetString("ONTURTLECOLLISION", resourceCulture);
            }
        }
        
        public static string ONTURTLEINTERACTION {
            get {
                return ResourceManager.GetString("ONTURTLEINTERACTION", resourceCulture);
            }
        }
        
        public static string ONWALLCOLLIDED {
            get {
                return ResourceManager.GetString("ONWALLCOLLIDED", resourceCulture);
            }
        }
        
        public static string ONWORLDCHANGED {
            get {
                return ResourceManager.GetString("ONWORLDCHANGED", resourceCulture);
            }
        }
        
        public static string SIGNAL_EVENT_DATA {
            get {
                return ResourceManager.GetString("SIGNAL_EVENT_DATA", resourceCulture);
            }
        }
        
        public static string SIGNAL_EVENT_NAME {
            get {
                return ResourceManager.GetString("SIGNAL_EVENT_NAME", resourceCulture);
            }
        }
        
        public static string SIGNAL_EVENT_TURTLE {
            get {
                return ResourceManager.GetString("SIGNAL_EVENT_TURTLE", resourceCulture);
            }
        }
        
        public static string WORLDCHG_EVENT_WALLS {
            get {
                return ResourceManager.GetString("WORLDCHG_EVENT_WALLS", resourceCulture);
            }
        }
    }
}
