/*
 * Define ON... event procedures, timers and signals in POOL, then raise mouse, key, resize, wall
 * and turtle events and compare what the procedures printed. Output is read from txtOutForm: Mark
 * takes its length before an action, and WaitFor polls the text after that mark, because handlers
 * print after the run that set them off. Raise calls Control's protected On... methods on the
 * graphics form by reflection, and Mouse first converts turtle coordinates to view pixels.
 */
using System.Linq;
// ON... event procedures, EVENTENABLE/EVENTDISABLE, timers and time, signals.
// Mouse and key events are raised through the graphics form's own handlers on the UI thread.
// Every test ends with CLEARALL: there is no way to erase a procedure, and event procedures
// left behind would run in the turtles of other tests.
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class EventsTests
{
    static TextBox Out { get { return Pool.Field<TextBox>("txtOutForm"); } }

    static int Mark() { return Pool.OnUi(() => Out.TextLength); }

    static string Since(int from)
    {
        // Math.Min keeps Substring in range if the output box was cleared and is now shorter than
        // the mark.
        return Pool.OnUi(() => Out.Text.Substring(Math.Min(from, Out.TextLength))).Replace("\r", "");
    }

    /// <summary>Output since from, once it contains needle (handlers run after the typed run).</summary>
    static string WaitFor(int from, string needle)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!Since(from).Contains(needle) && DateTime.Now < until) Thread.Sleep(20);
        // After 10 seconds the text is returned even without the needle, so the caller's
        // comparison fails instead of hanging.
        return Since(from);
    }

    static string Text(string code) { return Pool.Run(code).Replace("\r", ""); }

    static void Raise(string method, EventArgs e)
    {
        // The method is looked up on Control with its exact argument type, and Invoke dispatches
        // virtually, so the graphics form's own overrides run.
        Pool.OnUi(() => typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
            .Invoke(Pool.Graphics, new object[] { e }));
    }

    static MouseEventArgs Mouse(MouseButtons b, double x, double y, int clicks = 1)
    {
        PointF p = Pool.OnUi(() => Pool.Graphics.ConvertToViewCor((float)x, (float)y));
        // The converted point is rounded to whole pixels, and the wheel delta is 0.
        return new MouseEventArgs(b, clicks, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0);
    }

    static void ClearAll()
    {
        string errors;
        // Errors are collected and not checked, so cleanup never fails the test.
        Pool.Type("clearall", out errors);
    }

    [Fact]
    public void MouseEventsRunTheirProceduresWithPositionAndButtons()
    {
        try {
            Pool.Run("to onmouseclick :pos :button :buttons\nprint (list \"click :pos :button :buttons)\nend\n" +
                "to onmousedblclick :pos :button :buttons\nprint (list \"dbl :pos :button :buttons)\nend\n" +
                "to onmousedown :pos :button :buttons\nprint (list \"down :pos :button :buttons)\nend\n" +
                "to onmouseup :pos :button :buttons\nprint (list \"up :pos :button :buttons)\nend\n" +
                "to onmousemove :pos :button :buttons\nprint (list \"move :pos :button :buttons)\nend\n" +
                "to onturtleclicked :pos :button :buttons\nprint (list \"turtle :pos :button)\nend\n" +
                "pu home pd st");
            int t0 = Mark();
            Raise("OnMouseClick", Mouse(MouseButtons.Left, 50, -20));
            Raise("OnMouseDoubleClick", Mouse(MouseButtons.Left, 50, -20, 2));
            Raise("OnMouseDown", Mouse(MouseButtons.Right, 50, -20));
            Raise("OnMouseUp", Mouse(MouseButtons.Right, 50, -20));
            Raise("OnMouseDown", Mouse(MouseButtons.Middle, 0, 0)); // on the turtle
            Raise("OnMouseMove", Mouse(MouseButtons.None, 30, 40));
            // The left button is reported as 1, the right as 4 and the middle as 2. A press on the
            // turtle runs onturtleclicked before onmousedown.
            Assert.Equal("[click {50 -20} 1 0]\n[dbl {50 -20} 1 0]\n[down {50 -20} 4 0]\n[up {50 -20} 4 0]\n" +
                "[turtle {0 0} 2]\n[down {0 0} 2 0]\n[move {30 40} 0 0]\n", WaitFor(t0, "move"));
            // mousepos keeps the position of the last move.
            Assert.Equal("{30 40}\n", Text("print mousepos"));
        }
        finally { ClearAll(); }
    }

    [Fact]
    public void KeyEventsRunTheirProceduresWithKeyCodeAndModifiers()
    {
        try {
            // an ON... procedure may take fewer inputs than the event has
            Pool.Run("to onkeydown :key :code :modifiers\nprint (list \"down :key :code :modifiers)\nend\n" +
                "to onkeyup :key\nprint (list \"up :key)\nend");
            int t0 = Mark();
            // Shift+A gives key A, code 65 and modifiers 1.
            Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.A | Keys.Shift));
            Raise("OnKeyUp", new KeyEventArgs(Keys.A));
            // Releasing Shift on its own reports the key name ShiftKey.
            Raise("OnKeyUp", new KeyEventArgs(Keys.ShiftKey));
            Assert.Equal("[down A 65 1]\n[up A]\n[up ShiftKey]\n", WaitFor(t0, "ShiftKey"));
        }
        finally { ClearAll(); }
    }

    [Fact]
    public void WallAndWorldEventsRunTheirProcedures()
    {
        // The original width is kept so finally can restore it.
        int width = Pool.OnUi(() => Pool.Graphics.Width);
        try {
            Pool.Run("to onwallcollided :wall :vdir :drest\nprint (list \"wall :wall :vdir)\nend\n" +
                "to onworldchanged :walls\nprint :walls\nend");
            // the procedure takes the place of the stop at the fence
            Assert.StartsWith("[wall right {1 0}]\n", Text("pu home fence seth 90 fd 100000\nwrap home seth 0 pd"));

            int t0 = Mark();
            // Narrowing the pane by 20 pixels changes the world and runs onworldchanged.
            Pool.OnUi(() => Pool.Graphics.Width = width - 20);
            // Waits for the closing brace, then strips braces and newline to leave four numbers.
            string[] walls = WaitFor(t0, "}").Trim('{', '}', '\n').Split(' ');
            Logos.LogoRect b = Pool.OnUi(() => Pool.Graphics.LogosBounds);
            // The expected order is left, right, top, bottom, with bottom = Top - Height because y
            // grows upward.
            double[] expected = { b.Left, b.Left + b.Width, b.Top, b.Top - b.Height };
            Assert.Equal(4, walls.Length);
            // The walls must match to 3 decimal places.
            for (int i = 0; i < 4; i++) Assert.Equal(expected[i], double.Parse(walls[i], System.Globalization.CultureInfo.InvariantCulture), 3);
        }
        finally {
            Pool.OnUi(() => Pool.Graphics.Width = width);
            ClearAll();
        }
    }

    [Fact]
    public void TurtleCollisionAndInteractionRunInBothTurtles()
    {
        try {
            ClearAll(); // a fresh first turtle: radius and walls as at start
            // The collision procedure outputs 1, and the other turtle is made pen-up at (60, 0).
            Pool.Run("to onturtlecollision :turtle :vdir :tdist\nprint (list \"collision :turtle round first :vdir :tdist)\noutput 1\nend\n" +
                "to onturtleinteraction :turtle :vdir :mag :drest\nprint (list \"interaction who :turtle round first :vdir :mag :drest)\nend\n" +
                "make \"ev.other (newt [pu setxy 60 0])");
            string me = Text("print who").Trim(), other = Text("print :ev.other").Trim();
            Assert.Equal("60\n", Text("print xcor @ :ev.other")); // the other turtle stands at (60, 0)
            int t0 = Mark();
            // the move stops where the turtles touch (radius 10 each)
            string run = Text("pu home seth 90 fd 100 print round xcor");
            var lines = run.Split('\n').ToList(); // the other turtle's interaction may print in between
            Assert.InRange(lines.IndexOf("[collision " + other + " 1 20]"), 0, lines.IndexOf("40") - 1);
            WaitFor(t0, "[interaction " + me);
            string o = WaitFor(t0, "[interaction " + other);
            Assert.Contains("[interaction " + me + " " + other + " 1 1 60]", o);
            // Each turtle reports the other, and the direction's first coordinate is 1 on one side
            // and -1 on the other.
            Assert.Contains("[interaction " + other + " " + me + " -1 1 0]", o);
        }
        finally { ClearAll(); }
    }

    [Fact]
    public void EventProceduresAreCheckedAndCanBeDisabled()
    {
        try {
            string errors;
            // onmouseclick gets three inputs, so a procedure taking four is refused.
            Pool.Type("to onmouseclick :a :b :c :d\nend", out errors);
            Assert.Contains("The arguments of the event handler do not match the event.", errors);
            // A signal procedure also takes at most three inputs: name, data and turtle.
            Pool.Type("to onsignalev.x :a :b :c :d\nend", out errors);
            Assert.Contains("The arguments of the event handler do not match the event.", errors);

            Pool.Run("to onmouseclick :pos\nprint :pos\nend\neventdisable \"onmouseclick");
            int t0 = Mark();
            Raise("OnMouseClick", Mouse(MouseButtons.Left, 50, -20));
            Pool.Run("eventenable \"onmouseclick");
            Raise("OnMouseClick", Mouse(MouseButtons.Left, 0, 0));
            // The click while disabled printed nothing, so the output holds only the position from
            // after EVENTENABLE.
            Assert.Equal("{0 0}\n", WaitFor(t0, "{0 0}"));

            Pool.Type("eventenable \"ev.none", out errors);
            Assert.Contains("The event handler ev.none is not defined.", errors);
            Pool.Type("to ev.plain\nend\neventdisable \"ev.plain", out errors);
            // A procedure whose name is not an event name cannot be enabled or disabled.
            Assert.Contains("ev.plain is not a valid event name.", errors);
        }
        finally { ClearAll(); }
    }

    [Fact]
    public void TimerTicksWithItsInputsAndStops()
    {
        try {
            // The tick procedure stops its own timer on iteration 3.
            Pool.Run("to ev.tick :this :iter :dt :time\nprint (list \"tick :iter timer? :this (:dt > 0) (:time >= :dt))\nif :iter = 3 [stoptimer :this]\nend");
            int t0 = Mark();
            // $ev.tick passes the procedure itself as the handler, with a 30 ms interval.
            Pool.Run("make \"ev.t timer $ev.tick 30");
            WaitFor(t0, "[tick 3");
            Thread.Sleep(200); // no tick after STOPTIMER
            Assert.Equal("[tick 1 True True True]\n[tick 2 True True True]\n[tick 3 True True True]\n", Since(t0));

            t0 = Mark();
            // A list can be the handler, using :iter, :time, :dt and :this as a procedure would.
            Pool.Run("make \"ev.l timer [print (list \"list :iter (:time >= :dt)) if :iter = 2 [stoptimer :this]] 30");
            Assert.Equal("[list 1 True]\n[list 2 True]\n", WaitFor(t0, "[list 2"));

            // a timer named by a word raises that signal with [iter dt time]; the name's case does not matter
            t0 = Mark();
            Pool.Run("to onsignalev.sig :name :data :turtle\nprint (list :name count :data)\nstoptimer :ev.s\nend\nmake \"ev.s timer \"ev.Sig 30");
            // count :data is 3, the three items iter, dt and time.
            Assert.Equal("[ev.Sig 3]\n", WaitFor(t0, "ev.Sig"));

            string errors;
            Pool.Type("to ev.tick5 :a :b :c :d :e\nend\nmake \"ev.t5 timer $ev.tick5 30", out errors);
            // A five-input procedure is refused as a timer handler.
            Assert.Contains("The procedure has 5 arguments; at most 4 are allowed.", errors);

            // ticks are skipped while the turtle is busy, and that is reported
            Pool.Type("make \"ev.b timer [make \"ev.n 1] 10\nwait 400\nstoptimer :ev.b", out errors);
            Assert.Contains("too many ticks skipped", errors);
        }
        finally { ClearAll(); }
    }

    [Fact]
    public void TimeWordsAndWait()
    {
        // 3723004 ms is 1 h, 2 min, 3 s and 4 ms.
        string[] lines = Pool.Lines("make \"ev.t0 timemilli\nwait 200\nprint timemilli - :ev.t0\nprint time2word 3723004\nprint time2word timenow");
        // At least 195 allows for timer resolution; up to 5000 allows for a slow machine.
        Assert.InRange(double.Parse(lines[0], System.Globalization.CultureInfo.InvariantCulture), 195, 5000);
        Assert.Equal("1:02:03.004", lines[1]);
        Assert.Contains(DateTime.Now.Year.ToString(), lines[2]);
    }

    [Fact]
    public void SignalReachesProceduresInOtherTurtlesAndSignalwWaitsForThem()
    {
        try {
            // Each handler waits 300 ms, so the order of the output shows who waited for whom.
            Pool.Run("to onsignalev.ping :name :data :turtle\nwait 300\nprint (list who :name :data :turtle)\nend\nmake \"ev.b newt");
            string me = Text("print who").Trim(), other = Text("print :ev.b").Trim();
            // SIGNALW returns only after both turtles' handlers have printed.
            Assert.Equal("[" + me + " ev.ping [] " + me + "]\n[" + other + " ev.ping [] " + me + "]\nafter\n",
                Text("signalw \"ev.ping\nprint \"after"));
            int t0 = Mark();
            // SIGNAL without W returns after this turtle's own handler, before the other turtle's
            // handler prints.
            Assert.Equal("[" + me + " ev.ping [1 2] " + me + "]\nafter\n", Text("(signal \"ev.ping [1 2])\nprint \"after"));
            Assert.EndsWith("after\n[" + other + " ev.ping [1 2] " + me + "]\n", WaitFor(t0, other + " ev.ping"));
            // signal names, constant or computed, are matched whatever their case, as procedure names are
            Pool.Run("to onsignalEv.Up :name :data :turtle\nprint :name\nend");
            Assert.Equal("ev.UP\nev.uP\n", Text("signalw \"ev.UP\nsignalw word \"ev. \"uP"));

            // WAITSIGNAL blocks until the kid turtle raises the signal after 200 ms.
            Assert.Equal("released\n", Text("invoke :ev.b [wait 200 signal \"ev.go]\nwaitsignal \"ev.go\nprint \"released"));
            Assert.Equal("released\n", Text("invoke :ev.b [wait 200 signal \"ev.go2]\n(waitsignal \"ev.go2 :ev.b)\nprint \"released"));
            // a wait that timed out does not take a later signal from the next wait
            string waited = Text("(waitsignal \"ev.late :ev.b 50)\ninvoke :ev.b [signal \"ev.late]\nwait 300\n" +
                "make \"ev.t0 timemilli\n(waitsignal \"ev.late :ev.b 3000)\nprint timemilli - :ev.t0");
            // The second wait must end well before its 3000 ms limit, so the signal raised after
            // the first wait timed out still reached it.
            Assert.InRange(double.Parse(waited, System.Globalization.CultureInfo.InvariantCulture), 0, 1000);
        }
        finally { ClearAll(); }
    }
}
