/*
 * Checks the non-linear marking catalogue's geometry builders (arrow symbols, rows of triangles,
 * crossing bars and clipped contours) by their bounding boxes and areas. Each test builds options
 * through O, which looks the marking up by number. It then measures the result with Clipper's
 * bounds taken over every path of every region.
 */
using Clipper2Lib;
using Signs.Core.Markings;
using Xunit;

namespace Signs.Tests;

public class NonLinearCatalogTests
{
    /// <summary>
    /// Defaults are variant 0, not fast, P of 4 and the right side, so each test overrides only
    /// what it exercises.
    /// </summary>
    static NonLinearOptions O(string n, int variant = 0, bool fast = false, double p = 4, bool left = false) =>
        new() { Marking = NonLinearCatalog.Find(n), Variant = variant, Fast = fast, P = p, Left = left };

    /// <summary>
    /// Flattens all regions into one PathsD so the box covers every coloured part together.
    /// </summary>
    static RectD B(MarkGeometry g) => Clipper.GetBounds(new PathsD(g.Regions.SelectMany(r => r.Paths)));

    // Clipper's top is the least y
    static void Box(RectD b, double x0, double y0, double x1, double y1)
    {
        Assert.Equal(x0, b.left, 1e-3); Assert.Equal(y0, b.top, 1e-3);
        Assert.Equal(x1, b.right, 1e-3); Assert.Equal(y1, b.bottom, 1e-3);
    }

    [Fact]
    public void SymbolLengthBySpeed()
    {
        // 1.18 straight: shaft 0.15 × 2.95, head 0.75 × 2.05, 5.0 long (7.5 fast)
        var a = NonLinearCatalog.Symbol(O("1.18"));
        Box(B(a), -0.375, 0, 0.375, 5.0);
        // The shaft rectangle plus half the head's base times its height: 0.4425 + 0.76875 =
        // 1.21125.
        Assert.Equal(0.15 * 2.95 + 0.75 * 2.05 / 2, a.Area, 1e-3);
        Assert.Equal(7.5, B(NonLinearCatalog.Symbol(O("1.18", fast: true))).bottom, 1e-3);
        // 1.19 from marksym.txt: 5.00 / 7.50 m long
        Assert.Equal(5.0, B(NonLinearCatalog.Symbol(O("1.19"))).Height, 1e-3);
        Assert.Equal(7.5, B(NonLinearCatalog.Symbol(O("1.19", 1, true))).Height, 1e-3);
    }

    [Fact]
    public void RowOfTriangles()
    {
        // 7 m: 7 triangles 0.50 × 0.60 every 1.00 m, centred, towards the driver
        var g = NonLinearCatalog.Row(O("1.13", left: true), 7);
        // Each triangle is 0.5 × 0.6 / 2 = 0.15, so 7 give 1.05. Centres at 0.5 … 6.5 with a half
        // base of 0.25 give the box 0.25 to 6.75.
        Assert.Equal(7 * 0.15, g.Area, 1e-6);
        Box(B(g), 0.25, 0, 6.75, 0.6);
        // Without Left the triangles are expected on the negative-y side, reaching −0.6.
        Assert.Equal(-0.6, B(NonLinearCatalog.Row(O("1.13"), 7)).top, 1e-6);
        // A length of 0.4 is expected to be rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => NonLinearCatalog.Row(O("1.13"), 0.4));
    }

    [Fact]
    public void CrossingBarsAndPRange()
    {
        // 7 m road: 7 bars 0.40 × P through 0.60, centred; yellow fills the 6 gaps
        var g = NonLinearCatalog.Crossing(O("1.14.1", 1), 7);
        // Absolute areas are summed because Clipper's signed area depends on winding. Bars: 7 ×
        // 0.4 × 4 = 11.2. Gaps: 6 × 0.4 × 4 = 9.6.
        Assert.Equal(7 * 0.4 * 4, g.Regions[0].Paths.Sum(p => Math.Abs(Clipper.Area(p))), 1e-6);
        Assert.Equal(6 * 0.4 * 4, g.Regions[1].Paths.Sum(p => Math.Abs(Clipper.Area(p))), 1e-6);
        // Seven 0.4 bars and six 0.6 gaps make 6.4, leaving 0.3 at each end of 7. The bars span
        // ±P/2 = ±2 in y.
        Box(B(g), 0.3, -2, 6.7, 2);
        // P of 6.1 on 1.14.1 and P of 5 on 1.14.2 both throw, so the accepted range of P depends
        // on the number.
        Assert.Throws<ArgumentException>(() => NonLinearCatalog.Crossing(O("1.14.1", p: 6.1), 7));
        Assert.Throws<ArgumentException>(() => NonLinearCatalog.Crossing(O("1.14.2", p: 5), 7));
    }

    [Fact]
    public void ContourClippedToBoundary()
    {
        var g = NonLinearCatalog.Contour(O("1.16.1"), Clipper.MakePath(new[] { 0.0, 0, 10, 0, 10, 4, 0, 4 }), 0);
        var b = B(g);
        // Every piece must stay inside the 10 × 4 rectangle, within 1e-6.
        Assert.True(b.left >= -1e-6 && b.top >= -1e-6 && b.right <= 10 + 1e-6 && b.bottom <= 4 + 1e-6);
        // strips 0.40 every 1.60 cover about a quarter of the 40 m²
        Assert.InRange(g.Area, 9.5, 10.5);
    }
}
