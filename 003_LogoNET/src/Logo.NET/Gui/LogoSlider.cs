/*
 * Maps a Logo number range onto a track bar, which holds only integers, and shows a caption label
 * and a value label over it. SetRange sets the real limits dMin and dMax and an optional step.
 * With a step, values snap to it and each step gets one track position; without one, each pixel
 * gets a position. SetTickFrequency then derives Minimum, Maximum and the factor scaleToInt
 * between both scales. SetValue clamps, snaps and scales a number to a position, and the
 * ValueChanged handler converts the position back to dVal, shows it and runs the change handler
 * with sender, new and old value.
 */
using System;
using System.Windows.Forms;

namespace WinLogoGui
{

  public class LogoSlider : TrackBar, Logos.ILogoUiSlider
  {
    static string[] onChangeArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER,
       Logos.Expressions.UiControlCmdNames.NEW,
       Logos.Expressions.UiControlCmdNames.OLD };
    static string[] onClickArgNames = new string[]
     { Logos.Expressions.UiControlCmdNames.SENDER };

    private string saveText = string.Empty;

    Logos.TurtleControl t;
    Label caption;
    public Logos.Workspace Parent { get; private set; }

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

    #region Range (set)
    bool snapToTicks;
    double dMin, dMax, dVal, dStep;
    /// <summary>
    /// Track positions per real unit: position = Minimum + scaleToInt × (value - dMin).
    /// </summary>
    double scaleToInt;

    Action<double, double, double> SetRangeAction;

    /// <summary>
    /// Walks the grid dMin, dMin+dStep, … to the first point not below x, keeps it if x lies within
    /// half a step, else takes the point before. With dMin 0 and dStep 2, x 3 becomes 4 and x 2.9
    /// becomes 2; an exact half step rounds up. Values above dMax come back unchanged;
    /// SetValueAction clamps before calling.
    /// </summary>
    double Round(double x)
    {
      int idx = 0; double dbl = dMin;
      while (dbl <= dMax)
      {
        if (dbl >= x)
        {
          if (dbl - x <= dStep / 2)
          {
            x = dbl;
          }
          else
          {
            x = dMin + ((idx - 1) * dStep);
          }
          break;
        }
        dbl = dMin + (++idx * dStep);
      }
      return x;
    }

    public void SetRange(double min, double max, double step = 0.0)
    {
      this.Invoke(SetRangeAction, min, max, step);
    }
    #endregion

    #region Value (get/set)
    Label txtValue;
    Action<double> SetValueAction;

    public object GetValue()
    {
      // Returns the value derived from the track position, which in continuous mode can differ
      // slightly from the number passed to SetValue because positions are integers.
      return dVal;
    }

    public void SetValue(Object x)
    {
      Logos.LogoExpression.ProcessPromise( ref x );
      double dbl;
      if (x is double)
      {
        dbl = (double)x;
      }
      else
      {
        string s = x as string;
        if (s == null ||
          !Double.TryParse(s, System.Globalization.NumberStyles.Float,
             Logos.Configuration.NumFormat, out dbl))
        {
          throw new ArgumentException(Logos.ParserMessages.ExpectedNumEquivalent);
        }
      }
      // dVal is not set here; it changes only when the new position raises ValueChanged.
      this.Invoke(SetValueAction, dbl);
    }
    #endregion


    #region ValueChanged-Eventhandler (execute if different values)
    int lastValueI;
    double lastValueD;
    void LogoSlider_ValueChanged(object sender, EventArgs e)
    {
      // Events that do not move the position are skipped; lastValueI starts at 0, below Minimum 1,
      // so the first real position counts as a change.
      if (Value != lastValueI)
      {
        // With range 0 to 10 and step 2, scaleToInt is 0.5, so position 3 gives 0 + (3 - 1) / 0.5
        // = 4.
        dVal = dMin + ((Value - Minimum) / scaleToInt);
        txtValue.Text = dVal.ToString( Logos.Configuration.NumFormat );
        if (changeList != null)
        {
          t.ExecuteNoResult( 
            (Logos.LogoList)changeList, 
            new object[] { this, dVal,lastValueD }, onChangeArgNames);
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
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, dVal });
              break;
            default:
              t.ExecuteNoResult((Logos.Function)changeProc, new object[] { this, dVal, lastValueD });
              break;
          }
        }
        lastValueI = Value;
        lastValueD = dVal;
      }
    }
    #endregion

    #region Set OnClick/OnChange
    public void SetOnChange(Object code)
    {
      changeList = code as Logos.LogoList;
      changeProc = code as Logos.Function;
    }
    Logos.LogoList changeList;
    Logos.Function changeProc;
    #endregion

    #region Slider click (execute registered method)
    Logos.LogoList clickList;
    Logos.Function clickProc;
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

    public void SetOnClick(Object code)
    {
      clickList = code as Logos.LogoList;
      clickProc = code as Logos.Function;
    }
    #endregion

    void SetTickFrequency()
    {
      Minimum = 1;
      if (snapToTicks)
      { // best practice: TickFreq=1, 1 tick per value
        int increments =
         (int)Math.Round((dMax - dMin) / dStep);
        Maximum = Minimum + increments;
      }
      else
      { // use all possible ticks to achieve best resolution = pixel steps
        // In continuous mode the resolution follows the control width, so resizing changes Maximum
        // and scaleToInt.
        Maximum = Width; //Max: 1 tick per pixel
      }
      TickFrequency = 1; //unit step
      scaleToInt = (Maximum - Minimum) / (dMax - dMin);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      SetTickFrequency();
      // After the scale is recomputed, the position is rebuilt from dVal so the logical value
      // stays where it was.
      Value = (int)Math.Round(scaleToInt * (dVal - dMin) + Minimum);
    }

    #region hack to keep slider inside view range area on form activation
    protected override void OnCreateControl()
    {
      base.OnCreateControl();
      // Runs once the handle exists; any range set before this point is replaced by 1 to 100 with
      // no step.
      SetRange(1, 100, 0);
    }
    #endregion

    private void txtValue_Click(object sender, EventArgs e)
    {
      // Clicks on the value label are forwarded so they trigger the slider's click handler too.
      OnClick(e);
    }

    private void caption_Click(object sender, EventArgs e)
    {
      OnClick(e);
    }

    public LogoSlider(Logos.Workspace w=null, string text = "text")
    {
      InitializeComponent();

      BackColor = System.Drawing.SystemColors.MenuBar;

      caption = new Label();
      Controls.Add(caption);
      caption.AutoSize = true;
      caption.Text = text;
      caption.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
      // The caption sits at the bottom edge, and txtValue fills the width to its right minus 10
      // pixels, right-aligned.
      caption.Location = new System.Drawing.Point( 0, Height - caption.Height );
      caption.Anchor = AnchorStyles.Left;
      caption.BackColor = BackColor;
      caption.Click += new System.EventHandler(caption_Click);

      txtValue = new Label();
      Controls.Add(txtValue);
      txtValue.AutoSize = false;
      txtValue.TextAlign = System.Drawing.ContentAlignment.BottomRight;
      txtValue.Location = new System.Drawing.Point(caption.Width, caption.Location.Y);
      txtValue.Size = new System.Drawing.Size(Width-caption.Width-10, caption.Height);
      txtValue.Anchor = AnchorStyles.Left | AnchorStyles.Right;
      txtValue.BackColor = BackColor;
      txtValue.Click += new System.EventHandler(txtValue_Click);

      Minimum = 1;
      Maximum = 100;
      TickFrequency = 1;
      Value = 1;
      // Starts with the real range equal to the track range 1 to 100, scale 1 and no snapping.
      dVal = Value;
      dMin = Minimum;
      dMax = Maximum;
      scaleToInt = 1.0;
      dStep = TickFrequency;
      snapToTicks = false;
      // Subscribed only after the initial values are set, so those assignments run no handler.
      ValueChanged += LogoSlider_ValueChanged;

      GetTextFunc = delegate() { return caption.Text; };

      SetTextAction = 
       delegate(string s)
       {
         caption.Text = s; 
         // The caption auto-sizes, so the value label is resized and moved to follow its new
         // width.
         txtValue.Size = new System.Drawing.Size(Width-caption.Width-10, caption.Height);
         txtValue.Location = new System.Drawing.Point(caption.Width, caption.Location.Y);
       };

      SetValueAction =
        delegate(double x)
        {
          // Out-of-range values are clamped rather than rejected.
          if (x < dMin) x = dMin;
          else if (x > dMax) x = dMax;
          if (snapToTicks)
          {
            x = Round(x);
          }
          int ix = (int)Math.Round(scaleToInt * (x - dMin) + Minimum);
          // Assigning only on a real change avoids a redundant ValueChanged.
          if (ix != Value) Value = ix;
        };

      SetRangeAction =
        delegate(double min, double max, double step)
        {
          dMin = min;
          // Every new range resets the value to its minimum.
          dVal = min;
          //Avoid Argument-Exception when setting negative/NaN/Infinity-Intervals
          if (step <= 0.0)
          { // 0 or negative step-width: continuous interval
            // real value and tick frequency depend upon width of view range
            dMax = max;
            dStep = 0.0;
            snapToTicks = false;
          }
          else
          { // continuous iteration between interval limits, 
            // controlled by step width
            dStep = step;
            snapToTicks = true;
            int idx = 0;
            double test = min;
            while (test < max)
            { //Search first step limit not lower than max
              // Rounds the upper limit up to a whole number of steps: min 0, max 9 and step 2 give
              // dMax 10.
              test = min + (++idx * step);
            }
            dMax = test;
          }
          SetTickFrequency();
          SetValueAction(dVal);
          // The position for min is Minimum, which may equal the current Value so that no
          // ValueChanged fires; the label is therefore refreshed here directly.
          txtValue.Text = dVal.ToString(Logos.Configuration.NumFormat);
        };

      if (w != null)
      {
        Parent = w;
        t = w.Parent.Ctrl;
      }
    }

    public override string ToString()
    {
      // The track bar's own Text is not used; the caption label holds the name.
      return caption.Text;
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
  } //class LogoSlider
} // namespace WinLogoGui
