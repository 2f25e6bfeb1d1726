/*
 * Drives the editor as a user does. Each test types lines through Pool and checks the output, the
 * Errors tab or the marks in the editor. The last test sends a real click and Ctrl+V through the
 * xdotool program.
 */
using System;
using Xunit;

public class WindowTests
{
    [Fact]
    public void EnterRunsALineAndPrints()
    {
        // 3 + 4 * 2 gives 11, because multiplication binds tighter than addition.
        Assert.Equal(new[] { "hello", "11" }, Pool.Lines("print \"hello\nprint 3 + 4 * 2"));
    }

    [Fact]
    public void RunTimeErrorGoesToTheErrorsTab()
    {
        string errors;
        Pool.Type("print :nosuchvariable", out errors);
        Assert.Contains("nosuchvariable", errors);
        // A run-time error switches the output tabs to Errors. The next line selects the first tab
        // again so that later tests start from it.
        Assert.Equal("Errors", Pool.OnUi(() => Pool.Field<System.Windows.Forms.TabControl>("outputTabs").SelectedTab.Text));
        Pool.OnUi(() => Pool.Field<System.Windows.Forms.TabControl>("outputTabs").SelectedIndex = 0);
    }

    [Fact]
    public void CompileErrorIsMarkedInTheEditor()
    {
        string errors;
        // A compile error prints nothing and is only marked in the editor, and Pool.Type reports
        // the mark with the 'mark: ' prefix.
        Assert.Equal("", Pool.Type("print 2 nosuchprocedure", out errors));
        Assert.StartsWith("mark: ", errors);
    }

    [Fact]
    public void CtrlVPastesTheClipboardText()
    {
        var at = Pool.OnUi(() => {
            System.Windows.Forms.Clipboard.SetText("print \"pasted");
            return Pool.Editor.PointToScreen(new System.Drawing.Point(40, Pool.Editor.Height - 10));
        });
        // a click at the end of the editor and Ctrl+V, as the user does
        System.Diagnostics.Process.Start("xdotool", "mousemove " + at.X + " " + at.Y + " click 1 key ctrl+v").WaitForExit();
        // Up to 100 checks, 50 ms apart (about 5 seconds), for the pasted text to reach the end of
        // the editor.
        for (int i = 0; i < 100 && !Pool.OnUi(() => Pool.Editor.Text).EndsWith("pasted"); i++)
            System.Threading.Thread.Sleep(50);
        // Typing an empty line only sends Enter, which runs the pasted line already in the editor.
        Assert.Equal(new[] { "pasted" }, Pool.Lines(""));
    }
}
