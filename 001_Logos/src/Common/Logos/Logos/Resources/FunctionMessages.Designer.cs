namespace Logos.Functions {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class FunctionMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal FunctionMessages() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Logos.Functions.FunctionMessages", typeof(FunctionMessages).Assembly);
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
        
        public static string ArgError {
            get {
                return ResourceManager.GetString("ArgError", resourceCulture);
            }
        }
        
        public static string ArgExpected {
            get {
                return ResourceManager.GetString("ArgExpected", resourceCulture);
            }
        }
        
        public static string ArgOptionalError {
            get {
                return ResourceManager.GetString("ArgOptionalError", resourceCulture);
            }
        }
        
        public static string ArgOptionalUnexpected {
            get {
                return ResourceManager.GetString("ArgOptionalUnexpected", resourceCulture);
            }
        }
        
        public static string ArgRedefinition {
            get {
                return ResourceManager.GetString("ArgRedefinition", resourceCulture);
            }
        }
        
        public static string ArgRequiredUnexpected {
            get {
                return ResourceManager.GetString("ArgRequiredUnexpected", resourceCulture);
            }
        }
        
        public static string ArgRestUnexpected {
            get {
                return ResourceManager.GetString("ArgRestUnexpected", resourceCulture);
            }
        }
        
        public static string CodeError {
            get {
                return ResourceManager.GetString("CodeError", resourceCulture);
            }
        }
        
        public static string CodeExecutionFailed {
            get {
                return ResourceManager.GetString("CodeExecutionFailed", resourceCulture);
            }
        }
        
        public static string CodeSetToNull {
            get {
                return ResourceManager.GetString("CodeSetToNull", resourceCulture);
            }
        }
        
        public static string ConstrReturnsValue {
            get {
                return ResourceManager.GetString("ConstrReturnsValue", resourceCulture);
            }
        }
        
        public static string DefaultName {
            get {
                return ResourceManager.GetString("DefaultName", resourceCulture);
            }
        }
        
        public static string DefNotClosed {
            get {
                return ResourceManager.GetString("DefNotClosed", resourceCulture);
            }
        }
        
        public static string EventArgMsg {
            get {
                return ResourceManager.GetString("EventArgMsg", resourceCulture);
            }
        }
        
        public static string EventFuncFailed {
            get {
                return ResourceManager.GetString("EventFuncFailed", resourceCulture);
            }
        }
        
        public static string EventFuncNotFound {
            get {
                return ResourceManager.GetString("EventFuncNotFound", resourceCulture);
            }
        }
        
        public static string ExpectedConstName {
            get {
                return ResourceManager.GetString("ExpectedConstName", resourceCulture);
            }
        }
        
        public static string FullHeaderIncomplete {
            get {
                return ResourceManager.GetString("FullHeaderIncomplete", resourceCulture);
            }
        }
        
        public static string FuncDocumentationHeader {
            get {
                return ResourceManager.GetString("FuncDocumentationHeader", resourceCulture);
            }
        }
        
        public static string FuncExecutionFailed {
            get {
                return ResourceManager.GetString("FuncExecutionFailed", resourceCulture);
            }
        }
        
        public static string ImageSizeZero {
            get {
                return ResourceManager.GetString("ImageSizeZero", resourceCulture);
            }
        }
        
        public static string MinHeaderIncomplete {
            get {
                return ResourceManager.GetString("MinHeaderIncomplete", resourceCulture);
            }
        }
        
        public static string NotValidEventName {
            get {
                return ResourceManager.GetString("NotValidEventName", resourceCulture);
            }
        }
        
        public static string OverrideArgsNotMatch {
            get {
                return ResourceManager.GetString("OverrideArgsNotMatch", resourceCulture);
            }
        }
        
        public static string RedefArgsNotMatch {
            get {
                return ResourceManager.GetString("RedefArgsNotMatch", resourceCulture);
            }
        }
        
        public static string Redefinition {
            get {
                return ResourceManager.GetString("Redefinition", resourceCulture);
            }
        }
        
        public static string StackOverloaded {
            get {
                return ResourceManager.GetString("StackOverloaded", resourceCulture);
            }
        }
        
        public static string TooManyArgs {
            get {
                return ResourceManager.GetString("TooManyArgs", resourceCulture);
            }
        }
        
        public static string Undefined {
            get {
                return ResourceManager.GetString("Undefined", resourceCulture);
            }
        }
        
        public static string Undefined1 {
            get {
                return ResourceManager.GetString("Undefined1", resourceCulture);
            }
        }
        
        public static string UnfinishedBody {
            get {
                return ResourceManager.GetString("UnfinishedBody", resourceCulture);
            }
        }
    }
}
