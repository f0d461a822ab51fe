/*
 * Checks the sign catalogue's ordering and reference sizes, and the outline sizes in millimetres
 * of the generated pictures. Pic looks a sign up by number and draws it at its reference size,
 * optionally as a temporary sign.
 */
using Signs.Core.Signs;
using Xunit;

namespace Signs.Tests;

public class SignCatalogTests
{
    static SignPicture Pic(string n, bool temporary = false)
    {
        var d = SignCatalog.Find(n);
        return SignCatalog.Picture(d, SignCatalog.Reference(d.Sizes), temporary);
    }

    /// <summary>
    /// Width taken from the contour's bounding box.
    /// </summary>
    static double Width(Contour c) { var b = c.Bounds(); return b.MaxX - b.MinX; }

    [Fact]
    public void LoadsEveryNumberInSortKeyOrder()
    {
        var all = SignCatalog.All.Select(s => s.Number).ToList();
        // Sorting both sides compares only which numbers are present; the next line checks the
        // actual order.
        Assert.Equal(SignCatalog.Numbers.Order(), all.Order());
        // Numeric order: an ordinal string sort would put 1.10 before 1.9 and 6.13 before 6.9.3.
        Assert.True(all.IndexOf("1.9") < all.IndexOf("1.10") && all.IndexOf("6.9.3") < all.IndexOf("6.13"));
        var groups = SignCatalog.All.Select(s => s.Group).ToList();
        // Groups must already be non-decreasing in catalogue order.
        Assert.Equal(groups.Order(), groups);
        // reference size: II, else the first size
        Assert.Equal((700.0, 700.0), (SignCatalog.Find("3.24").RefW, SignCatalog.Find("3.24").RefH));
        Assert.Equal((900.0, 1350.0), (SignCatalog.Find("5.1").RefW, SignCatalog.Find("5.1").RefH));
        Assert.Null(SignCatalog.Find("9.99"));
    }

    [Fact]
    public void PictureSizeByShape()
    {
        // triangle a = 900 with corners r = 45: a − 2(√3 − 1)r wide, a·√3/2 − r high
        var t = Pic("1.1");
        // With a = 900 and r = 45 the width is about 834.1 and the height about 734.4.
        Assert.Equal(900 - 2 * (Math.Sqrt(3) - 1) * 45, t.Width, 0.01);
        Assert.Equal(900 * Math.Sqrt(3) / 2 - 45, t.Height, 0.01);
        // circle 700 with a red ring 10 mm inside the rim, W/12 wide
        var c = Pic("3.24");
        Assert.Equal(700, c.Width, 0.01);
        Assert.Equal(700, c.Height, 0.01);
        Assert.Equal(SignColor.Red, c.Layers[^1].Color);
        // Ring contours: outer 700 − 2 × 10 = 680, inner 700 − 20 − 2 × 700/12 ≈ 563.3.
        Assert.Equal([680, 700 - 20 - 700 / 6.0], c.Layers[^1].Contours.Select(Width), (a, b) => Math.Abs(a - b) < 0.01);
        var r = Pic("5.16");
        Assert.Equal(600, r.Width, 0.01);
        Assert.Equal(900, r.Height, 0.01);
    }

    [Fact]
    public void YellowFieldOnlyForListedTemporarySign()
    {
        var y = Pic("3.24", true).Layers[0];
        Assert.Equal(SignColor.Yellow, y.Color);
        // 1 mm over the ring's inner edge: 2 × (350 − 10 − 700/12 + 1)
        Assert.Equal(2 * (341 - 700 / 12.0), Width(y.Contours[0]), 0.01);
        Assert.DoesNotContain(Pic("3.24").Layers, l => l.Color == SignColor.Yellow);
        // 3.1 as a temporary sign still gets no yellow layer, so the field depends on the number.
        Assert.DoesNotContain(Pic("3.1", true).Layers, l => l.Color == SignColor.Yellow);
    }
}
