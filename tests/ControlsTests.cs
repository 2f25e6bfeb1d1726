/*
 * Run POOL programs that make button, label, textbox, checkbox, slider and listview controls on
 * the graphics pane, then check their texts, values, positions and handlers. The constructor
 * records the pane's controls in before, and Dispose removes and disposes every control added
 * since, so each test leaves the pane as it found it. User actions run through Pool.OnUi, with
 * protected event methods called by reflection, and Fire waits for the line the handler prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WinLogoGui;
using Xunit;

// Controls a POOL program makes on the graphics pane, their values and their handlers.
public class ControlsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this list is taken again before every test.
    /// </summary>
    readonly List<Control> before = Pool.OnUi(() => Pool.Graphics.Controls.Cast<Control>().ToList());

    // the newest control of a kind on the pane
    static T Made<T>() where T : Control { return Pool.OnUi(() => Pool.Graphics.Controls.OfType<T>().Last()); }

    static void Protected(Control c, string method, EventArgs e)
    {
        // The lookup needs the exact parameter type, so a KeyEventArgs argument finds
        // OnKeyUp(KeyEventArgs).
        c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
    }

    /// <summary>Does a user action on the UI thread and returns the line its handler printed.</summary>
    static string Fire(Action action)
    {
        var txt = Pool.Field<TextBox>("txtOutForm");
        var err = Pool.Field<TextBox>("errOutForm");
        // The lengths before the action mark where the handler's output and errors begin.
        int t0 = Pool.OnUi(() => txt.TextLength), e0 = Pool.OnUi(() => err.TextLength);
        Pool.OnUi(() => { action(); return 0; });
        var until = DateTime.Now.AddSeconds(10);
        string o;
        // Polls every 20 ms for up to 10 seconds until a full line has arrived; after a timeout
        // the partial text is returned and the caller's assertion fails.
        while (!(o = Pool.OnUi(() => txt.Text.Substring(t0))).Contains("\n") && DateTime.Now < until)
            Thread.Sleep(20);
        // Any new error text fails the test, even if the handler printed its line.
        Assert.Equal("", Pool.OnUi(() => err.Text.Substring(e0)));
        // Carriage returns and trailing newlines are stripped, so callers compare bare lines.
        return o.Replace("\r", "").TrimEnd('\n');
    }

    static void Until(Func<bool> condition)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!condition()) {
            // Fails with "timed out" once 10 seconds pass without the condition becoming true.
            Assert.True(DateTime.Now < until, "timed out");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Pool.OnUi(() => {
            // The controls are copied with ToList first, because removing items from the Controls
            // collection while enumerating it would break the loop.
            foreach (Control c in Pool.Graphics.Controls.Cast<Control>().Except(before).ToList()) {
                Pool.Graphics.Controls.Remove(c);
                c.Dispose();
            }
            return 0;
        });
    }

    [Fact]
    public void TheSixControlsShowAndTheirValuesReadAndSetBack()
    {
        string[] lines = Pool.Lines(
            "make \"ctl.b button \"Press [10 10]\n" +
            "make \"ctl.l label \"Hello [10 40]\n" +
            "make \"ctl.t textbox \"abc [10 70 120 22]\n" +
            "make \"ctl.c (checkbox \"Tick [10 100] \"true)\n" +
            "make \"ctl.s (slider \"Speed [10 130] [0 10 1] 5)\n" +
            "make \"ctl.v (listview \"Colors [red green blue] [200 10 120 100] 2)\n" +
            "print (se gettext :ctl.b gettext :ctl.l gettext :ctl.t gettext :ctl.c gettext :ctl.s gettext :ctl.v)\n" +
            "print (se getvalue :ctl.b getvalue :ctl.l getvalue :ctl.t checked? :ctl.c getvalue :ctl.s getvalue :ctl.v)\n" +
            "settext :ctl.l \"Bye\nsetvalue :ctl.t \"xyz\nsetvalue :ctl.c \"false\nsetvalue :ctl.s 8\nsetvalue :ctl.v 3\n" +
            "print (se gettext :ctl.l getvalue :ctl.t checked? :ctl.c getvalue :ctl.s getvalue :ctl.v)");
        // A button's value is False and a label's value is its text. The checkbox got true as its
        // third input, the slider starts at 5 and the listview at 2. The third line shows the
        // values after settext and setvalue.
        Assert.Equal(new[] { "[Press Hello abc Tick Speed Colors]", "[False Hello abc True 5 2]", "[Bye xyz False 8 3]" }, lines);

        var shown = Pool.OnUi(() => Pool.Graphics.Controls.Cast<Control>().Except(before)
            .Select(c => c.GetType().Name + "@" + c.Left + "," + c.Top + (c.Visible ? "" : " hidden")).ToArray());
        // Controls appear in the order they were made, placed at the first two numbers of their
        // position lists.
        Assert.Equal(new[] { "LogoButton@10,10", "LogoLabel@10,40", "LogoTextBox@10,70", "LogoChkBox@10,100", "LogoSlider@10,130", "LogoListView@200,10" }, shown);
        var list = Made<LogoListView>().Controls.OfType<ListBox>().Single();
        // The listview's value is one more than the ListBox index: setvalue 3 selects index 2.
        Assert.Equal("red green blue|2|Bye|xyz|False", Pool.OnUi(() => string.Join(" ", list.Items.Cast<object>()) + "|" + list.SelectedIndex + "|" +
            Made<LogoLabel>().Text + "|" + Made<LogoTextBox>().Text + "|" + Made<LogoChkBox>().Checked));
    }

    [Fact]
    public void UserActionsRunTheListHandlersWithSenderNewOld()
    {
        // The listview is made inside setonchange and never stored in a variable; Made finds it
        // later.
        Pool.Run(
            "make \"ctl.b button \"Press [10 10]\nsetonclick :ctl.b [print (se \"click gettext :sender)]\n" +
            "make \"ctl.t textbox \"abc [10 70 120 22]\nsetonchange :ctl.t [print (se \"text gettext :sender :new :old)]\n" +
            "make \"ctl.c checkbox \"Tick [10 100]\nsetonchange :ctl.c [print (se \"check gettext :sender :new :old)]\n" +
            "make \"ctl.s (slider \"Speed [10 130] [0 10 1] 5)\nsetonchange :ctl.s [print (se \"slide gettext :sender :new :old)]\n" +
            "setonchange listview \"Colors [red green blue] [200 10 120 100] [print (se \"list gettext :sender :new :old)]");
        var t = Made<LogoTextBox>();
        var list = Made<LogoListView>().Controls.OfType<ListBox>().Single();

        Assert.Equal("[click Press]", Fire(() => Made<LogoButton>().PerformClick()));
        // The handler runs on Return after the text changes, receiving the new text hello and the
        // old text abc.
        Assert.Equal("[text hello hello abc]", Fire(() => { t.Focus(); t.Text = "hello"; Protected(t, "OnKeyUp", new KeyEventArgs(Keys.Return)); }));
        // A checkbox made without a third input starts unticked, so the click gives new True and
        // old False.
        Assert.Equal("[check Tick True False]", Fire(() => Protected(Made<LogoChkBox>(), "OnClick", EventArgs.Empty)));
        Assert.Equal("[slide Speed 8 5]", Fire(() => Made<LogoSlider>().Value = 9)); // the 9th tick of [0 10 1] is 8
        // Index 1 is value 2, and the old value -1 means nothing was selected before.
        Assert.Equal("[list Colors 2 -1]", Fire(() => list.SelectedIndex = 1));
        // The values set by the user actions remain after the handlers have run.
        Assert.Equal(new[] { "[8 True hello]" }, Pool.Lines("print (se getvalue :ctl.s checked? :ctl.c gettext :ctl.t)"));
    }

    [Fact]
    public void ProcedureHandlersGetAsManyInputsAsTheyTake()
    {
        Pool.Run(
            "to ctl.none\nprint \"none\nend\n" +
            "to ctl.two :who :n\nprint (se \"two gettext :who :n)\nend\n" +
            "to ctl.three :who :n :o\nprint (se \"three gettext :who :n :o)\nend\n" +
            "make \"ctl.b button \"P [10 10]\nsetonclick :ctl.b func \"ctl.none\n" +
            "make \"ctl.c checkbox \"C [10 100]\nsetonchange :ctl.c func \"ctl.two\n" +
            "make \"ctl.s (slider \"S [10 130] [0 10 1])\nsetonchange :ctl.s func \"ctl.three");

        // A procedure with no inputs gets none.
        Assert.Equal("none", Fire(() => Made<LogoButton>().PerformClick()));
        // A two-input procedure gets the sender and the new value but not the old one.
        Assert.Equal("[two C True]", Fire(() => Made<LogoChkBox>().Checked = true));
        Assert.Equal("[three S 3 0]", Fire(() => Made<LogoSlider>().Value = 4)); // the first move: old is the start value 0
    }

    [Fact]
    public void WrongValuesGiveTheirMessages()
    {
        Pool.Run("make \"ctl.s slider \"S [10 130]\nmake \"ctl.c checkbox \"C [10 100]\nmake \"ctl.v listview \"V [a b] [200 10]");
        string errors;
        // Each line fails on its own while the following lines still run, so all seven messages
        // collect in errors.
        Pool.Type("setvalue :ctl.s \"big\nsetvalue :ctl.c 5\nsetvalue :ctl.v 1.5\nprint checked? :ctl.s\n" +
                  "make \"ctl.x button \"X [1 2 3]\nsetonclick :ctl.s 5\nprint gettext 5", out errors);
        foreach (string msg in new[] { "A number was expected.", "A boolean value (true or false) was expected.",
                                        "An integer was expected instead of 1.5.", "A check box was expected.",
                                        "The collection must have 2,4 items.", "A list or a procedure was expected.",
                                        "A user interface control was expected." })
            Assert.Contains(msg, errors);
        // The failed setvalue calls leave the values the controls had when they were made.
        Assert.Equal(new[] { "[1 False -1]" }, Pool.Lines("print (se getvalue :ctl.s checked? :ctl.c getvalue :ctl.v)"));
    }

    [Fact]
    public void AControlRunsOnItsTurtleAndGoesAwayWithIt()
    {
        // ASK runs the block in the kid turtle, so ctl.where becomes kid there and the button
        // belongs to that turtle.
        Pool.Run("make \"ctl.kid newturtle\nmake \"ctl.where \"first\n" +
                 "ignore ask :ctl.kid [make \"ctl.where \"kid setonclick button \"Kid [300 300] [print :ctl.where]]");
        LogoButton b = null; // ASK runs on the other turtle's thread: wait for its button
        // Polls for the newest button with the text Kid.
        Until(() => (b = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoButton>().LastOrDefault(c => c.Text == "Kid"))) != null);
        // The click runs the handler in the kid turtle, where ctl.where is kid.
        Assert.Equal("kid", Fire(() => b.PerformClick()));
        // The first turtle's variable keeps its own value.
        Assert.Equal(new[] { "first" }, Pool.Lines("print :ctl.where"));
        Pool.Run("ignore ask :ctl.kid [destroy]");
        // Destroying the turtle must take its button off the pane.
        Until(() => !Pool.OnUi(() => Pool.Graphics.Controls.Contains(b)));
    }
}
