using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Xunit;

public class LanguageTests
{
    static readonly FieldInfo errListField = typeof(WinLogoGui.TurtleCodeInput).GetField("errList", BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void Explore()
    {
        if (!File.Exists("/tmp/lang/in.lgo")) return;
        var sb = new System.Text.StringBuilder();
        foreach (string snip in File.ReadAllText("/tmp/lang/in.lgo").Split(new[] { "\n----\n" }, StringSplitOptions.RemoveEmptyEntries)) {
            string errors, output;
            int n0 = Pool.OnUi(() => ((IList)errListField.GetValue(Pool.Editor)).Count);
            try { output = Pool.Type(snip.TrimEnd('\n'), out errors); }
            catch (Exception ex) { output = ""; errors = "EXC " + ex.Message; }
            string marks = Pool.OnUi(() => {
                var l = (IList)errListField.GetValue(Pool.Editor); string s = ""; string txt = Pool.Editor.Text;
                for (int i = n0; i < l.Count; i++) { object e = l[i]; Func<string, object> g = n => e.GetType().GetProperty(n).GetValue(e); int st = (int)g("Start"), ln = (int)g("Length");
                    s += "MARK[" + (st >= 0 && st + ln <= txt.Length ? txt.Substring(st, ln) : "?" + st + "," + ln) + "]: " + ((string)g("Message")).Replace("\n", " / ") + "\n"; }
                return s; });
            sb.Append("=== " + snip.TrimEnd('\n').Replace("\n", " | ") + "\n" + output + (errors != "" ? "ERR: " + errors : "") + marks + "\n");
        }
        File.WriteAllText("/tmp/lang/out.txt", sb.ToString());
    }
}
