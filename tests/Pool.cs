// Test helper: runs the program's own window (TestGuiSimple.MainWnd) on a UI thread and
// types POOL code into its editor as a user does (text, then Enter), waiting for the run.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TestGuiSimple;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Pool
{
    static MainWnd wnd;
    static readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);

    public static MainWnd Window { get { Start(); return wnd; } }

    public static T Field<T>(string name)
    {
        return (T)typeof(MainWnd).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
    }

    public static WinLogoGui.TurtleCodeInput Editor { get { return Field<WinLogoGui.TurtleCodeInput>("codeInputBox"); } }
    public static WinLogoGui.TurtleGrfx2DOutForm Graphics { get { return Field<WinLogoGui.TurtleGrfx2DOutForm>("grfxOutForm"); } }

    /// <summary>The turtle the editor talks to (TurtleCodeInput.tCtrl).</summary>
    public static Logos.TurtleControl EditorTurtle
    {
        get {
            return OnUi(() => (Logos.TurtleControl)typeof(WinLogoGui.TurtleCodeInput)
                .GetField("tCtrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Editor));
        }
    }

    /// <summary>The colour the graphics pane shows at turtle coordinates (x, y).</summary>
    public static System.Drawing.Color Screen(double x, double y)
    {
        var g = Graphics;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // The lock object is fetched outside the UI call and held there while bkg is read.
        object renderLock = typeof(WinLogoGui.TurtleGrfx2DOutForm).GetField("renderLock", flags).GetValue(g);
        return OnUi(() => {
            lock (renderLock) {
                var bkg = (System.Drawing.Bitmap)typeof(WinLogoGui.TurtleGrfx2DOutForm).GetField("bkg", flags).GetValue(g);
                System.Drawing.PointF p = g.ConvertToViewCor((float)x, (float)y);
                // Rounded to the nearest pixel.
                return bkg.GetPixel((int)Math.Round(p.X), (int)Math.Round(p.Y));
            }
        });
    }

    /// <summary>The errors marked in the editor (TurtleCodeInput.errList).</summary>
    public static System.Collections.IList Marks
    {
        get {
            return (System.Collections.IList)typeof(WinLogoGui.TurtleCodeInput)
                .GetField("errList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Editor);
        }
    }

    static Exception startFailure;

    /// <summary>
    /// A failed start is remembered, so later tests fail at once instead of waiting out the timeout
    /// again.
    /// </summary>
    static void Start()
    {
        lock (ready) {
            if (startFailure != null) throw new InvalidOperationException("window did not open", startFailure);
            if (wnd != null) return;
            MainWnd shown = null;
            Exception failed = null;
            var ui = new Thread(() => {
                try {
                    var w = new MainWnd();
                    w.Shown += (s, e) => { shown = w; ready.Set(); };
                    Application.Run(w);
                }
                catch (Exception ex) { failed = ex; ready.Set(); }
            });
            // Windows Forms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive.
            ui.IsBackground = true;
            ui.Start();
            // Waits at most 120000 ms (two minutes) for the window's Shown event.
            if (!ready.Wait(120000)) failed = new TimeoutException("no Shown event");
            if (shown == null) {
                startFailure = failed;
                throw new InvalidOperationException("window did not open", failed);
            }
            wnd = shown;
        }
    }

    /// <summary>
    /// Invoke runs f on the UI thread and blocks until it returns.
    /// </summary>
    public static T OnUi<T>(Func<T> f) { return (T)Window.Invoke(f); }

    /// <summary>Types each line of code and Enter (or, asOneInput, all the lines and then one Enter,
    /// as when a loaded file is run); returns what the run wrote to Output and to Errors.</summary>
    public static string Type(string code, out string errors, bool asOneInput = false)
    {
        var txt = Field<TextBox>("txtOutForm");
        var err = Field<TextBox>("errOutForm");
        // The lengths before typing mark where the new output starts; Math.Min guards against
        // boxes that have since grown shorter.
        int t0 = OnUi(() => txt.TextLength), e0 = OnUi(() => err.TextLength), m0 = OnUi(() => Marks.Count);
        code = code.Replace("\r", "");
        foreach (string line in asOneInput ? new[] { code } : code.Split('\n')) {
            OnUi(() => {
                var ci = Editor;
                ci.Select(ci.TextLength, 0);
                ci.SelectedText = line + "\n";
                // Calls OnKeyUp with Return to start the run as a released Enter key would.
                typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(ci, new object[] { new KeyEventArgs(Keys.Return) });
                return 0;
            });
            var until = DateTime.Now.AddSeconds(20);
            // The editor is read-only while code runs; each line is polled every 20 ms for up to
            // 20 s.
            while (OnUi(() => Editor.ReadOnly)) {
                if (DateTime.Now > until) throw new TimeoutException("run did not end: " + line);
                Thread.Sleep(20);
            }
        }
        OnUi(() => 0); // let queued output land
        errors = OnUi(() => err.Text.Substring(Math.Min(e0, err.TextLength)));
        // Marks.Count is read again on each pass.
        for (int i = m0; i < OnUi(() => Marks.Count); i++) // errors marked in the editor (compile errors are only marked)
            errors += "mark: " + OnUi(() => Marks[i].GetType().GetField("message", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Marks[i])) + "\n";
        return OnUi(() => txt.Text.Substring(Math.Min(t0, txt.TextLength)));
    }

    /// <summary>Types code that must run without errors; returns its output.</summary>
    public static string Run(string code, bool asOneInput = false)
    {
        string errors;
        string output = Type(code, out errors, asOneInput);
        Assert.Equal("", errors);
        return output;
    }

    /// <summary>Output lines of a run without errors.</summary>
    public static string[] Lines(string code, bool asOneInput = false)
    {
        return Run(code, asOneInput).Replace("\r", "").TrimEnd('\n').Split('\n');
    }
}
