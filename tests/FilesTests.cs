using System;
using System.IO;
using Xunit;

public class FilesTests
{
    [Fact]
    public void Explore()
    {
        string dir = Path.Combine(Path.GetTempPath(), "files-w");
        Directory.CreateDirectory(dir);
        string err;
        File.WriteAllText(Path.Combine(dir, "second.lgo"), "make \"incvalue 42\nto incproc :x\noutput :x * 2\nend\n");
        var tc = typeof(WinLogoGui.TurtleCodeInput).GetField("tCtrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Console.WriteLine("tCtrl field: " + (tc != null));
        foreach (var c in new[]{
           "print :pool_cfg",
           "setitem \"current_dir :pool_cfg \"|" + dir + "|",
           "print item \"current_dir :pool_cfg",
           "setitem \"current_dir :pool_cfg \"|/nonexistent/x|",
           "print item \"current_dir :pool_cfg",
           "setitem \"max_fps :pool_cfg 500",
           "print item \"max_fps :pool_cfg",
           "setitem \"max_fps :pool_cfg 40",
           "setitem \"origin :pool_cfg 7",
           "print item \"origin :pool_cfg",
           "setitem \"scale_x :pool_cfg 0",
           "print item \"scale_x :pool_cfg",
           "setitem \"scale_x :pool_cfg 1",
           "setitem \"expr_break :pool_cfg \"false",
           "print item \"expr_break :pool_cfg",
           "setitem \"expr_break :pool_cfg \"true",
           "print (item \"screen_width :sys_inf) + (item \"image_width :pool_inf)",
           "cs setpc [255 0 0] setps 5 fd 30",
           "make \"img1 image [-20 -20] [20 40]",
           "print :img1",
           "writeimage :img1 \"a.png",
           "make \"img2 readimage \"a.png",
           "print :img2",
           "writeimage :img2 \"b.jpg",
           "writeimage :img2 \"b.tif",
           "print :img2",
           "savescr \"scr.png",
           "writedata {1 2 3} \"arr.txt",
           "print readarray \"arr.txt",
           "writedata [[1 2] [3 4]] \"l2.txt",
           "print readlist \"l2.txt",
           "print readarray \"l2.txt",
           "print parse \"|a b c|",
           "run parse \"|print 5|",
           "include \"second.lgo",
           "print :incvalue",
           "print readimage \"nope.png",
           "include \"nope.lgo",
          })
          Console.WriteLine("C: " + c + " => " + Pool.Type(c, out err) + "|" + err);
        foreach (var f in Directory.GetFiles(dir)) Console.WriteLine("F " + f + " " + new FileInfo(f).Length);
        Console.WriteLine("cwd " + Environment.CurrentDirectory);
    }
}
