/*
 * Serves as an interactive Logo console: each Enter greys out and protects the newly typed text,
 * adds the completed lines to codeBuffer and, once a turtle is set, runs ParseCodeLines.
 * ParseCodeLines scans, filters and compiles the pending lines, counts TO/END nesting so a
 * procedure definition that spans several Enters is kept until it closes, and on success makes the
 * box read-only and executes the code. Errors from scanning, filtering, compiling or running are
 * underlined and coloured at their character range and kept in errList, which supplies hover
 * tooltips. Turtle switches and finished runs arrive through TurtleChanged and ExecutionDone,
 * which share one lock and Invoke onto the UI thread to mark errors and reopen input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using Ti = Logos.TurtleControl;

namespace WinLogoGui
{
    /// <summary>
    /// タートルコードを,記憶する項目を表す型です。
    /// </summary>
    public class TurtleCodeInput : RichTextBox
    {
        #region フィールド（構文エラー表示関連）

        /// <summary>
        /// Holds an absolute character range within Text, plus the message shown as a tooltip while
        /// the mouse is over that range.
        /// </summary>
        private struct ErrToken
        {
            private int startIdx;
            private int length;
            private string message;
            public ErrToken(int start, int len, string msg)
            {
                startIdx = start;
                length = len;
                message = msg;
            }
            public int Start { get { return startIdx; } }
            public int Length { get { return length; } }
            public string Message { get { return message; } }
        }

        /// <summary>
        /// Set by the static constructor on Unix platforms; OnKeyDown then also suppresses editing
        /// keys above the line where the pending code starts.
        /// </summary>
        private static readonly bool moreProtection;
        /// <summary>
        /// Holds completed lines that ParseCodeLines has not yet accepted; a procedure definition
        /// left open across several Enters builds up here.
        /// </summary>
        private List<string> codeBuffer = new List<string>();
        private Font errFont;
        /// <summary>
        /// lastProtectedIdx is the character index where unprotected input begins; nowAddLine
        /// counts the box lines already copied into codeBuffer.
        /// </summary>
        private int lastProtectedIdx = 0, nowAddLine = 0;
        /// <summary>
        /// currentCodeStartLine is the box line where the pending code begins; it is passed to the
        /// scanner so token line numbers match box lines.
        /// </summary>
        private int currentCodeStartLine = 0, currentCodeStartIdx = 0;
        /// <summary>
        /// Holds the last character index seen under the mouse; it starts at -1 so the first mouse
        /// move always searches errList.
        /// </summary>
        private int mouseOnErrIdx = -1;
        private List<ErrToken> errList = new List<ErrToken>();
        private ToolTip messageToolTip;
        /// <summary>
        /// procDefLevel is the depth of open TO blocks; procDefTokenIdx is the number of filtered
        /// tokens already checked for TO/END, so tokens counted on an earlier Enter are not counted
        /// again.
        /// </summary>
        private int procDefLevel = 0, procDefTokenIdx = 0;

        #endregion

        #region フィールド（コード解析）

        private Logos.Scanner codeScanner = new Logos.Scanner();
        private Logos.Filter codeFilter = new Logos.Filter();
        /// <summary>
        /// Compiles and executes the code; until SetTurtle is called, Enter only protects and
        /// buffers lines.
        /// </summary>
        private Ti tCtrl;

        // 記録したコードを字句解析→意味解析→実行
        // 宣言は手続き単位で解析開始
        // 解析成功したらコードバッファクリア
        #endregion

        #region メソッド（コンストラクタとオーバライド）

        /// <summary>
        /// タートルコードの入力に対応したテキストボックスです。
        /// </summary>
        public TurtleCodeInput()
        {
            this.InitializeComponent();

            this.DetectUrls = false;
            this.WordWrap = false;
            this.Font = new Font("Courier New", 9.0f);
            // This underlined variant of the console font is used for every error highlight.
            this.errFont = new Font(this.Font, FontStyle.Underline);

            // For a failed run, colours the failing token range Crimson and records it; when
            // FirstToken is null, FindError returns length -1 and a message box is shown instead.
            this.MarkErrors = (e) =>
            {
                if (!e.Successful)
                {
                    var err = this.FindError(e.Exception.FirstToken, e.Exception.LastToken,
                            Logos.ParserMessages.RuntimeError + Environment.NewLine + e.Exception.FullMessage);
                    if (err.Length > 0)
                    {
                        this.SetTokenColor(err, Color.Crimson);
                        errList.Add(err);
                    }
                    else
                    {
                        MessageBox.Show(e.Exception.FullMessage, Logos.ParserMessages.RuntimeError, MessageBoxButtons.OK);
                    }
                }
            };
            // Marks errors first; input is unlocked, with the caret at the end, only when the run
            // was launched from this box.
            this.EnableInput = (e) =>
            {
                this.MarkErrors(e);
                if (Object.ReferenceEquals(this, e.LaunchedFrom))
                {
                    this.Select(this.Text.Length, 0);
                    this.SelectionProtected = false;
                    this.ReadOnly = false;
                }
            };

            Logos.Configuration.SetValue(this, "DetectExprBreak", true);
            // TurtleChanged is a static event, so every instance hears each switch of the active
            // turtle.
            Ti.TurtleChanged += TurtleChanged;
        }

        static TurtleCodeInput()
        {
            // gui_ver joins the file version's major and minor parts by dividing minor by 10 until
            // it is at most 1 and rounding to that many digits; for example, major 1 and minor 23
            // go 23 → 2.3 → 0.23, so 2 digits give 1.23, and minor 5 gives 1.5.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            double major = fvi.FileMajorPart;
            double minor = fvi.FileMinorPart;
            int digit = 0;
            while (minor > 1) { minor *= 0.1; digit++; }
            double v = Math.Round(major + minor, digit);

            // Writes the GUI name, the version and the primary screen size, as doubles, into the
            // sys_inf system variable.
            dynamic sv = Logos.Workspace.GetSystemVarValue("sys_inf");
            sv.InternalSet("gui_name", "winforms");
            sv.InternalSet("gui_ver", v);
            sv.InternalSet("screen_width", (double)Screen.PrimaryScreen.Bounds.Width);
            sv.InternalSet("screen_height", (double)Screen.PrimaryScreen.Bounds.Height);

            if (Environment.OSVersion.Platform == PlatformID.Unix)
                moreProtection = true;
        }
        /// <summary>
        /// キー動作に関する設定を行います。
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    // Moving the caret to the end before the base class handles Enter means a new
                    // line is always appended and never splits earlier text.
                    if (this.SelectionStart != this.Text.Length)
					{
                        this.Select(this.Text.Length, 0);
                    }
                    break;
                case Keys.V:
                    // WinForms の控えめな仕様により、例外的に整形式でないテキストが転送されることがある。
                    // それに対する Clipboardオブジェクトを使ったクリップボード保存による回避策。
                    // (not on Mono: there re-putting the text empties the paste that follows)
                    if (e.Modifiers == Keys.Control && Environment.OSVersion.Platform != PlatformID.Unix && Clipboard.ContainsText())
                    {
                        try
                        {
                            Clipboard.SetText(Clipboard.GetText(TextDataFormat.Text));
                        }
                        catch (System.Runtime.InteropServices.ExternalException)
                        {
                            // Each clipboard failure kind gets its own message box; the key is
                            // still passed on to the base class afterwards.
                            MessageBox.Show(Messages.CannotPasteFromClipboard, Messages.ClipboardMessageCaption);
                        }
                        catch (InvalidEnumArgumentException)
                        {
                            MessageBox.Show(Messages.ClipboardContentNotText, Messages.ClipboardMessageCaption);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(Messages.ClipboardException, Messages.ClipboardMessageCaption);
                        }
                    }
                    break;
            }
            if (moreProtection)
            {
                // With the caret above the pending code's start line, only Ctrl combinations,
                // arrows, Page Up/Down and Escape get through; any other key press is suppressed.
                if (this.GetLineFromCharIndex(this.SelectionStart) < currentCodeStartLine)
                {
                    bool alt = true;
                    if (e.Modifiers == Keys.Control || e.KeyCode == Keys.Down ||
                            e.KeyCode == Keys.Up || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right
                            || e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Escape) { alt = false; }
                    if (alt) { e.SuppressKeyPress = true; }
                }
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// コード入力後、コード保護を行います。
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Greys and protects everything from lastProtectedIdx to the end, which is the
                // lines just entered plus the new empty line, then restores the caret, the colour
                // and the saved selection back colour.
                Color bc = this.SelectionBackColor;
                this.SelectionBackColor = this.BackColor;
                this.Select(this.lastProtectedIdx, this.Text.Length - this.lastProtectedIdx);
                this.SelectionColor = Color.DimGray;
                this.SelectionProtected = true;
                this.Select(this.Text.Length, 0);
                this.SelectionColor = this.ForeColor;
                this.SelectionBackColor = bc;

                while (this.nowAddLine < this.Lines.Length - 1)
                {
                    this.codeBuffer.Add(this.Lines[this.nowAddLine]);
                    this.nowAddLine++;
                }
                // The buffer is cleared only when ParseCodeLines reports its contents consumed; an
                // open procedure definition keeps them for the next Enter.
                if (this.tCtrl != null)
                    if (this.ParseCodeLines())
                        this.codeBuffer.Clear();

                // The next Enter protects text starting from here.
                this.lastProtectedIdx = this.Text.Length;
            }
            base.OnKeyUp(e);
        }

        public void SetMsgToolTip(ToolTip ttip)
        {
            this.messageToolTip = ttip;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int idx = this.GetCharIndexFromPosition(e.Location);
            // The errList lookup runs only when the index under the mouse changes; the first range
            // holding the index in [Start, Start+Length) supplies the message.
            if (idx != this.mouseOnErrIdx)
            {
                this.mouseOnErrIdx = idx;
                if (this.messageToolTip != null)
                {
                    string msg = string.Empty;
                    foreach (ErrToken t in this.errList)
                    {
                        if (idx >= t.Start && idx < (t.Start + t.Length)) { msg = t.Message; break; }
                    }
                    if (msg != string.Empty)
                        this.messageToolTip.Show(msg, this);
                    else
                        this.messageToolTip.SetToolTip(this, Messages.TurtleCodeInputDefToolTip);
                }
            }
        }
        #endregion

        #region メソッド（字句解析と構文解析の表示）

        private void SetTokenColor(Logos.Token token, Color color)
        {
            Color bc = this.SelectionBackColor;
            this.SelectionBackColor = this.BackColor;
            // Finds the first character on token.Line, which is that line's start index, and
            // offsets it by Col; for a line starting at 30 and Col 4, the selection starts at 34
            // and spans the token's code length.
            for (int i = 0; i < this.Text.Length; i++)
            {
                if (this.GetLineFromCharIndex(i) == token.Line)
                {
                    this.Select(i + token.Col, token.Code.Length);
                    // Protection is lifted so the formatting can change, then restored.
                    this.SelectionProtected = false;
                    this.SelectionFont = this.errFont;
                    this.SelectionColor = color;
                    this.SelectionProtected = true;
                    break;
                }
            }
            // Returns the caret to the end with normal colours so further typing is not drawn in
            // error style.
            this.Select(this.Text.Length, 0);
            this.SelectionColor = this.ForeColor;
            this.SelectionBackColor = bc;
        }

        private void SetTokenColor(ErrToken token, Color color)
        {
            Color bc = this.SelectionBackColor;
            this.SelectionBackColor = this.BackColor;
            // An ErrToken already holds absolute positions, so no line search is needed.
            this.Select(token.Start, token.Length);
            this.SelectionProtected = false;
            this.SelectionFont = this.errFont;
            this.SelectionColor = color;
            this.SelectionProtected = true;
            this.Select(this.Text.Length, 0);
            this.SelectionColor = this.ForeColor;
            this.SelectionBackColor = bc;
        }

        private ErrToken FindError(Logos.Token token)
        {
            int start = 0;
            int len = token.Length;
            int l = token.Line;
            for (int i = 0; i < this.Text.Length; i++)
            {
                if (this.GetLineFromCharIndex(i) == l)
                {
                    start = i + token.Col;
                    // For an Error-class token, an underscore is inserted at its start as a
                    // visible marker, the text except its last character is protected again, and
                    // the range shrinks to that one character.
                    if (token.Class == Logos.Token.TClass.Error)
                    {
                        this.Select(start, token.Length);
                        this.SelectionProtected = false;
                        this.Select(start, 0);
                        this.SelectedText = "_";
                        this.Select(0, this.Text.Length - 1);
                        this.SelectionProtected = true;
                        this.Select(this.Text.Length, 0);
                        len = 1;
                    }
                    break;
                }
            }
            return new ErrToken(start, len, token.Error);
        }

        private ErrToken FindError(Logos.Token firstT, Logos.Token lastT, string message)
        {
            // Without a first token the range is -1/-1, which MarkErrors treats as nothing to
            // highlight.
            if (firstT == null)
            {
                return new ErrToken(-1, -1, string.Empty);
            }
            int start = 0; // 開始文字列インデックス
            int len = 0; // 文字列の長さ
            int line = firstT.Line;
            int i;
            for (i = 0; i < this.Text.Length; i++)
            {
                if (this.GetLineFromCharIndex(i) == line)
                {
                    start = i + firstT.Col;
                    break;
                }
            }
            if (lastT != null)
            {
                line = lastT.Line;
                for (i = 0; i < this.Text.Length; i++)
                {
                    if (this.GetLineFromCharIndex(i) == line)
                    {
                        // The length runs from start to the end of the last token; if both tokens
                        // lie on a line starting at 10, with the first at Col 2 and the last at
                        // Col 8 with length 3, start is 12 and len is 10+8+3-12 = 9.
                        len = i + lastT.Col + lastT.Length - start;
                        break;
                    }
                }
            }
            else
            {
                len = firstT.Length;
            }
            return new ErrToken(start, len, message);
        }

        private ErrToken FindError(Logos.LogoExpression le)
        {
            // Recurses into the first incorrect subexpression, so the innermost failing expression
            // is highlighted rather than the whole statement.
            foreach (Logos.LogoExpression subexpr in le.Subexpr)
            {
                if (!subexpr.IsCorrect)
                    return this.FindError(subexpr);
            }

            int start = 0; // 開始文字列インデックス
            int len = 0; // 文字列の長さ
            int line = le.FirstToken.Line;
            int i;
            for (i = 0; i < this.Text.Length; i++)
            {
                if (this.GetLineFromCharIndex(i) == line)
                {
                    start = i + le.FirstToken.Col;
                    // Inserts the same underscore marker as FindError(Token), but the length is
                    // still taken from the first and last tokens.
                    if (le.FirstToken.Class == Logos.Token.TClass.Error)
                    {
                        this.Select(start, le.FirstToken.Length);
                        this.SelectionProtected = false;
                        this.Select(start, 0);
                        this.SelectedText = "_";
                        this.Select(0, this.Text.Length - 1);
                        this.SelectionProtected = true;
                        this.Select(this.Text.Length, 0);
                    }
                    break;
                }
            }
            if (le.LastToken != null)
            {
                line = le.LastToken.Line;
                for (i = 0; i < this.Text.Length; i++)
                {
                    if (this.GetLineFromCharIndex(i) == line)
                    {
                        len = i + le.LastToken.Col + le.LastToken.Length - start;
                        break;
                    }
                }
            }
            else
            {
                len = le.FirstToken.Length;
            }
            return new ErrToken(start, len, Logos.ParserMessages.CompileError + Environment.NewLine + le.Error);
        }

        /// <summary>
        /// 記憶していたタートルコードの解析と実行を行います。
        /// </summary>
        private bool ParseCodeLines()
        {
            // 変換完了していないコードは無視する
            if (this.codeBuffer.Count == 0
                || this.codeBuffer[this.codeBuffer.Count - 1].EndsWith("~"))
                return false;

            // Stays true unless a procedure definition is still open; scan and filter errors also
            // count as consumed, so the marked lines leave the buffer.
            bool buffclear = true;

            this.codeScanner.Reset(this.currentCodeStartLine, 0); // 次からのコードの最初の行からコード解析を始める
            Logos.Token t;
            int idx;
            // The whole buffer is scanned again on every Enter, with its line numbers starting at
            // currentCodeStartLine.
            if (this.codeScanner.Run(this.codeBuffer, -1, -1))
            {
                this.codeFilter.Reset();
                if (this.codeFilter.Run(this.codeScanner))
                {
                    t = null;
                    // Only tokens past procDefTokenIdx are counted; after "to sq" the level is 1,
                    // and a later "end" line brings it back to 0 without counting the TO again.
                    for (idx = this.procDefTokenIdx; idx < this.codeFilter.Count; idx++)
                    {
                        t = this.codeFilter.ElementAt(idx);
                        if (t.Class == Logos.Token.TClass.Identifier)
                        {
                            if (t.CodeLower == Logos.Keywords.TO)
                            {
                                this.procDefLevel++;
                            }
                            else if (t.CodeLower == Logos.Keywords.END)
                            {
                                this.procDefLevel--;
                                if (this.procDefLevel < 0) this.procDefLevel = 0;
                            }
                        }
                    }
                    this.procDefTokenIdx = this.codeFilter.Count;

                    // 宣言中でない内容を実行する
                    if (this.procDefLevel == 0)
                    {
                        // On success the box is locked and the code runs; input reopens when
                        // ExecutionDone calls EnableInput.
                        if (this.tCtrl.Compile(this.codeFilter, default(CancellationToken)))
                        {
                            this.ReadOnly = true;
                            this.SelectionProtected = true;
                            // Passing this box as the launch source is what lets ExecutionDone and
                            // EnableInput recognise runs started here.
                            this.tCtrl.Execute(this);
                        }
                        else
                        {
                            // Every top-level expression that failed to compile is highlighted in
                            // red.
                            var list = this.tCtrl.Subexpr;
                            foreach (Logos.LogoExpression le in list)
                            {
                                if (!le.IsCorrect)
                                {
                                    ErrToken err = FindError(le);
                                    SetTokenColor(err, Color.Red);
                                    this.errList.Add(err);
                                }
                            }
                        }
                        // The nesting state is reset after each compile attempt, whether or not it
                        // succeeded.
                        this.procDefTokenIdx = 0;
                        this.procDefLevel = 0;
                    }
                    else
                    {
                        // A definition is still open, so the buffer is kept and nothing runs yet.
                        buffclear = false;
                    }
                }
                else
                {
                    // Filter errors are marked Maroon, token by token.
                    foreach (Logos.Token tok in this.codeFilter)
                    {
                        if (!tok.IsCorrect)
                        {
                            ErrToken tErr = FindError(tok);
                            SetTokenColor(tErr, Color.Maroon);
                            this.errList.Add(tErr);
                        }
                    }
                }
            }
            else
            {
                // Scanner errors are marked the same way.
                foreach (Logos.Token tok in this.codeScanner)
                {
                    if (!tok.IsCorrect)
                    {
                        ErrToken tErr = FindError(tok);
                        SetTokenColor(tErr, Color.Maroon);
                        this.errList.Add(tErr);
                    }
                }
            }

            if (buffclear)
            {
                this.procDefTokenIdx = 0;
                this.procDefLevel = 0;
                // New code starts at the last line, the empty one that Enter has just created.
                this.currentCodeStartLine = this.Lines.Length - 1;
                this.currentCodeStartIdx = this.Text.Length;
            }
            return buffclear;
        }
        #endregion

        #region メソッド（タートルの移譲に関する処理）
        /// <summary>
        /// コードの実行主体になるタートルを設定します。
        /// </summary>
        /// <param name="t">主体となるタートルです。</param>
        public void SetTurtle(Ti t)
        {
            // A null or unchanged turtle is ignored; the old turtle's handler is removed only if
            // that turtle is not CLOSED.
            if (t != null && !Object.ReferenceEquals(t, this.tCtrl))
            {
                if (this.tCtrl != null && this.tCtrl.State != Ti.TState.CLOSED)
                {
                    this.tCtrl.ExecutionDone -= ExecutionDone;
                }
                this.tCtrl = t;
                this.tCtrl.ExecutionDone += ExecutionDone;
            }
        }

        // コード入力用テキストボックス のコンストラクタで設定される
        private System.Action<Logos.ExecutionDoneEventArgs> MarkErrors;
        private System.Action<Logos.ExecutionDoneEventArgs> EnableInput;

        /// <summary>
        /// TurtleChanged and ExecutionDone lock this object, so a turtle switch and a run's
        /// completion are never handled at the same time.
        /// </summary>
        private object tChange = new object();

        private void TurtleChanged(Ti sender, Logos.TurtleChangedEventArgs e)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.tChange, ref lockTaken);
                this.SetTurtle(sender);
                // Runs EnableInput on the UI thread with this box as LaunchedFrom, so input is
                // unlocked for the new turtle.
                this.Invoke(this.EnableInput, new Logos.ExecutionDoneEventArgs(null, this));
            }
            finally
            {
                if (lockTaken) Monitor.Exit(tChange);
            }
        }

        private void ExecutionDone(Ti sender, Logos.ExecutionDoneEventArgs e)
        {
            // Nothing is done once disposal of all turtles has been requested.
            if (Ti.DisposeAllRequested) return;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.tChange, ref lockTaken);
                // For the current turtle, input is reopened only if the run had a launch source; a
                // turtle that was switched away from is detached here, and any failure it reports
                // is still marked.
                if (sender == this.tCtrl)
                {
                    if (e.LaunchedFrom != null)
                        this.Invoke(this.EnableInput, e);
                }
                else
                {
                    sender.ExecutionDone -= ExecutionDone;
                    if (!e.Successful && e.LaunchedFrom != null)
                        this.Invoke(this.MarkErrors, e);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(tChange);
            }
        }
        #endregion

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
