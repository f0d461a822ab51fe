using Signs.Core.Markings;
using Xunit;

namespace Signs.Tests;

public class MarkingCatalogTests
{
    static List<MarkingLine> Lines(string n, double width, double? spacing = null, bool solidOnLeft = true)
    {
        var m = MarkingCatalog.Find(n);
        return MarkingCatalog.Lines(new MarkingOptions { Marking = m, Width = width, Spacing = spacing, Pattern = m.Patterns[0], SolidOnLeft = solidOnLeft });
    }

    static void Near(double[] expected, IEnumerable<double> actual) =>
        Assert.Equal(expected, actual, (a, b) => Math.Abs(a - b) < 1e-9);

    [Fact]
    public void OffsetsByLayout()
    {
        Near([0], Lines("1.1", 0.1).Select(l => l.Offset));
        // double: inner edges c = 0.10 apart; pair: outer edges P = 4 apart
        Near([0.125, -0.125], Lines("1.3", 0.15).Select(l => l.Offset));
        Near([1.9, -1.9], Lines("1.14.3", 0.2, 4).Select(l => l.Offset));
        // checker: two half-width rows, the second shifted by one square
        var ch = Lines("1.25", 0.4);
        Near([0.2, -0.2], ch.Select(l => l.Offset));
        Near([0, 0.4], ch.Select(l => l.Shift));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SolidSideOf111(bool left)
    {
        var lines = Lines("1.11", 0.1, solidOnLeft: left);
        Assert.Equal(left, lines.Single(l => l.Pattern.Solid).Offset > 0);
        Assert.Equal(3, lines.Single(l => !l.Pattern.Solid).Pattern.Dash);
    }

    [Fact]
    public void SpacingOutOfRange()
    {
        Assert.Equal(2, Lines("1.3", 0.1, 0.18).Count);
        Assert.Throws<ArgumentException>(() => Lines("1.3", 0.1, 0.2));
        Assert.Contains("и более", Assert.Throws<ArgumentException>(() => Lines("1.15", 0.4, 1.5)).Message);
    }

    [Fact]
    public void PaintedLengthAndArea()
    {
        var p = new DashPattern { Dash = 3, Gap = 1 };
        Assert.Equal(8, MarkingCatalog.PaintedLength(10, p), 9);        // 3 + 3 + 2
        Assert.Equal(7, MarkingCatalog.PaintedLength(10, p, true), 9);  // gap 1, then 3 + 3 + 1
        // 1.11 over 100 m, 0.1 wide: solid 100 m + dashed 3:1 75 m
        Assert.Equal(17.5, MarkingCatalog.Area(100, Lines("1.11", 0.1)), 9);
    }
}
