// Several turtles, each on its own workspace and thread: NEWTURTLE…, ASK/INVOKE, `@`,
// TALKTO, SETNAME and `#name`, DESTROY, CLEARALL and a turtle clicked in the graphics pane.
// Every test destroys the turtles it made (or ends with CLEARALL) so that the other test classes
// go on talking to the first turtle alone.
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Logos;
using Xunit;

public class TurtlesTests
{
    /// <summary>
    /// ImageLayer is not public, so it is found by name in the GUI assembly, and its members are
    /// reached by reflection.
    /// </summary>
    static readonly Type Layer = typeof(WinLogoGui.TurtleGrfx2DOutForm).Assembly.GetType("WinLogoGui.ImageLayer");

    /// <summary>
    /// The layer count is read on the UI thread and compared before and after, to see turtles being
    /// made and removed.
    /// </summary>
    static int Layers { get { return Pool.OnUi(() => (int)Layer.GetProperty("Count").GetValue(null)); } }

    /// <summary>
    /// Turtles run on their own threads, so effects are polled every 20 ms for up to 10 seconds.
    /// done is checked once more at the end, so a condition met right at the deadline still counts.
    /// </summary>
    static bool Until(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < until) Thread.Sleep(20);
        return done();
    }

    static bool IsMarked(string name)
    {
        // The layer is looked up by the turtle's workspace Hash, and TurtleIsCurrent tells whether
        // it carries the current-turtle mark.
        object layer = Layer.GetMethod("Get").Invoke(null, new object[] { TurtleControl.GetTurtle(name).Workspace.Hash });
        return (bool)layer.GetType().GetProperty("TurtleIsCurrent").GetValue(layer);
    }


    static string Errors(string code)
    {
        string errors;
        // Only the error text is kept; the output is dropped.
        Pool.Type(code, out errors);
        return errors;
    }

    [Fact]
    public void SeveralTurtlesDrawAtOnceAndAskGetsTheirAnswers()
    {
        int layers = Layers;
        try {
            // ANEWTURTLE returns at once: both draw, each with a graphics layer of its own, while the first one goes on
            Assert.Equal(new[] { "[{-70 40} {70 40}]" }, Pool.Lines(
                "make \"tw1 (list (anewturtle [pu setpos [-70 0] pd setpc \"red seth 0 fd 40]) (anewt [pu setpos [70 0] pd setpc \"blue seth 0 fd 40]))\n" +
                "print ask :tw1 [output pos]\nrefresh"));
            Assert.Equal(layers + 2, Layers);
            // The new turtles draw on their own threads, so the screen is polled instead of read
            // once.
            Assert.True(Until(() => Pool.Screen(-70, 20).ToArgb() == Color.Red.ToArgb() && Pool.Screen(70, 20).ToArgb() == Color.Blue.ToArgb()));
        }
        finally {
            // Destroying also finishes later, so the wait for the old layer count keeps these
            // turtles out of the tests that follow.
            Pool.Run("invoke :tw1 [destroy]");
            Assert.True(Until(() => Layers == layers));
        }
    }

    [Fact]
    public void NewTurtleAskInvokeAndMemberCallsReachOneTurtleOrAList()
    {
        string first = Pool.Lines("print who")[0];
        int layers = Layers;
        try {
            // ta2 runs fd 30, so its ycor is 30. Each of the two tl2 turtles turns right and goes
            // 5, giving [5 5]. (ask … 21) doubles :arg1 to 42. pa2 is xcor 0 + 1. The plist shows
            // the answer 5 under k. lock leaves lk2 at 2.
            Assert.Equal(new[] { "30", "True", "2", "[5 5]", "42", "tbee", "30", "1", "[{k 5}]", "[tbee " + first + "]", "2" }, Pool.Lines(
                "make \"ta2 (newturtle [fd :arg1] 30)\nprint ycor @ :ta2\n" +   // NEWTURTLE waits for its code
                "make \"tb2 newt\nprint turtle? :tb2\n" +
                "make \"tl2 newturtles 2\nprint count :tl2\ninvoke :tl2 [rt 90 fd 5]\nprint ask :tl2 [output xcor]\n" +
                "print (ask :tb2 [output :arg1 * 2] 21)\n" +
                "(setname \"tbee) @ :tb2\nprint who @ #tbee\n" +
                "print (ask #tbee [output ask :arg1 [output ycor]] :ta2)\n" +  // a nested ASK gives the answer
                "make \"pa2 ask :ta2 [output xcor + 1]\nprint :pa2\n" +         // a Promise is resolved where it is used
                "make \"pd2 plist\nsetitem \"k :pd2 ask :ta2 [output 5]\nprint :pd2\n" +
                "print ask :tb2 [output list this parent]\n" +
                "make \"lk2 1\nlock \"lk2 [make \"lk2 :lk2 + 1]\nprint :lk2"));
            var all = Pool.Lines("print 1 + count ask all [output 1]\nprint count all"); // ALL asks the others
            // The asking turtle counts itself as the 1.
            Assert.Equal(all[1], all[0]);
        }
        finally {
            Pool.Run("invoke (list :ta2 :tb2) [destroy]\ninvoke :tl2 [destroy]");
            Assert.True(Until(() => Layers == layers));
        }
    }

    [Fact]
    public void TalkToMovesTheEditorAndTheCurrentTurtleMark()
    {
        int layers = Layers;
        string first = Pool.Lines("print who")[0];
        try {
            // talkto moves both the editor and the current-turtle mark to tomo.
            Assert.Equal(new[] { "tomo" }, Pool.Lines("make \"tt3 newturtle\n(setname \"tomo) @ :tt3\ntalkto #tomo\nprint who"));
            Assert.Equal("tomo", Pool.EditorTurtle.ToString());
            Assert.True(IsMarked("tomo"));
            Assert.False(IsMarked(first));
            // tto parent goes back to the first turtle, the one that made tomo.
            Assert.Equal(new[] { first }, Pool.Lines("tto parent\nprint who"));
            Assert.True(IsMarked(first));
            Assert.False(IsMarked("tomo"));
        }
        finally {
            // The editor goes back to the first turtle before tomo is destroyed.
            Pool.Run("talkto turtle \"" + first + "\ninvoke #tomo [destroy]");
            Assert.True(Until(() => Layers == layers));
        }
    }

    [Fact]
    public void SetNameAndNamesFindATurtleAndDestroyRemovesItWithItsLayer()
    {
        int layers = Layers;
        string first = Pool.Lines("print who")[0];
        Assert.Equal(new[] { "dodo", "dodo", "True" }, Pool.Lines(
            "make \"td4 newturtle\ninvoke :td4 [setname \"dodo]\nprint ask :td4 [output who]\nprint turtle \"dodo\nprint turtle? #dodo"));
        Assert.Equal(layers + 1, Layers);
        Pool.Run("invoke #dodo [destroy]");
        Assert.True(Until(() => Layers == layers));
        Assert.Contains("The turtle 'dodo' does not exist.", Errors("print #dodo"));

        // a turtle made in a procedure leaves CHILDREN when it is destroyed
        Pool.Run("to mkturtle4\noutput newturtle\nend\nmake \"tp4 mkturtle4");
        // The first turtle's children list exactly the turtle tp4 holds, and the list empties once
        // that turtle is destroyed.
        Assert.Equal(new[] { "[" + Pool.Lines("print :tp4")[0] + "]" }, Pool.Lines("print children"));
        Pool.Run("invoke :tp4 [destroy]");
        Assert.True(Until(() => Pool.Lines("print children")[0] == "[]"));

        // DESTROY typed to the current turtle: the editor goes back to the first one
        Pool.Run("make \"tc4 newturtle\ntalkto :tc4\ndestroy");
        Assert.Equal(new[] { first }, Pool.Lines("print who"));
        Assert.True(Until(() => Layers == layers));
    }

    [Fact]
    public void MistakesGiveTheirMessages()
    {
        int layers = Layers;
        try {
            // Two live turtles let ASK, waiting and a name clash be tried; dupa becomes the name
            // already taken.
            Pool.Run("make \"te5 newturtle\nmake \"tf5 newturtle\ninvoke :te5 [setname \"dupa]");
            Assert.Contains("A turtle cannot ask itself.", Errors("print ask this [output 1]"));
            Assert.Contains("A turtle cannot ask itself.", Errors("invoke this [fd 0]"));
            Assert.Contains("A turtle can not wait for itself to run commands.", Errors("print ask :te5 [output ask parent [output 9]]"));
            Assert.Contains("The first turtle must be a root package or namespace.", Errors("print parent"));
            Assert.Contains("The name of the first turtle can not be changed.", Errors("setname \"joe"));
            Assert.Contains("The turtle 'nosuch5' does not exist.", Errors("print #nosuch5"));
            Assert.Contains("The turtle 'nosuch5' does not exist.", Errors("print turtle \"nosuch5"));
            Assert.Contains("The turtle 'dupa' already exists.", Errors("(setname \"dupa) @ :tf5"));
            // an ASK whose code fails: its turtle reports why, the asking line has no value to print
            string errors = Errors("print ask :tf5 [output nosuchvar5]");
            Assert.Contains("The execution of the code failed.", errors);
            Assert.Contains("A value was expected.", errors);
            // A failed ASK must give its reason, not a null-reference message.
            Assert.DoesNotContain("Object reference", errors);
            errors = Errors("print parse ask :tf5 [output nosuchvar5]");
            Assert.Contains("A value was expected.", errors);
            Assert.DoesNotContain("Object reference", errors);
        }
        finally {
            Pool.Run("invoke (list :te5 :tf5) [destroy]");
            Assert.True(Until(() => Layers == layers));
        }
    }

    [Fact]
    public void ClickingATurtleInThePaneRunsItsOwnProcedure()
    {
        try {
            Assert.Equal(new[] { "{70 -60}" }, Pool.Lines(
                "to onturtleclicked :pos :button :buttons\nprint list who :pos\nend\n" +
                "make \"tk6 newturtle\n(setname \"clicky) @ :tk6\nprint ask :tk6 [pu setpos [70 -60] st output pos]"));
            var txt = Pool.Field<TextBox>("txtOutForm");
            // The output length before the click marks where the handler's text begins.
            int t0 = Pool.OnUi(() => txt.TextLength);
            // The turtle's world position is converted to pane coordinates, and the protected
            // OnMouseDown is invoked there by reflection as a left click.
            PointF p = Pool.OnUi(() => Pool.Graphics.ConvertToViewCor(70, -60));
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0);
            Pool.OnUi(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Pool.Graphics, new object[] { e }));
            // The handler prints from another thread, so the wait lasts until a whole line has
            // arrived.
            Assert.True(Until(() => Pool.OnUi(() => txt.Text.Substring(t0)).Contains("\n")));
            // who prints as clicky, so the procedure ran as the clicked turtle and got the click's
            // world position.
            Assert.Equal("[clicky {70 -60}]", Pool.OnUi(() => txt.Text.Substring(t0)).Trim());
        }
        finally {
            Errors("clearall"); // the procedure would stay in the first turtle otherwise
        }
    }

    [Fact]
    public void ClearAllStartsAfreshWithTheFirstTurtleAlone()
    {
        string first = Pool.Lines("print who")[0];
        var txt = Pool.Field<TextBox>("txtOutForm");
        // A named turtle, a variable, a red line and some output give clearall something to undo.
        Pool.Run("make \"tz7 newturtle\ninvoke :tz7 [setname \"zed]\nmake \"v7 1\npu setpos [-80 -60] pd setpc \"red fd 30\nprint \"before\nrefresh");
        Assert.True(Until(() => Pool.Screen(-80, -45).ToArgb() == Color.Red.ToArgb()));
        // clearall prints nothing and empties the output pane.
        Assert.Equal("", Pool.Run("clearall"));
        Assert.Equal("", Pool.OnUi(() => txt.Text));
        // Only the first turtle is left, and it is back at home.
        Assert.Equal(new[] { "[" + first + "]", "{0 0}" }, Pool.Lines("print all\nprint pos\nrefresh"));
        Assert.Equal(first, Pool.EditorTurtle.ToString());
        Assert.True(Until(() => Layers == 1));
        Assert.True(Until(() => Pool.Screen(-80, -45).ToArgb() != Color.Red.ToArgb()));
        // The variable v7 is gone, so reading it gives an error naming it.
        Assert.Contains("v7", Errors("print :v7"));
        Assert.Contains("The turtle 'zed' does not exist.", Errors("print #zed"));
    }
}
