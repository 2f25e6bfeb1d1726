using System;
using System.IO;
using Xunit;

public class TurtlesTests
{
    static void T(string code)
    {
        string err;
        string o;
        try { o = Pool.Type(code, out err); } catch (Exception ex) { o = "EXC " + ex.Message; err = ""; }
        File.AppendAllText("/tmp/turtles/explore.txt", "=== " + code + "\n--- out:\n" + o + "\n--- err:\n" + err + "\n");
    }

    [Fact]
    public void Explore()
    {
        foreach (string code in File.ReadAllText("/tmp/turtles/cases.txt").Split(new[] { "\n----\n" }, StringSplitOptions.RemoveEmptyEntries))
            T(code.Trim());
    }
}
