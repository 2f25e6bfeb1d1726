/*
 * Wraps a WinForms check box as a Logo UI control whose value is its checked state. Text and state
 * are written through Invoke on the control's thread, and SetValue also accepts a boolean word.
 * Every change of Checked, from the user or from SetState, runs the change handler with sender,
 * new and old state. A click runs the click handler. For both events a list handler takes priority
 * over a procedure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinLogoGui
{

  public class LogoChkBox : CheckBox, Logos.ILogoUiChkBox
  {
    static string[] onClickArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER };
    static string[] onChangeArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER,
       Logos.Expressions.UiControlCmdNames.NEW,
       Logos.Expressions.UiControlCmdNames.OLD };

    Logos.TurtleControl t;
    public Logos.Workspace Parent { get; private set; }

    public LogoChkBox(Logos.Workspace w = null, string text = "button", bool state = false)
    {
      InitializeComponent();
      AutoSize = true;
      // Alpha 196 of 255 gives a partly transparent white background.
      BackColor = Color.FromArgb(196, Color.White);
      FlatStyle = FlatStyle.Flat;
      Font = new Font("Courier New", 9f);
      TextAlign = ContentAlignment.MiddleLeft;
      Padding = new Padding(2);
      // Even if this raises CheckedChanged, no change handler is registered yet, so nothing runs.
      Checked = state;
      Text = text;
      if (w != null)
      {
        Parent = w;
        t = w.Parent.Ctrl;
      }
    }

    #region Caption (get/set)
    void SetTextAction(string s) { Text = s; }

    public void SetText(string text)
    {
      this.Invoke(new Action<string>(SetTextAction), text);
    }

    public string GetText()
    {
      return Text;
    }
    #endregion

    void SetStateAction(bool b) { Checked = b; }

    public void SetState(bool state)
    {
      this.Invoke(new Action<bool>(SetStateAction), state);
    }

    public bool GetState()
    {
      return Checked;
    }

    public object GetValue()
    {
      return GetState();
    }

    public void SetValue(Object x)
    {
      // x is passed by reference, so it may be replaced before the type checks below.
      Logos.LogoExpression.ProcessPromise( ref x );
      bool b;
      if (x is bool)
      {
        b = (bool)x;
      }
      else
      {
        string s = x as string;
        if (s != null)
        {
          // Only the lowercased text is compared with Keywords.TRUE and Keywords.FALSE, so the
          // case of the input does not matter; any other string, or a value that is neither bool
          // nor string, throws ArgumentException.
          s = s.ToLower();
          if (s == Logos.Keywords.TRUE)
          {
            b = true;
          }
          else if (s == Logos.Keywords.FALSE)
          {
            b = false;
          }
          else
          {
            throw new ArgumentException(
             Logos.ParserMessages.ExpectedBoolEquivalent);
          }
        }
        else
        {
          throw new ArgumentException(
           Logos.ParserMessages.ExpectedBoolEquivalent);
        }
      }
      // SetState goes through Invoke, and the resulting change of Checked runs the change handler.
      SetState(b);
    }
    #region Set OnClick/OnChange
    public void SetOnClick(Object code)
    {
      clickList = code as Logos.LogoList;
      // clickProc is only replaced when code is not a list; an older procedure then stays, but
      // OnClick checks the list first.
      if (clickList == null)
        clickProc = code as Logos.Function;
    }
    Logos.LogoList clickList;
    Logos.Function clickProc;

    Logos.LogoList changeList;
    Logos.Function changeProc;
    #endregion

    #region button click (execute registered method)
    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);

      if (clickList != null)
      {
        t.ExecuteNoResult(
         (Logos.LogoList)clickList,
         new object[] { this }, onClickArgNames);
      }
      else if (clickProc != null)
      {
        // A procedure taking no arguments is called without the sender.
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

    #region CheckedChange-Eventhandler for OnChange
    protected override void OnCheckedChanged(EventArgs e)
    {
      base.OnCheckedChanged(e);
      if (changeList != null)
      { //!Checked = true if current state is unchecked
        // Checked already holds the new value here, so !Checked is the previous one.
        t.ExecuteNoResult(
         (Logos.LogoList)changeList,
         new object[] { this, Checked, !Checked }, onChangeArgNames);
      }
      else if(changeProc!=null)
      {
        int argc = changeProc.ArgMaxCount;
        // The procedure's argument count picks the arguments: 0 none, 1 the sender, 2 sender and
        // new state, any other count sender, new and old.
        switch (argc)
        {
          case 0:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] {});
			      return;
          case 1:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] {this});
            return;
          case 2:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] {this, Checked});
            return;
          default:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] {this, Checked, !Checked});
            break;
        }
      }
    }
    #endregion

    public void SetOnChange(Object code)
    {
      changeList = code as Logos.LogoList;
      changeProc = code as Logos.Function;
    }

    public override string ToString() { return Text; }

    private System.ComponentModel.IContainer components = null;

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
      components = new System.ComponentModel.Container();
    }
  } //class LogoChkBox
} // namespace WinLogoGui
