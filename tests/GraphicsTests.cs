using System;
using System.IO;
using Xunit;

public class GraphicsTests
{
    [Fact]
    public void Explore()
    {
        var parts = File.ReadAllText("/tmp/grfx/snip.txt").Replace("\r", "").Split(new[] { "----\n" }, StringSplitOptions.RemoveEmptyEntries);
        using (var w = new StreamWriter("/tmp/grfx/explore.out")) {
            foreach (var p in parts) {
                string err;
                string o;
                try { o = Pool.Type(p.TrimEnd('\n'), out err); } catch (Exception ex) { o = ""; err = "EXC " + ex; }
                w.WriteLine(">>> " + p.TrimEnd('\n').Replace("\n", "\n    "));
                w.WriteLine("OUT: " + o.Replace("\n", "\n     "));
                if (err != "") w.WriteLine("ERR: " + err.Replace("\n", "\n     "));
                w.Flush();
            }
        }
    }
}
