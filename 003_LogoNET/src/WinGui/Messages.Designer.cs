namespace WinLogoGui {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直してください。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Messages {
        #region フィールド
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        #endregion
        
        #region コンストラクタ
        internal Messages() {
        }
        #endregion
        
        #region プロパティ
        /// <summary>
        ///   このクラスによって使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WinLogoGui.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用するすべての検索について、
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        #endregion
        
        #region リソースの文字列を返すプロパティ
        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string CannotPasteFromClipboard {
            get {
                return ResourceManager.GetString("CannotPasteFromClipboard", resourceCulture);
            }
        }

        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string ClipboardContentNotText {
            get {
                return ResourceManager.GetString("ClipboardContentNotText", resourceCulture);
            }
        }

        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string ClipboardException {
            get {
                return ResourceManager.GetString("ClipboardException", resourceCulture);
            }
        }

        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string ClipboardMessageCaption {
            get {
                return ResourceManager.GetString("ClipboardMessageCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string FileOpenErr {
            get {
                return ResourceManager.GetString("FileOpenErr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   指定された名前のリソースをローカライズした文字列を検索します。
        /// </summary>
        public static string TurtleCodeInputDefToolTip {
            get {
                return ResourceManager.GetString("TurtleCodeInputDefToolTip", resourceCulture);
            }
        }
        #endregion
    }
}
