/*
 * Runs Logo code through the workspace's turtle when the TextBox is clicked and when its text is
 * committed as changed, making it a UI control inside a Logo workspace. A change is committed by
 * Enter, by losing focus or by SetText, and EnterText runs the change handler only when the
 * current text differs from saveText. saveText is the baseline taken at construction, at focus
 * gain or at the last commit. A handler is either a LogoList, which gets its arguments bound by
 * name, or a Function, which gets as many positional arguments as it accepts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Ex = Logos.Expressions;

namespace WinLogoGui
{
    /// <summary>
    /// 論理GUIの要素としての,複数行テキストボックスです。
    /// </summary>
    public class LogoTextBox : TextBox, Logos.ILogoUiTxtBox, Logos.ILogoUiControl
    {
        /// <summary>論理コードを解釈実行するタートルです。</summary>
        private Logos.TurtleControl t;
        /// <summary>
        /// このテキストボックスが配置されているワークスペースです。
        /// </summary>
        public Logos.Workspace Parent { get; private set; }

        /// <summary>
        /// <b>(デリゲート)</b> テキストボックスの表示を変更します。
        /// 複数スレッドから参照されます。
        /// </summary>
        private System.Action<string> SetTextAction;

        /// <summary>
        /// 論理コントロールとしての,複数行テキストボックスを初期化します。
        /// </summary>
        /// <param name="w">配置するワークスペース。</param>
        public LogoTextBox(Logos.Workspace w = null, string text = "text")
        {
            // Creates the components container that Dispose later releases.
            this.InitializeComponent();

            this.AutoSize = true;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Font = new Font("Courier New", 9.0f);

            this.TextAlign = HorizontalAlignment.Left;
            this.Text = text;
            // The baseline starts equal to the initial text, so a commit with no edits does not
            // count as a change.
            this.saveText = text;

            // Runs on the UI thread through SetText; setting Text and then calling EnterText makes
            // a programmatic update fire the change handler just as a user commit does.
            this.SetTextAction = (s) =>
            {
                this.Text = s;
                this.EnterText();
            };

            // Without a workspace, Parent and the turtle t stay null.
            if (w != null)
            {
                Parent = w;
                // Every handler runs on the turtle of the workspace's parent.
                t = w.Parent.Ctrl;
            }
        }
        /// <summary>
        /// <b>(スレッドセーフ)</b>
        /// テキストボックスの表示を変更します。
        /// </summary>
        /// <param name="text">新たに表示する文字列。</param>
        public void SetText(string text)
        {
            // Invoke blocks the calling thread until the text is set and EnterText has returned on
            // the control's thread.
            this.Invoke(this.SetTextAction, text);
        }

        public string GetText()
        {
            return this.Text;
        }

        public object GetValue()
        {
            return this.GetText();
        }

        public void SetValue(object x)
        {
            // Any value is first turned into a word string, then shown through the
            // thread-marshalled SetText.
            this.SetText(Logos.StringAccess.TryToWord(x));
        }

        /// <summary>クリック時に実行される論理コードに渡す引数の名前です。</summary>
        private static string[] onClickArgNames = new string[]{Ex.UiControlCmdNames.SENDER};
        private Logos.LogoList clickList = null;
        private Logos.Function clickProc = null;
        /// <summary>クリックされた時に,設定された論理コードを実行します。</summary>
        /// <param name="e">マウスクリックイベント情報。</param>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // A list handler takes priority and gets the sender bound to the name in
            // onClickArgNames.
            if (this.clickList != null)
            {
                this.t.ExecuteNoResult(this.clickList, new object[] { this }, onClickArgNames);
            }
            else if (this.clickProc != null)
            {
                // A Function that accepts no arguments is called bare; any other gets only the
                // sender.
                if (this.clickProc.ArgMaxCount == 0)
                    this.t.ExecuteNoResult(this.clickProc);
                else
                    this.t.ExecuteNoResult(this.clickProc, this);
            }
        }
        /// <summary>
        /// ボタンクリックで動作する論理コードを設定します。
        /// </summary>
        public void SetOnClick(object code)
        {
            // The as casts leave at most one of the two set; null or code of any other type clears
            // both and disables the click handler.
            this.clickList = code as Logos.LogoList;
            this.clickProc = code as Logos.Function;
        }

        /* テキストが変更された時 */
        /// <summary>テキストの変更時に実行される論理コードに渡す引数の名前です。</summary>
        private static string[] onChangeArgNames = new string[] { Ex.UiControlCmdNames.SENDER,
            Ex.UiControlCmdNames.NEW, Ex.UiControlCmdNames.OLD };
        /// <summary>「変更された」時のテキストを記憶します。</summary>
        private string saveText = string.Empty;
        private Logos.LogoList changeList = null;
        private Logos.Function changeProc = null;
        private void EnterText()
        {
            // Unchanged text, for example Enter pressed twice with no edit, runs nothing.
            if (this.saveText == this.Text) return;

            if (this.changeList != null)
            {
                // A list handler gets the sender, the new text and the old text, bound to the
                // three names in onChangeArgNames.
                this.t.ExecuteNoResult(this.changeList, new object[] { this, this.Text, this.saveText }, onChangeArgNames);
            }
            else if (this.changeProc != null)
            {
                int c = this.changeProc.ArgMaxCount;
                // The arguments passed grow with ArgMaxCount: a Function accepting 2 gets the
                // sender and the new text; one accepting 3 or more also gets the old text.
                switch (c)
                {
                    case 0:
                        t.ExecuteNoResult(this.changeProc);
                        break;
                    case 1:
                        t.ExecuteNoResult(this.changeProc, this);
                        break;
                    case 2:
                        t.ExecuteNoResult(this.changeProc, this, this.Text);
                        break;
                    default:
                        t.ExecuteNoResult(this.changeProc, this, this.Text, this.saveText);
                        break;
                }
            }
            // The baseline is updated only after the handler, so the handler still sees the old
            // text and the next commit compares against this one.
            this.saveText = this.Text;
        }

        /// <summary>オブジェクトが,フォーカスを得た時に「変更前」テキストを記憶します</summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);

            // Edits made while focused are measured against the text at the moment focus was
            // gained.
            this.saveText = this.Text;
        }

        /// <summary>オブジェクトが,フォーカスを失った時に「変更」を判断し論理コードを実行します。</summary>
        protected override void OnLostFocus(EventArgs e)
        {
            // Committing before the base call runs the change handler before LostFocus subscribers
            // see the event.
            this.EnterText();
            base.OnLostFocus(e);
        }

        /// <summary>Enter キーで変更を確定し,Esc キーで変更前のテキストに戻します。</summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            switch (e.KeyCode)
            {
                case Keys.Return:
                    this.EnterText();
                    return;
                case Keys.Escape:
                    // Reverting only sets Text; because it then equals saveText, the next commit
                    // sees no change and runs nothing.
                    this.Text = this.saveText;
                    return;
            }
        }

        /// <summary>テキストが「変更された」時に動作する論理コードを設定します。</summary>
        public void SetOnChange(object code)
        {
            // Uses the same casting rule as SetOnClick: at most one handler kind is kept.
            this.changeList = code as Logos.LogoList;
            this.changeProc = code as Logos.Function;
        }

        /// <summary> このオブジェクトの表示に使用する文字列を取得します。 </summary>
        public override string ToString()
        {
            return this.Text;
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
