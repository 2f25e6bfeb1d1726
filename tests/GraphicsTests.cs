// Turtle graphics typed into the window: motion, pen, colours, pixels, images, RENDER,
// world configuration, wall modes and SAVESCR, read back from the graphics pane.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class GraphicsTests
{
    /// <summary>
    /// These vectors are colours as the program prints them: red, green, blue and alpha, each on a
    /// 0–100 scale. None, all zeros, is what a cleared, untouched pixel reads back as.
    /// </summary>
    const string Red = "{100 0 0 100}", Blue = "{0 0 100 100}", Black = "{0 0 0 100}", None = "{0 0 0 0}";

    /// <summary>
    /// Turns a printed number or vector into its numbers: "{-20 50}" loses its braces and splits on
    /// spaces into -20 and 50, while a plain "90" gives one number. The invariant culture makes
    /// "3.5" parse the same under any machine locale.
    /// </summary>
    static double[] Nums(string s)
    {
        return s.Trim('{', '}', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
    }

    // compares printed numbers or {x y …} vectors within a tolerance
    static void Near(string expected, string actual, double tol = 1e-6)
    {
        // Vectors match only when they have the same count and each pair differs by at most tol.
        // For example, "{-0.7071068 0.7071068}" against a printed "{-0.70710678 0.70710678}"
        // differs by 2e-8 in each part and passes with the default 1e-6.
        double[] e = Nums(expected), a = Nums(actual);
        Assert.True(e.Length == a.Length && e.Zip(a, (x, y) => Math.Abs(x - y) <= tol).All(b => b),
                    "expected " + expected + " but was " + actual);
    }

    static void Tidy()
    {
        // Puts back the pen colour and size, the background, wrap mode, a shown turtle, pen down
        // and a clear screen. Every test calls it from finally, so the next one starts from the
        // same state even when one fails.
        Pool.Run("setpc \"defaultpen setps 1 setbg \"defaultbg wrap st pd cs");
    }


    // types code whose error cannot be placed in the editor: the program shows it in a message box,
    // which is read and closed here as a user would
    static string TypeClosingMessageBox(string code, out string boxText)
    {
        string found = null;
        bool done = false;
        // The polling runs on a second thread because the typing call occupies this one. Every 50
        // ms it searches the open forms on the UI thread for one whose type name contains
        // MessageBox, keeps its caption and closes it. The loop ends after the first such box.
        var closer = new Thread(() => {
            while (!done && found == null) {
                Pool.OnUi(() => {
                    foreach (Form f in Application.OpenForms)
                        if (f.GetType().Name.Contains("MessageBox")) {
                            found = f.Text;
                            f.Close();
                            break;
                        }
                    return 0;
                });
                Thread.Sleep(50);
            }
        });
        // As a background thread it cannot keep the test process alive.
        closer.IsBackground = true;
        closer.Start();
        string errors;
        try { Pool.Type(code, out errors); }
        finally { done = true; closer.Join(); }
        // boxText stays null when no box appeared before typing returned.
        boxText = found;
        return errors;
    }

    [Fact]
    public void MotionCommandsMoveTheTurtleAndAnswerWhereItIs()
    {
        try {
            // From home facing 0, rt 90 then bk 20 moves the turtle west, giving {-20 50}. towards
            // [10 10] is 45 and distance [3 4] is 5. arcr 90 50 ends at {50 50} facing 90; arcl
            // mirrors that to {-50 50} facing -90; arc leaves the turtle at {0 0}. The closing
            // setr 10 puts back the radius printed earlier, which the wall test reads.
            var l = Pool.Lines(
                "cs pu fd 50 rt 90 bk 20 print pos print heading lt 45 print heading\n" +
                "seth 30 print heading setheading 90 print heading\n" +
                "setx 10 sety 20 print pos setxy 5 6 print pos setpos [7 8 9] print zcor setpos [3 4] print xcor print ycor\n" +
                "home print pos print heading print towards [10 10] print distance [3 4] print (distance [0 0] [6 8])\n" +
                "arcr 90 50 print pos print heading home seth 0 arcl 90 50 print pos print heading\n" +
                "home seth 0 arc 90 50 print pos print radius setradius 30 print radius setr 10");
            string[] want = { "{-20 50}", "90", "45", "30", "90", "{10 20}", "{5 6}", "9", "3", "4",
                              "{0 0}", "0", "45", "5", "10", "{50 50}", "90", "{-50 50}", "-90", "{0 0}", "10", "30" };
            // The count is checked first, so a missing or extra print fails here instead of
            // shifting every comparison after it.
            Assert.Equal(want.Length, l.Length);
            for (int i = 0; i < want.Length; i++) Near(want[i], l[i]);
        } finally { Tidy(); }
    }

    [Fact]
    public void DirectionVectorsSteerMoveAlignAndReflect()
    {
        try {
            // setheaddir [0 1] gives heading 0. move then follows movedir [1 0] to {10 0} without
            // turning the turtle, and alignh turns it to 90. Reflecting movedir [1 1] about [1 0]
            // flips the x part and leaves a vector of length one, hence {-0.7071068 0.7071068}.
            var l = Pool.Lines(
                "cs pu seth 90 print headdir setheaddir [0 1] print heading\n" +
                "setmovedir [1 0] move 10 print pos print heading print movedir alignh print heading\n" +
                "setmovedir [1 1] reflect [1 0] print movedir");
            string[] want = { "{1 0}", "0", "{10 0}", "0", "{1 0}", "90", "{-0.7071068 0.7071068}" };
            Assert.Equal(want.Length, l.Length);
            for (int i = 0; i < want.Length; i++) Near(want[i], l[i]);

            // Errors are checked by fragment. A four-number vector is refused with a message
            // containing 2-3. A word where a vector belongs is refused as not a list or an array.
            string errors;
            Pool.Type("setheaddir [1 2 3 4]", out errors);
            Assert.Contains("2-3", errors);
            Pool.Type("print distance \"abc", out errors);
            Assert.Contains("list or an array was expected", errors);
        } finally { Tidy(); }
    }

    [Fact]
    public void PenDrawsLinesAndArcsThatPointReadsBack()
    {
        try {
            // With the pen down, fd 20 leaves red under (0,10); after pu, the next 20 steps leave
            // (0,30) empty. A pen of size 5 colours (22,20), two pixels off the line at x = 20.
            // clean wipes the drawing but leaves the turtle at {0 40}. The full circle arc 360 30
            // colours (30,0) and (0,30) while the turtle stays at {0 0}. After fd 10, cs wipes the
            // screen and sends the turtle home.
            var l = Pool.Lines(
                "cs ht setpc \"red setps 1 pd fd 20 print pointxy 0 10 print pendown?\n" +
                "pu fd 20 print pointxy 0 30 print pendown? print shown? st print shown? ht\n" +
                "setps 5 print pensize pd (line [20 0] [20 40]) print pointxy 22 20\n" +
                "setpc \"blue pu setpos [0 40] pd line [40 40] print pointxy 20 40\n" +
                "clean print pointxy 0 10 print pointxy 22 20 print pos\n" +
                "pu home pd arc 360 30 print pointxy 30 0 print pointxy 0 30 print pos\n" +
                "fd 10 cs print pointxy 0 5 print pointxy 30 0 print pos");
            Assert.Equal(new[] { Red, "True", None, "False", "False", "True", "5", Red, Blue,
                                 None, None, "{0 40}", Blue, Blue, "{0 0}", None, None, "{0 0}" }, l);
        } finally { Tidy(); }
    }

    [Fact]
    public void ColoursComeFromNamesListsAndPalettes()
    {
        try {
            // A three-number list gets alpha 100, and an unknown colour name falls back to black.
            // Palette indices start at 1: after a two-entry setpalette, setpc 2 picks the blue
            // entry. setcolor 5 on a one-entry palette leaves blue as its last entry.
            var l = Pool.Lines(
                "cs print color \"red setpc [0 50 100] print pc\n" +
                "setpc \"nosuchcolour print pencolor print item 4 color \"tan\n" +
                "setpalette [[100 0 0] [0 0 100]] print count palette setpc 2 print pc\n" +
                "setcolor 1 \"blue print color 1 setpalette \"rainbow print count palette\n" +
                "settc \"blue print tc settc \"black\n" +
                "print item 1 (palette \"blendsnow)\n" +
                "setpalette [[100 0 0]] setcolor 5 \"blue print last palette setpalette \"rainbow");
            Assert.Equal(Red, l[0]);
            // Compared within 0.5 because the stored green channel need not give back exactly 50.
            Near("{0 50 100 100}", l[1], 0.5);
            Assert.Equal(new[] { Black, "100", "2", Blue, Blue }, l.Skip(2).Take(5).ToArray());
            Assert.True(int.Parse(l[7]) > 2);   // the rainbow palette is back
            Assert.Equal(Blue, l[8]);
            Near("{0.78 10.2 95.7 100}", l[9], 0.5);
            Assert.Equal(Blue, l[10]);  // a colour set past the palette's end

            string errors;
            // A two-number list is refused with a message containing 3-4.
            Pool.Type("setpc [1 2]", out errors);
            Assert.Contains("3-4", errors);
        } finally { Tidy(); }
    }

    [Fact]
    public void BackgroundColourIsShownBehindTheDrawing()
    {
        try {
            // refresh brings the drawing to the screen before it is sampled. (-60,-60) lies far
            // from the 3-wide line up the y axis, and (0,20) is the middle of that line.
            Pool.Run("cs ht pd setbg \"yellow setpc \"blue setps 3 fd 40 refresh");
            Assert.Equal(Color.Yellow.ToArgb(), Pool.Screen(-60, -60).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Pool.Screen(0, 20).ToArgb());
        } finally { Tidy(); }
    }

    [Fact]
    public void PixelsAreSetPutAndReadBack()
    {
        try {
            // A position can be given as two numbers, as a vector, or as the turtle's own place. A
            // fifth input, as in (setpointxy 40 40 "red 50), gives the alpha. putpoint blends its
            // colour over what is already there.
            var l = Pool.Lines(
                "cs ht pu setpointxy 10 10 \"red print pointxy 10 10 setpointat [20 20] \"blue print pointat [20 20]\n" +
                "setpos [30 30] setpoint \"blue print point putpoint [100 0 0 50] print point\n" +
                "(setpointxy 40 40 \"red 50) print pointxy 40 40\n" +
                "putpointxy 50 50 \"red putpointat [60 60] \"blue print pointxy 50 50 print pointat [60 60]\n" +
                "print pointxy 5000 5000");
            Assert.Equal(new[] { Red, Blue }, l.Take(2).ToArray());
            Assert.Equal(Blue, l[2]);
            Near("{50 0 50 100}", l[3], 1);   // blended half red over blue
            Near("{100 0 0 50}", l[4], 1);    // set: replaced, alpha kept
            Near(Red, l[5], 1);
            Near(Blue, l[6], 1);
            Assert.Equal(Black, l[7]);        // outside the image

            string errors;
            // A four-number position is refused with a message containing 2-3, and a plain number
            // as not a list or an array.
            Pool.Type("setpointat [1 2 3 4] \"red", out errors);
            Assert.Contains("2-3", errors);
            Pool.Type("setpointat 5 \"red", out errors);
            Assert.Contains("list or an array was expected", errors);
        } finally { Tidy(); }
    }

    [Fact]
    public void ImagesAreCapturedStampedAndWornByTheTurtle()
    {
        try {
            // image [0 0] [3 3] includes both corners, so it is 4x4 and holds the blue pixel set
            // at (1,1). Each stamp puts that pixel one step left of the stamp point, for example
            // at (99,100) for [100 100], and leaves (100,100) empty. The named turtle images print
            // as 11x11 and 23x23.
            var l = Pool.Lines(
                "cs ht pu setpointxy 1 1 \"blue make \"grfxim image [0 0] [3 3]\n" +
                "print image? :grfxim print imagep 5 print :grfxim\n" +
                "setpos [100 100] stamp :grfxim print pointxy 99 100 print pointxy 100 100\n" +
                "stampxy 100 0 :grfxim print pointxy 99 0\n" +
                "stampat [0 100] :grfxim print pointat [-1 100]\n" +
                "setturtleimg \"red_dot print turtleimg setturtleimg :grfxim print ti setturtleimg \"default print turtleimg");
            Assert.Equal(new[] { "True", "False", "[image 4x4]", Blue, None, Blue, Blue,
                                 "[image 11x11]", "[image 4x4]", "[image 23x23]" }, l);

            string errors;
            Pool.Type("stampat [0 0] 5", out errors);
            Assert.Contains("An image was expected", errors);
            Pool.Type("setturtleimg [1 2]", out errors);
            Assert.Contains("An image was expected", errors);
        } finally { Tidy(); }
    }

    [Fact]
    public void RenderColoursEachPixelByAProcedureOfXAndY()
    {
        try {
            // The three procedures pick a colour from x alone, from the alpha (fourth item) of the
            // colour already at the pixel, or return the pixel's own colour unchanged.
            Pool.Run("to grfxrfn :x :y\nif :x > 150 [output \"red]\noutput \"blue\nend");
            Pool.Run("to grfxrfnc :x :y :c\nif (item 4 :c) > 0 [output \"red]\noutput \"blue\nend");
            Pool.Run("to grfxrfnp :x :y\noutput pointxy :x :y\nend");
            // Only the rectangle from [140 10] to [160 -10] is rendered, so (145,0) is blue,
            // (155,0) red and (170,0) stays empty. In the second run, the green pixel at (10,0)
            // has alpha above 0 and turns red, while the empty (5,0) turns blue. In the third run,
            // a blue pixel gives back blue.
            var l = Pool.Lines(
                "cs ht (render $grfxrfn 100 [140 10] [160 -10]) print pointxy 145 0 print pointxy 155 0 print pointxy 170 0\n" +
                "cs setpointxy 10 0 \"green (render $grfxrfnc 100 [0 5] [20 -5]) print pointxy 10 0 print pointxy 5 0\n" +
                "cs setpointxy 10 0 \"blue (render $grfxrfnp 100 [0 5] [20 -5]) print pointxy 10 0");
            Assert.Equal(new[] { Blue, Red, None, Red, Blue, Blue }, l);
        } finally { Tidy(); }
    }

    [Fact]
    public void RefreshOffHoldsTheScreenUntilRefreshOrSyncr()
    {
        try {
            // With the refresh setting off, drawing goes on but the screen at (50,20) stays white
            // until refresh is typed.
            Pool.Run("cs ht setbg \"white refresh setitem \"refresh :pool_cfg false\n" +
                     "pu setpos [50 0] pd setps 3 setpc \"blue fd 40");
            Assert.Equal(Color.White.ToArgb(), Pool.Screen(50, 20).ToArgb());
            Pool.Run("refresh");
            Assert.Equal(Color.Blue.ToArgb(), Pool.Screen(50, 20).ToArgb());
            // sync 10 leaves the new line off the screen, while syncr 10 brings it on.
            Pool.Run("pu setpos [80 0] pd fd 40 sync 10");
            Assert.Equal(Color.White.ToArgb(), Pool.Screen(80, 20).ToArgb());
            Pool.Run("syncr 10");
            Assert.Equal(Color.Blue.ToArgb(), Pool.Screen(80, 20).ToArgb());
        } finally { Pool.Run("setitem \"refresh :pool_cfg true"); Tidy(); }
    }

    [Fact]
    public void WorldScaleCentreAndAntialiasingChangeTheDrawing()
    {
        const string walls = "print item \"wall_left :pool_inf print item \"wall_right :pool_inf print item \"wall_top :pool_inf";
        try {
            double[] w0 = Pool.Lines(walls).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // Scaling x by 2 halves both x walls, and moving the centre up 50 raises the top wall
            // by 50. Walls at -300, 300 and 200 would become -150, 150 and 250.
            Pool.Run("setitem \"scale_x :pool_cfg 2 setitem \"center_y :pool_cfg 50");
            double[] w1 = Pool.Lines(walls).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { w0[0] / 2, w0[1] / 2, w0[2] + 50 }, w1);
            // Put back before the drawing checks, so these use the normal world.
            Pool.Run("setitem \"scale_x :pool_cfg 1 setitem \"center_y :pool_cfg 0");

            // The foreground bitmap is a private static field, reached by reflection.
            var fore = typeof(WinLogoGui.TurtleGrfx2DOutForm).Assembly.GetType("WinLogoGui.ImageLayer")
                          .GetField("foreImage", BindingFlags.NonPublic | BindingFlags.Static);
            // Counts pixels whose alpha lies strictly between 0 and 255. A red line drawn at 30
            // degrees has such partly covered pixels along its edges when antialiasing is on. The
            // scan runs on the UI thread while holding the bitmap's lock.
            Func<int> partlyCovered = () => Pool.OnUi(() => {
                var bmp = (Bitmap)fore.GetValue(null);
                int n = 0;
                lock (bmp)
                    for (int x = 0; x < bmp.Width; x++)
                        for (int y = 0; y < bmp.Height; y++) { int a = bmp.GetPixel(x, y).A; if (a > 0 && a < 255) n++; }
                return n;
            });
            Pool.Run("cs ht pd setpc \"red seth 30 fd 60 print pointxy 0 0");
            Assert.NotEqual(0, partlyCovered());
            // With antialiasing off, the same line gives only opaque or empty pixels, so the count
            // is 0.
            Pool.Run("setitem \"antialiasing :pool_cfg false cs ht pd setpc \"red seth 30 fd 60 print pointxy 0 0");
            Assert.Equal(0, partlyCovered());
        } finally {
            Pool.Run("setitem \"scale_x :pool_cfg 1 setitem \"center_y :pool_cfg 0 setitem \"antialiasing :pool_cfg true");
            Tidy();
        }
    }

    [Fact]
    public void WallModesWrapFenceBounceOrLetTheTurtleLeave()
    {
        try {
            // The walls and turtle radius are read first, so the expected positions follow the
            // actual window size.
            double right = double.Parse(Pool.Lines("print item \"wall_right :pool_inf")[0], CultureInfo.InvariantCulture);
            double left = double.Parse(Pool.Lines("print item \"wall_left :pool_inf")[0], CultureInfo.InvariantCulture);
            double r = double.Parse(Pool.Lines("print radius")[0], CultureInfo.InvariantCulture);
            // window lets the turtle reach 1000. wrap carries it across: with walls at -250 and
            // 250, fd 400 ends at 400 - 500 = -100. fence stops the turtle's centre at right - r.
            // bounce goes to that point and back, for example 2*(250 - 10) - 400 = 80, and turns
            // the turtle to -90.
            var l = Pool.Lines(
                "cs pu window seth 90 fd 1000 print xcor\n" +
                "home seth 90 wrap fd 400 print xcor\n" +
                "home seth 90 fence fd 400 print xcor\n" +
                "home seth 90 bounce fd 400 print xcor print heading\n" +
                "print item \"wall_mode :pool_inf");
            Near("1000", l[0]);
            Near((400 - (right - left)).ToString(CultureInfo.InvariantCulture), l[1]);
            Near((right - r).ToString(CultureInfo.InvariantCulture), l[2]);
            Near((2 * (right - r) - 400).ToString(CultureInfo.InvariantCulture), l[3]);
            Near("-90", l[4]);
            Assert.Equal("bounce", l[5]);
        } finally { Tidy(); }
    }

    [Fact]
    public void SaveScrWritesTheShownPictureToAFile()
    {
        // A fresh folder under the temp path keeps these files apart; finally deletes it with
        // everything in it.
        string dir = Path.Combine(Path.GetTempPath(), "grfx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            // Each path is written between bars so it reads as one word. The name "two" without an
            // extension is saved as two.png, while three.BMP keeps its name.
            Pool.Run("cs ht setbg \"white pu setpos [0 -20] pd setps 5 setpc \"red fd 40\n" +
                     "savescr \"|" + dir + "/one.png|\nsavescr \"|" + dir + "/two|\nsavescr \"|" + dir + "/three.BMP|");
            foreach (string name in new[] { "one.png", "two.png", "three.BMP" }) {   // the second save draws the same
                using (var bmp = new Bitmap(Path.Combine(dir, name))) {
                    // The origin's place in the saved image comes from the pane's own conversion
                    // to view coordinates, run on the UI thread. (2,2) is a corner pixel of the
                    // white background.
                    PointF p = Pool.OnUi(() => Pool.Graphics.ConvertToViewCor(0, 0));
                    Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel((int)p.X, (int)p.Y).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
                }
            }

            // Saving into a folder that does not exist makes the message box read "Runtime
            // error.", the typed code report errors, and no file appear.
            string box, errors = TypeClosingMessageBox("savescr \"|" + dir + "/nosuchfolder/x.png|", out box);
            Assert.Equal("Runtime error.", box);
            Assert.NotEqual("", errors);
            Assert.False(File.Exists(Path.Combine(dir, "nosuchfolder", "x.png")));
        } finally { Directory.Delete(dir, true); Tidy(); }
    }
}
