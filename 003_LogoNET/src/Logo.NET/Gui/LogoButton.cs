/*
 * Wraps a WinForms button as a Logo UI control that runs registered Logo code through the
 * workspace's turtle controller. Pressing and releasing the mouse flips a pressed flag, and each
 * flip runs the change handler with sender, new and old state. A click runs the click handler. For
 * both events a list handler takes priority over a procedure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinLogoGui
{

  public class LogoButton : Button, Logos.ILogoUiButton
  {
    static string[] onClickArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER };
    static string[] onChangeArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER,
       Logos.Expressions.UiControlCmdNames.NEW,
       Logos.Expressions.UiControlCmdNames.OLD };

    Logos.TurtleControl t;
    Logos.Workspace parent;
    public Logos.Workspace Parent { get { return parent; } }

    public LogoButton(Logos.Workspace w = null, string text = "button")
    {
      InitializeComponent();
      AutoSize = true;
      FlatStyle = FlatStyle.Flat;
      UseVisualStyleBackColor = true;
      TextAlign = ContentAlignment.MiddleCenter;
      Text = text;
      SetTextAction = SetTextActionMethod;
      if (w != null)
      {
        parent = w;
        // Handlers execute through t, which is only set when a workspace is given.
        t = w.Parent.Ctrl;
      }
    }

    Action<string> SetTextAction;

    void SetTextActionMethod(string s) { Text = s; } 
    public void SetText(string text)
    {
      // Invoke runs the assignment on the thread that owns the control's handle and waits for it,
      // so scripts on another thread can rename the button.
      this.Invoke(SetTextAction, text);
    }

    public string GetText()
    {
      return Text;
    }

    /// <summary>
    /// Tracks the physical press, not a toggle: it is true only between mouse down and mouse up.
    /// </summary>
    bool state = false; //false = unpressed

    public object GetValue()
    {
      return state;
    }

    /// <summary>
    /// The pressed state comes only from the mouse, so values written from Logo are ignored.
    /// </summary>
    public void SetValue(Object x)
    {
      // do nothing!
    }

    #region mouse eventhandlers for press/release state
    protected override void OnMouseDown(MouseEventArgs mevent)
    {
      base.OnMouseDown(mevent);
      if (!state)
      {
        state = true;
        StateChanged();
      }
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
      base.OnMouseUp(mevent);
      if (state)
      {
        state = false;
        StateChanged();
      }
    }
    #endregion

    #region button click (execute registered method)
    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);

      // A list runs with the button bound to the SENDER name; a procedure gets the button only if
      // it accepts an argument.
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
      // Both fields are overwritten on each call, so a value that is neither type clears the click
      // handler.
      clickList = code as Logos.LogoList;
      clickProc = code as Logos.Function;
    }
    Logos.LogoList clickList;
    Logos.Function clickProc;

    Logos.LogoList changeList;
    Logos.Function changeProc;
    void StateChanged()
    {
      if (changeList != null)
      {
        t.ExecuteNoResult(
         (Logos.LogoList)changeList,
         new object[] { this, state, !state }, onChangeArgNames);
      }
      else if (changeProc != null)
      {
        int argc = changeProc.ArgMaxCount;
        // The argument count decides what the procedure receives: 0 nothing, 1 the sender, 2
        // sender and new state, any other count all three.
        switch (argc)
        {
          case 0:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] { });
            return;
          case 1:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this });
            return;
          case 2:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, state, });
            return;
          default:
            t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, state, !state });
            return;
        }
      }
    }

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

  } //class LogoButton

} // namespace WinLogoGui
