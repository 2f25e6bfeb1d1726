using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

public class EventsTests
{
    readonly ITestOutputHelper log;
    public EventsTests(ITestOutputHelper log) { this.log = log; }

    static TextBox Out { get { return Pool.Field<TextBox>("txtOutForm"); } }

    static void Raise(string method, EventArgs e)
    {
        Pool.OnUi(() => {
            var m = typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null);
            m.Invoke(Pool.Graphics, new object[] { e });
            return 0;
        });
    }

    static string Wait(int from, string needle)
    {
        var until = DateTime.Now.AddSeconds(10);
        string s = "";
        while (DateTime.Now < until) {
            s = Pool.OnUi(() => Out.Text.Substring(Math.Min(from, Out.TextLength)));
            if (s.Contains(needle)) break;
            Thread.Sleep(20);
        }
        return s;
    }

    [Fact]
    public void Explore()
    {
        string err;
        string o = Pool.Type(@"to onmouseclick :pos :button :buttons
print (list ""click :pos :button :buttons)
end
to onmousemove :pos :button :buttons
print (list ""move :pos :button :buttons)
end
to onsignalhello :name :data :turtle
print (list ""sig :name :data :turtle)
end
to onkeydown :key :code :modifiers
print (list ""kdown :key :code :modifiers)
end", out err);
        log.WriteLine("def: " + o + " ERR " + err);
        int t0 = Pool.OnUi(() => Out.TextLength);
        Raise("OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
        Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 30, 40, 0));
        Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.A | Keys.Shift));
        log.WriteLine(Wait(t0, "kdown"));
        o = Pool.Type("print mousepos\n(signal \"hello [1 2])\nsignal \"hello\nsignal \"Hello\nsignalw \"hello\nprint \"after", out err);
        log.WriteLine("sig: " + o + " ERR " + err);
        o = Pool.Type("onkeydown \"x 1 2\nprint timer? 5\nprint time2word 3723004\nprint timemilli\nprint timenow", out err);
        log.WriteLine("misc: " + o + " ERR " + err);
        o = Pool.Type("eventdisable \"onmouseclick\neventdisable \"onmousemove\neventdisable \"onkeydown\neventdisable \"onsignalhello", out err);
        log.WriteLine("dis: " + o + " ERR " + err);
        t0 = Pool.OnUi(() => Out.TextLength);
        Raise("OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
        Thread.Sleep(500);
        log.WriteLine("after disable: " + Wait(t0, "zzz"));
    }
}
