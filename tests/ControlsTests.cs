using System;
using System.Linq;
using System.Windows.Forms;
using WinLogoGui;
using Xunit;

public class ControlsTests
{
    static string Out { get { return Pool.OnUi(() => Pool.Field<TextBox>("txtOutForm").Text); } }
    static string Err { get { return Pool.OnUi(() => Pool.Field<TextBox>("errOutForm").Text); } }

    static string After(Action fire)
    {
        int t0 = Out.Length, e0 = Err.Length;
        Pool.OnUi(() => { fire(); return 0; });
        System.Threading.Thread.Sleep(1500);
        return Out.Substring(t0) + "|ERR:" + Err.Substring(e0);
    }

    [Fact]
    public void Explore()
    {
        string errors;
        string o = Pool.Type(@"make ""cx_s (slider ""Speed [10 160] [0 10 1] 5)
print getvalue :cx_s
setonchange :cx_s [print (se ""slide :new :old)]
make ""cx_b button ""Press [10 10]
setonclick :cx_b [print se ""clicked gettext :sender]
make ""cx_t textbox ""abc [10 80 120 22]
setonchange :cx_t [print (se ""text :new :old)]
make ""cx_c checkbox ""Check [10 120]
setonchange :cx_c [print (se ""check :new :old)]
make ""cx_v listview ""Colors [red green blue] [200 10 120 100]
setonchange :cx_v [print (se ""list :new :old)]
make ""cx_l label ""Hello [10 50]
print gettext :cx_l
setonclick :cx_l [print ""labelclick]", out errors);
        var s = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoSlider>().Last());
        var b = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoButton>().Last());
        var t = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoTextBox>().Last());
        var c = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoChkBox>().Last());
        var v = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoListView>().Last());
        var l = Pool.OnUi(() => Pool.Graphics.Controls.OfType<LogoLabel>().Last());
        var lb = Pool.OnUi(() => v.Controls.OfType<ListBox>().Single());
        string r = o + "|" + errors + "\n";
        r += "S:" + After(() => s.Value = 9) + "\n";
        r += "B:" + After(() => b.PerformClick()) + "\n";
        r += "T:" + After(() => { t.Focus(); t.Text = "xyz"; typeof(Control).GetMethod("OnKeyUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(t, new object[] { new KeyEventArgs(Keys.Return) }); }) + "\n";
        r += "C:" + After(() => c.Checked = true) + "\n";
        r += "V:" + After(() => lb.SelectedIndex = 1) + "\n";
        r += "L:" + After(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(l, new object[] { EventArgs.Empty })) + "\n";
        r += Pool.Type(@"print getvalue :cx_s
setvalue :cx_s 3
print getvalue :cx_s
print gettext :cx_t
settext :cx_t ""qq
print getvalue :cx_t
print checked? :cx_c
setvalue :cx_c ""false
print checked? :cx_c
print getvalue :cx_v
setvalue :cx_v 3
print getvalue :cx_v
setvalue :cx_s ""abc
setvalue :cx_c 5
setvalue :cx_v 1.5", out errors) + "|" + errors;
        System.Threading.Thread.Sleep(1500);
        System.IO.File.WriteAllText("/tmp/ctrls/explore.txt", r + "\nALLOUT\n" + Out + "\nALLERR\n" + Err);
    }
}
