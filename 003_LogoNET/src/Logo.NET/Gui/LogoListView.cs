/*
 * Combines a caption label and a list box into one Logo UI control whose value is the selected
 * position, counted from Configuration.DefOriginValue instead of zero. Every read and write of the
 * child controls goes through a delegate built in the constructor and run with Invoke, so callers
 * on other threads reach the controls on their owning thread. Selection changes are converted to
 * Logo positions and compared with lastIndex. Only a real change runs the change handler with
 * sender, new and old position. Clicking the caption runs the click handler.
 */
using System;
using System.Windows.Forms;

namespace WinLogoGui
{

  public class LogoListView : UserControl, Logos.ILogoUiListView
  {
    static string[] onClickArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER };
    static string[] onChangeArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER,
       Logos.Expressions.UiControlCmdNames.NEW,
       Logos.Expressions.UiControlCmdNames.OLD };

    Logos.TurtleControl t;
    public Logos.Workspace Parent { get; private set; }

    public LogoListView(Logos.Workspace w = null, string text = "list")
    {
      InitializeComponent();
      caption.Text = text;

      // The delegates use the child controls, so they are built after InitializeComponent has
      // created them.
      GetTextFunc = delegate() { return caption.Text; };

      SetTextAction = delegate(string s) { caption.Text = s; };

      SetItemsAction =
        delegate(Logos.ILogoRCollection items)
        {
          listBox.Items.Clear();
          foreach (object item in items)
          {
            // Items are stored as their ToString text, so reading the list box gives strings, not
            // the original Logo values.
            listBox.Items.Add(item.ToString());
          }
        };

      GetValueFunc = delegate() { return listBox.SelectedIndex; };

      SetValueAction =
        delegate(int idx)
        {
          // An out-of-range index clears the selection instead of throwing.
          if (idx >= 0 && idx < listBox.Items.Count)
          {
            listBox.SelectedIndex = idx;
          }
          else
          {
            listBox.SelectedIndex = -1;
          }
        };

      if (w != null)
      {
        Parent = w;
        t = w.Parent.Ctrl;
      }
    }

    #region Items  (get/set)
    Action<Logos.ILogoRCollection> SetItemsAction;

    const double NoSelection = -1;
    /// <summary>
    /// Holds the last reported position in Logo numbering, -1 for none; starting at -1 means an
    /// initial empty selection reports no change.
    /// </summary>
    double lastIndex = -1;

    public void SetItems(Logos.ILogoRCollection items)
    {
      this.Invoke(SetItemsAction, items);
    }
    #endregion

    #region Caption (get/set) 
    Func<object> GetTextFunc;

    Action<string> SetTextAction;

    public string GetText()
    {
      return this.Invoke(GetTextFunc) as string;
    }

    public void SetText(string text)
    {
      this.Invoke(SetTextAction, text);
    }
    #endregion

    #region SelectedIndex (get/set)
    Func<object> GetValueFunc;

    Action<int> SetValueAction;

    public object GetValue()
    {
      // Invoke returns the boxed int from GetValueFunc, which is unboxed and widened to double.
      double x = (int)this.Invoke(GetValueFunc);
      if (x >= 0)
      { //in Logo the list starts at 1
        // With an origin of 1, list box index 0 is reported as 1.
        return x + Logos.Configuration.DefOriginValue;
      }
      else 
      { // -1 means: no item selected
        return NoSelection;
      }
    }

    public void SetValue(Object x)
    {
      Logos.LogoExpression.ProcessPromise( ref x );
      double dbl = NoSelection;
      if (x is double)
      {
        dbl = (double)x;
      }
      else
      {
        string s = x as string;
        if (s != null)
        {
          // Strings are parsed with Configuration.NumFormat, so the decimal separator follows that
          // format, not the current culture.
          if (!Double.TryParse( s, System.Globalization.NumberStyles.Float,
            Logos.Configuration.NumFormat, out dbl ))
          {
            throw new ArgumentException(Logos.ParserMessages.ExpectedNumEquivalent);
          }
        }
        else
        {
          throw new ArgumentException(Logos.ParserMessages.ExpectedNumEquivalent);
        }
      }
      int intIdx = (int)dbl;
      // Non-integers are rejected: 2.5 truncates to 2, leaves 0.5 and throws.
      if (dbl - intIdx != 0)
      {
        throw new ArgumentException(string.Format(
          Logos.ParserMessages.ExpectedInteger1,
          dbl.ToString(Logos.Configuration.NumFormat)));
      }
      // Converts back to zero-based: with an origin of 1, position 3 selects index 2, and position
      // 0 becomes -1 and clears the selection.
      intIdx -= Logos.Configuration.DefOriginValue;
      this.Invoke(SetValueAction, intIdx);
    }
    #endregion

    #region caption.Click-Eventhandler (execute registered method)
    private void caption_Click(object sender, EventArgs e)
    {
      if (clickList != null)
      {
        t.ExecuteNoResult(
         (Logos.LogoList)clickList,
         new object[] { this }, onClickArgNames);
      }
      else if (clickProc != null)
      {
        if (clickProc.ArgMaxCount == 0)
        {
          t.ExecuteNoResult((Logos.Function)clickProc, new object[] { });
        }
        else
        {
          t.ExecuteNoResult((Logos.Function)clickProc, new object[] { this });
        }
      }
    }
    #endregion


    #region Set OnClick/OnChange
    public void SetOnClick(Object code)
    {
      clickList = code as Logos.LogoList;
      clickProc = code as Logos.Function;
    }
    Logos.LogoList clickList;
    Logos.Function clickProc;

    Logos.LogoList changeList;
    Logos.Function changeProc;
    #endregion

    #region SelectedIndexChanged-Eventhandler for OnChange
    private void listBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      double idx = listBox.SelectedIndex;
      if (idx >= 0)
      { //in Logo the list starts at 1
        idx += Logos.Configuration.DefOriginValue;
      }
      // A repeated event for the same position is skipped, so handlers see each change once.
      if (idx != lastIndex)
      { //any relevant selection change
        if (changeList != null)
        {
          t.ExecuteNoResult(
           (Logos.LogoList)changeList, new object[] { this, idx, lastIndex },
           onChangeArgNames);
        }
        else if (changeProc != null)
        {
          int argc = changeProc.ArgMaxCount;
          switch (argc)
          {
            case 0:
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { });
              break;
            case 1:
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this });
              break;
            case 2:
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, idx });
              break;
            default:
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, idx, lastIndex });
              break;
          }
        }
        // Updated even without a handler, so the next comparison uses the current position.
        lastIndex = idx;
      }
    }

    public void SetOnChange(Object code)
    {
      changeList = code as Logos.LogoList;
      changeProc = code as Logos.Function;
    }
    #endregion

    #region Component Designer generated code
    private System.ComponentModel.IContainer components = null;
    private Label caption;
    private ListBox listBox;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.caption = new System.Windows.Forms.Label();
      this.listBox = new System.Windows.Forms.ListBox();
      this.SuspendLayout();
      // 
      // caption
      // 
      this.caption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.caption.BackColor = System.Drawing.SystemColors.MenuBar;
      this.caption.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.caption.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.caption.Location = new System.Drawing.Point(0, 0);
      this.caption.Margin = new System.Windows.Forms.Padding(0);
      this.caption.Name = "caption";
      this.caption.Size = new System.Drawing.Size(200, 21);
      this.caption.TabIndex = 0;
      this.caption.Text = "list";
      this.caption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.caption.Click += new System.EventHandler(this.caption_Click);
      // 
      // listBox
      // 
      this.listBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.listBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.listBox.FormattingEnabled = true;
      this.listBox.IntegralHeight = false;
      this.listBox.ItemHeight = 15;
      this.listBox.Location = new System.Drawing.Point(0, 20);
      this.listBox.Margin = new System.Windows.Forms.Padding(0);
      this.listBox.Name = "listBox";
      this.listBox.Size = new System.Drawing.Size(200, 122);
      this.listBox.TabIndex = 1;
      this.listBox.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);
      // 
      // LogoListView
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.listBox);
      this.Controls.Add(this.caption);
      this.Margin = new System.Windows.Forms.Padding(0);
      this.Name = "LogoListView";
      this.Size = new System.Drawing.Size(200, 142);
      this.ResumeLayout(false);
    }
    #endregion

  } //class LogoListView
} // namespace WinLogoGui
