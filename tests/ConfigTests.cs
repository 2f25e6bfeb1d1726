// POOL programs read sys_inf / pool_inf, set the pool configuration (pool_cfg),
// and persistent settings survive Configuration.SaveAndClose (Settings, Mono's user.config).
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Logos;
using Configuration = Logos.Configuration;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void ProgramReadsSystemAndPoolInfoAsNumbers()
    {
        // The pane width read here is the reference for the image width the program prints below.
        int width = Pool.OnUi(() => Pool.Graphics.Width);
        string[] lines = Pool.Lines(
            "print item \"gui_name :sys_inf\n" +
            "print (item \"screen_width :sys_inf) + (item \"screen_height :sys_inf) * 0\n" +
            "print (item \"image_width :pool_inf) - (item \"image_height :pool_inf) * 0\n" +
            "print (item \"dip_x :sys_inf) * (item \"dip_y :sys_inf)\n" +
            "print item \"turtles_count :pool_inf\n" +
            "print item \"current_dir :pool_cfg\n" +
            "print (item \"wall_right :pool_inf) - (item \"wall_left :pool_inf)");
        Assert.Equal("winforms", lines[0]);
        // The second line adds screen_height times 0, so it equals the screen width only if both
        // items come back as numbers that arithmetic accepts.
        Assert.Equal(Screen.PrimaryScreen.Bounds.Width.ToString(), lines[1]);
        int imageWidth = int.Parse(lines[2]);
        // The image may be up to 4 pixels narrower than the pane: a pane 800 wide allows 796 to
        // 800.
        Assert.InRange(imageWidth, width - 4, width);
        Assert.Equal("1", lines[3]);
        // Only the first turtle exists when this runs, so the count is 1.
        Assert.Equal("1", lines[4]);
        Assert.Equal((string)Configuration.GetValue("CurrentDir"), lines[5]);
        // The distance between the right and left walls must be within 2 of the image width, e.g.
        // 794 to 796 for an image 796 wide.
        Assert.InRange(double.Parse(lines[6]), imageWidth - 2, imageWidth);
    }

    [Fact]
    public void ProgramSetsConfigurationAndReadsItBack()
    {
        try {
            // The program sets origin 0 and then reads item 0 of [a b] in the same run, which
            // gives a, so the new origin takes effect at once. Expr_break was set from the word
            // false but is read back as the boolean False.
            Assert.Equal(new[] { "0", "False", "2", "a" }, Pool.Lines(
                "setitem \"origin :pool_cfg 0\n" +
                "setitem \"expr_break :pool_cfg \"false\n" +
                "setitem \"scale_x :pool_cfg 2\n" +
                "print item \"origin :pool_cfg\n" +
                "print item \"expr_break :pool_cfg\n" +
                "print item \"scale_x :pool_cfg\n" +
                "print item 0 [a b]"));
            // The values set from the program must show up in Configuration, where scale_x is
            // stored as GrfxScaleX.
            Assert.Equal(0, Configuration.DefOriginValue);
            Assert.False(Configuration.DetectExprBreak);
            Assert.Equal(2.0, (double)Configuration.GetValue("GrfxScaleX"));

            // and the other way: a configuration change is what the program reads
            Configuration.SetValue(null, "TargetFps", 25);
            // The C# key TargetFps is what the program reads as max_fps.
            Assert.Equal("25", Pool.Run("print item \"max_fps :pool_cfg").Trim());
        }
        finally {
            // Runs even when an assertion fails, putting back origin 1, expression-break detection
            // on, scale 1 and 40 frames per second, so later tests start from those values.
            Pool.Run("setitem \"origin :pool_cfg 1\nsetitem \"expr_break :pool_cfg \"true\nsetitem \"scale_x :pool_cfg 1\nsetitem \"max_fps :pool_cfg 40");
        }
        // Checks that the restoring program really changed Configuration.
        Assert.Equal(1, Configuration.DefOriginValue);
        Assert.Equal(40, (int)Configuration.GetValue("TargetFps"));
    }

    [Fact]
    public void OutOfRangeIsLimitedAndInvalidFolderRefused()
    {
        Assert.NotNull(Pool.Window); // the Workspace has set CurrentDir
        string oldDir = (string)Configuration.GetValue("CurrentDir");
        // A fresh GUID makes the folder new, so its "-missing" twin cannot exist and must be
        // refused.
        string dir = Path.Combine(Path.GetTempPath(), "poolcfg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            // Each setting is limited: max_fps 500 is read back as 100, origin 7 as 1 and scale_y
            // 0 as 1E-28. The missing folder is refused, so current_dir keeps the folder set just
            // before it.
            Assert.Equal(new[] { "100", "1", "1E-28", dir }, Pool.Lines(
                "setitem \"max_fps :pool_cfg 500\n" +
                "setitem \"origin :pool_cfg 7\n" +
                "setitem \"scale_y :pool_cfg 0\n" +
                "setitem \"current_dir :pool_cfg \"|" + dir + "|\n" +
                "setitem \"current_dir :pool_cfg \"|" + dir + "-missing|\n" +
                "print item \"max_fps :pool_cfg\n" +
                "print item \"origin :pool_cfg\n" +
                "print item \"scale_y :pool_cfg\n" +
                "print item \"current_dir :pool_cfg"));
            Assert.Equal(100, (int)Configuration.GetValue("TargetFps"));
            Assert.Equal(dir, (string)Configuration.GetValue("CurrentDir"));
        }
        finally {
            // Configuration must stop pointing at the temporary folder before the folder is
            // deleted.
            Pool.Run("setitem \"max_fps :pool_cfg 40\nsetitem \"scale_y :pool_cfg 1");
            Configuration.SetValue(null, "CurrentDir", oldDir);
            Directory.Delete(dir);
        }
    }

    static object Settings
    {
        get {
            // Reads the static Default property of Logos.Properties.Settings by reflection,
            // because the tests cannot name that type directly.
            return typeof(Configuration).Assembly.GetType("Logos.Properties.Settings")
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }
    }

    static string Saved(string name)
    {
        // Uses the settings indexer by key, which gives the stored text and not the in-memory
        // Configuration value.
        var item = Settings.GetType().GetProperty("Item", new[] { typeof(string) });
        return ((CfgString)item.GetValue(Settings, new object[] { name })).Value;
    }

    /// <summary>As at the next start: the Configuration singleton is built again from Settings read from disk.</summary>
    static void Reopen()
    {
        Settings.GetType().GetMethod("Reload").Invoke(Settings, null);
        // Replaces the private static singleton field with an instance built by the non-public
        // constructor, so the next Configuration call reads the reloaded settings.
        typeof(Configuration).GetField("singleton", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, Activator.CreateInstance(typeof(Configuration), true));
    }

    [Fact]
    public void ChangedSettingPersistsAcrossSaveAndClose()
    {
        Assert.NotNull(Pool.Window);
        int old = (int)Configuration.GetValue("TargetFps");
        try {
            Pool.Run("setitem \"max_fps :pool_cfg 37");
            Configuration.SaveAndClose();                   // as the window does when it closes
            Configuration.SetValue(null, "TargetFps", old); // forget it in memory
            Reopen();
            // The stored text is 37 although memory was set back to the old value, so SaveAndClose
            // wrote the program's value.
            Assert.Equal("37", Saved("TargetFps"));
            Assert.Equal(37, (int)Configuration.GetValue("TargetFps"));
            Assert.Equal("37", Pool.Run("print item \"max_fps :pool_cfg").Trim());
        }
        finally {
            // Saves the old value again so that later runs do not start at 37.
            Configuration.SetValue(null, "TargetFps", old);
            Configuration.SaveAndClose();
            Reopen();
        }
        // Checks the restore reached storage.
        Assert.Equal(old.ToString(), Saved("TargetFps"));
    }
}
