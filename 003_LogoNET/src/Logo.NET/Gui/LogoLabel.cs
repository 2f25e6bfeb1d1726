/*
 * Wraps a WinForms label as a Logo UI control whose value is its caption text. Writes go through
 * Invoke so they run on the control's thread. A click runs the registered list or procedure
 * through the workspace's turtle controller, with the label as sender.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinLogoGui
{

  public class LogoLabel : Label, Logos.ILogoUiLabel
  {
    static string[] onClickArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER };

    Logos.TurtleControl t;
    Logos.Workspace parent;
    public Logos.Workspace Parent { get { return parent; } }

    public LogoLabel(Logos.Workspace w = null, string text = "label")
    {
      InitializeComponent();
      AutoSize = true;
      // Alpha 196 of 255 gives a partly transparent white background.
      BackColor = Color.FromArgb(196, Color.White);
      Font = new Font("Courier New", 9f);
      TextAlign = ContentAlignment.MiddleCenter;
      Padding = new Padding(2);
      Text = text;
      SetTextAction = SetTextActionMethod;
      if (w != null)
      {
        parent = w;
        t = w.Parent.Ctrl;
      }
    }

    #region Caption (get/set)
    Action<string> SetTextAction;

    void SetTextActionMethod(string s) { Text = s; }

    public void SetText(string text)
    {
      // Invoke blocks until the label's thread has applied the text.
      this.Invoke(SetTextAction, text);
    }

    public string GetText()
    {
      return Text;
    }
    #endregion

    public object GetValue()
    {
      return GetText();
    }

    public void SetValue(Object x)
    {
      // The value is converted by Logos.StringAccess.TryToWord before being shown, and the write
      // uses SetText's Invoke.
      SetText(Logos.StringAccess.TryToWord(x));
    }

    #region button click (execute registered method)
    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);

      // A list runs with the label bound to the SENDER name; a procedure gets the label only if it
      // takes arguments.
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
      // Both fields are overwritten, so a value that is neither type clears the click handler.
      clickProc = code as Logos.Function;
    }
    Logos.LogoList clickList;
    Logos.Function clickProc;

    Logos.LogoList changeList;
    Logos.Function changeProc;

    public void SetOnChange(Object code)
    {
      changeList = code as Logos.LogoList;
      changeProc = code as Logos.Function;
    }
    #endregion

    public override string ToString()
    {
      return Text;
    }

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

  } //class LogoLabel

} // namespace WinLogoGui
