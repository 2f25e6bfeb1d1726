/*
 * Run short POOL programs through Pool and compare the printed lines. They check that names from
 * each table are recognised, that procedures may call one another before they are defined, that a
 * body with an error leaves no procedure behind, and that drawing is finished before a pixel is
 * read back.
 */
using System;
using Xunit;

public class CoreTests
{
    [Fact]
    public void NamesOfEveryTableAreRecognised()
    {
        // a keyword (repeat), turtle commands (cs, fd, ycor, setpencolor, pencolor), math names (sqrt, pi), a colour name (red)
        Assert.Equal(new[] { "20", "4", "3.14159265358979", "{100 0 0 100}" },
            Pool.Lines("cs repeat 2 [fd 10] print ycor print sqrt 16 print pi setpencolor \"red print pencolor cs"));
    }

    [Fact]
    public void ProceduresOfOneInputMayCallEachOther()
    {
        // Mutual recursion traced: odd 7, even 6, odd 5, even 4, odd 3, even 2, odd 1, even 0,
        // which outputs true.
        Assert.Equal(new[] { "42", "5", "true" }, Pool.Lines(
            "to core.fw1\noutput core.fw2 + 1\nend\nto core.fw2\noutput 41\nend\nprint core.fw1\n" +
            "to core.ua\nuse core.ub\nprint :core.ubv\nend\nto core.ub\nmake \"core.ubv 5\nend\ncore.ua\n" +
            "to core.even :n\nif :n = 0 [output \"true]\noutput core.odd :n - 1\nend\n" +
            "to core.odd :n\nif :n = 0 [output \"false]\noutput core.even :n - 1\nend\nprint core.odd 7", true));
    }

    [Fact]
    public void ProcedureWhoseBodyFailsIsNotDefined()
    {
        string errors;
        // The incomplete expression 1 + reports an error text that contains "mark: ".
        Pool.Type("to core.bad\noutput 1 +\nend", out errors);
        Assert.Contains("mark: ", errors);
        Assert.Equal(new[] { "False" }, Pool.Lines("print defined? \"core.bad"));
    }

    [Fact]
    public void DrawingIsDoneBeforeAPixelIsReadBack()
    {
        // The red line runs from (0, 0) to (0, 40), so the pixel at (0, 20) is red and the pixel
        // at (30, 20) is not.
        string[] lines = Pool.Lines("cs pd setpencolor \"red fd 40 print pointxy 0 20 print pointxy 30 20 cs");
        Assert.Equal("{100 0 0 100}", lines[0]);
        Assert.NotEqual(lines[0], lines[1]);
    }
}
