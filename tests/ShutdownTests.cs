/*
 * Puts the ShutdownTests collection behind every other collection, then checks that closing the
 * window that Pool shares across all tests leaves each turtle CLOSED. The close has to come last,
 * since every other test types into that same window.
 */
using System.Collections.Generic;
using System.Linq;
using Logos;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("ShutdownLast", "LogosTests")]

/// <summary>Runs the collection of ShutdownTests after all the others: it closes the shared window.</summary>
public class ShutdownLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
    {
        // OrderBy is stable, so the other collections keep their order and only those whose name
        // contains ShutdownTests get key 1 and move to the end.
        return collections.OrderBy(c => c.DisplayName.Contains("ShutdownTests") ? 1 : 0);
    }
}

public class ShutdownTests
{
    [Fact]
    public void ClosingTheWindowEndsEveryTurtle()
    {
        Assert.Equal(new[] { "2" }, Pool.Lines("make \"shut.t newturtle print count all"));
        // The turtles are listed before the close, so their states are checked even for turtles
        // that existed only while the window was open.
        var turtles = TurtleControl.AllTurtles().Cast<TurtleControl>().ToList();
        Pool.OnUi(() => { Pool.Window.Close(); return 0; });
        Assert.True(TurtleControl.DisposeAllRequested);
        Assert.All(turtles, t => Assert.Equal(TurtleControl.TState.CLOSED, t.State));
    }
}
