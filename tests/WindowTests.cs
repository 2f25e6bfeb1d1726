using System;
using Xunit;

public class WindowTests
{
    [Fact]
    public void EnterRunsALineAndPrints()
    {
        Assert.Equal(new[] { "hello", "11" }, Pool.Lines("print \"hello\nprint 3 + 4 * 2"));
    }

    [Fact]
    public void RunTimeErrorGoesToTheErrorsTab()
    {
        string errors;
        Pool.Type("print :nosuchvariable", out errors);
        Assert.Contains("nosuchvariable", errors);
        Assert.Equal("Errors", Pool.OnUi(() => Pool.Field<System.Windows.Forms.TabControl>("outputTabs").SelectedTab.Text));
        Pool.OnUi(() => Pool.Field<System.Windows.Forms.TabControl>("outputTabs").SelectedIndex = 0);
    }

    [Fact]
    public void CompileErrorIsMarkedInTheEditor()
    {
        string errors;
        Assert.Equal("", Pool.Type("print 2 nosuchprocedure", out errors));
        Assert.StartsWith("mark: ", errors);
    }
}
