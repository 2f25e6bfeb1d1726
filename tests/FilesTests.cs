// POOL programs read and write files relative to the working folder,
// include source files relative to the code folder and the include folders.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Logos;
using Xunit;

/// <summary>
/// Checks that programs run through the Pool helper resolve data and image files against the
/// working folder, and include files against the code folder and then the configured include
/// folders. Each test goes through InFolders, which points both folders at a fresh temporary tree,
/// passes their paths to the test body, and afterwards restores the earlier settings and deletes
/// the tree. Expected error text is built by FileNotFound from the program's own message resource,
/// so the assertions follow its wording.
/// </summary>
public class FilesTests
{
    static string FileNotFound(string path)
    {
        // Reads the non-public static FileNotFound property of the internal CommonMessages type by
        // reflection; it holds a format string that takes the path as its first argument.
        var msg = typeof(Workspace).Assembly.GetType("Logos.CommonMessages")
            .GetProperty("FileNotFound", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return string.Format((string)msg, path);
    }

    /// <summary>Runs body with the working folder (pool config current_dir) and the code folder
    /// (as MainWnd sets them for a file given on the command line) in fresh temporary folders.</summary>
    static void InFolders(Action<string, string> body)
    {
        // A GUID in N form gives a new folder name on each call, so runs do not see each other's
        // files; the code folder is nested inside, so one recursive delete removes both.
        string work = Path.Combine(Path.GetTempPath(), "poolfiles-" + Guid.NewGuid().ToString("N"));
        string code = Path.Combine(work, "code");
        Directory.CreateDirectory(code);
        // The previous code folder and working folder are saved before anything changes, so the
        // finally block can put them back even if the body throws.
        string oldCodeDir = Pool.EditorTurtle.CodeDir;
        string oldDir = (string)Configuration.GetValue("CurrentDir");
        try {
            // The working folder is set through the language itself, and the bar-quoted word keeps
            // the whole path as one word; the next assert confirms that setitem reached the
            // configuration.
            Pool.Run("setitem \"current_dir :pool_cfg \"|" + work + "|");
            Assert.Equal(work, (string)Configuration.GetValue("CurrentDir"));
            Pool.EditorTurtle.CodeDir = code;
            body(work, code);
        }
        finally {
            // Settings are restored first; then the whole tree, including every file the body
            // wrote, is removed recursively.
            Configuration.SetValue(null, "CurrentDir", oldDir);
            Pool.EditorTurtle.CodeDir = oldCodeDir;
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public void ProgramWritesReadsAndIncludesInItsFolders()
    {
        InFolders((work, code) => {
            // The included file defines a variable and a procedure, and both are used after
            // include, so its definitions must join the running program.
            File.WriteAllText(Path.Combine(code, "second.lgo"), "make \"fincluded 42\nto fdouble :x\noutput :x * 2\nend\n");
            // Expected lines follow the prints in order: the list and array come back as written,
            // the line file parses back to the word a, data.txt is found in the working folder but
            // second.lgo is not because it lives in the code folder, and fdouble gives 84 from 42
            // and 8 from 4.
            Assert.Equal(new[] { "[1 2 3]", "{{1 2} {3 4}}", "a", "True", "False", "84", "8" }, Pool.Lines(
                "writedata [1 2 3] \"data.txt\n" +
                "writedata {{1 2} {3 4}} \"table.txt\n" +
                "writedata [[a b c]] \"line.txt\n" +
                "print readlist \"data.txt\n" +
                "print readarray \"table.txt\n" +
                "print first parse readfile \"line.txt\n" +
                "print file? \"data.txt\n" +
                "print filep \"second.lgo\n" +
                "include \"second.lgo\n" +
                "print fdouble :fincluded\n" +
                "print run [fdouble 4]"));
            // writedata puts each list item on its own line; carriage returns are stripped so the
            // check holds for either line ending.
            Assert.Equal("1\n2\n3\n", File.ReadAllText(Path.Combine(work, "data.txt")).Replace("\r", ""));

            string errors;
            Pool.Type("print readfile \"nosuch.txt", out errors);
            // The message carries the full path, so it shows that readfile resolved the name
            // against the working folder, while include below resolved it against the code folder.
            Assert.Contains(FileNotFound(Path.Combine(work, "nosuch.txt")), errors);
            Pool.Type("include \"nosuch.lgo", out errors);
            Assert.Contains(FileNotFound(Path.Combine(code, "nosuch.lgo")), errors);
            // Selects the first of the window's output tabs again, through the UI thread.
            Pool.OnUi(() => Pool.Field<System.Windows.Forms.TabControl>("outputTabs").SelectedIndex = 0);
        });
    }

    /// <summary>
    /// Returns the pixels as ARGB integers in row-major order at index y * width + x, with the size
    /// passed back through the out parameter; the bitmap is disposed before returning, which
    /// releases the file.
    /// </summary>
    static int[] Pixels(string file, out Size size)
    {
        using (var bmp = new Bitmap(file)) {
            size = bmp.Size;
            var px = new int[bmp.Width * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    px[y * bmp.Width + x] = bmp.GetPixel(x, y).ToArgb();
            return px;
        }
    }

    [Fact]
    public void ImagesAndScreenRoundTripThroughFiles()
    {
        InFolders((work, code) => {
            // The turtle draws a red line of pen size 5, and image captures the rectangle from
            // -20,-20 to 20,40, which is 41 by 61 pixels because both corners are included (20 +
            // 20 + 1, 40 + 20 + 1); it is written as PNG, read back, written again as TIFF and
            // JPEG, and the screen is saved too.
            Assert.Equal(new[] { "[image 41x61]", "[image 41x61]" }, Pool.Lines(
                "setitem \"antialiasing :pool_cfg \"false\n" + // opaque pixels only: libgdiplus saves premultiplied alpha as is
                "cs setpc [255 0 0] setps 5 fd 30\n" +
                "make \"fimg image [-20 -20] [20 40]\n" +
                "print :fimg\n" +
                "writeimage :fimg \"first.png\n" +
                "make \"fback readimage \"first.png\n" +
                "print :fback\n" +
                "writeimage :fback \"second.tif\n" +
                "writeimage :fback \"third.jpg\n" +
                "savescr \"screen.png\n" +
                "cs\nsetitem \"antialiasing :pool_cfg \"true"));
            Size s1, s2, s3, s4;
            int[] first = Pixels(Path.Combine(work, "first.png"), out s1);
            int[] second = Pixels(Path.Combine(work, "second.tif"), out s2);
            // The JPEG and screen files are loaded only for their sizes; JPEG is lossy, so its
            // pixels are not compared.
            Pixels(Path.Combine(work, "third.jpg"), out s3);
            Pixels(Path.Combine(work, "screen.png"), out s4);
            Assert.Equal(new Size(41, 61), s1);
            Assert.Equal(s1, s2);
            Assert.Equal(s1, s3);
            // PNG and TIFF are both lossless, so the image read back from PNG must give the same
            // pixels once saved as TIFF.
            Assert.Equal(first, second);
            Assert.Contains(Color.Red.ToArgb(), first);
            // The saved screen holds the whole drawing area, so it must be larger than the
            // captured rectangle in both directions.
            Assert.True(s4.Width > 41 && s4.Height > 61);
        });
    }

    [Fact]
    public void IncludeSearchesTheIncludeFolders()
    {
        // Includes is set through reflection on its property; the old value is saved outside
        // InFolders and put back in the inner finally.
        var includes = typeof(Configuration).GetProperty("Includes");
        var old = Configuration.Includes;
        InFolders((work, code) => {
            string lib = Path.Combine(work, "lib");
            Directory.CreateDirectory(lib);
            File.WriteAllText(Path.Combine(lib, "flib.lgo"), "make \"flibvalue 7\n");
            File.WriteAllText(Path.Combine(code, "flib.lgo"), "make \"flibvalue 8\n");
            // With lib as the only include folder, both folders hold a flib.lgo with a different
            // value, so the printed value shows which copy was read.
            includes.SetValue(null, new[] { lib });
            try {
                // 8 shows that the code folder is searched before the include folders; once that
                // copy is deleted, 7 comes from lib.
                Assert.Equal("8", Pool.Run("include \"flib.lgo print :flibvalue").Trim());
                File.Delete(Path.Combine(code, "flib.lgo"));
                Assert.Equal("7", Pool.Run("include \"flib.lgo print :flibvalue").Trim());
            }
            finally { includes.SetValue(null, old); }
        });
    }
}
