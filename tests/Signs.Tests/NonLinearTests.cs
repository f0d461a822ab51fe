using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;
using Signs.Acad.Services;
using Signs.Core.Markings;
using Xunit;
using static Signs.Tests.MarkingTests;

namespace Signs.Tests;

public class NonLinearTests : AcadTest
{
    // The options the palette builds for a marking picked in its list (SelectedNonLinear, NLOptions).
    internal static NonLinearOptions O(string n, int variant = 0, bool fast = false)
    {
        var m = NonLinearCatalog.Find(n);
        return new NonLinearOptions
        {
            Marking = m, Variant = variant, Fast = fast, Text = m.Text, P = m.Mode == PlaceMode.Crossing ? m.PDefault : 0,
            Sign = m.Signs?.FirstOrDefault(s => s == "1.22" || s == "3.24") ?? m.Signs?.FirstOrDefault(),
        };
    }

    private static Dictionary<string, string> Attrs(ObjectId id) =>
        Get<BlockReference>(id).AttributeCollection.Select(Get<AttributeReference>).ToDictionary(a => a.Tag, a => a.TextString);

    [Fact]
    public void SymbolIsABlockNamedByItsOptions()
    {
        // the palette's default heading π/2 is the block's own
        var (id, area) = NonLinearDrawer.InsertSymbol(Doc, O("1.18"), new Point3d(5, 5, 0), Math.PI / 2);
        // shaft 0.15 × 2.95 and head 0.75 × 2.05 / 2
        Assert.Equal(0.15 * 2.95 + 0.75 * 2.05 / 2, area, 1e-6);
        var br = Get<BlockReference>(id);
        Assert.Equal(("Разметка_1.18_прямо_до60", 0.0, "Разметка_1.18"), (br.Name, br.Rotation, br.Layer));
        Assert.Equal(new Dictionary<string, string> { ["НОМЕР"] = "1.18", ["ПЛОЩАДЬ"] = "1,211" }, Attrs(id));
        Assert.Equal(new object[] { area, "шт.", 1.0, "Направления движения по полосам (прямо), разрешённая скорость 60 км/ч и менее" }, X(br)[7..11]);
        // the same options reuse the block, another variant and speed make their own
        var again = Get<BlockReference>(NonLinearDrawer.InsertSymbol(Doc, O("1.18"), Point3d.Origin, 0).id);
        Assert.Equal(br.BlockTableRecord, again.BlockTableRecord);
        Assert.Equal("Разметка_1.18_прямо направо и налево_св60", Get<BlockReference>(NonLinearDrawer.InsertSymbol(Doc, O("1.18", 6, true), Point3d.Origin, 0).id).Name);
    }

    [Fact]
    public void RoadNumberTextGoesToItsAttributeOnly()
    {
        var o = O("1.22");
        o.Text = "Р-255";
        var first = NonLinearDrawer.InsertSymbol(Doc, o, Point3d.Origin, Math.PI / 2).id;
        o.Text = "М-27";
        // the block keeps the first text; the reference shows the new one, and letters paint no area
        Assert.Equal(new Dictionary<string, string> { ["НОМЕР_ДОРОГИ"] = "М-27", ["НОМЕР"] = "1.22", ["ПЛОЩАДЬ"] = "0" },
            Attrs(NonLinearDrawer.InsertSymbol(Doc, o, Point3d.Origin, Math.PI / 2).id));
        Assert.Equal(Get<BlockReference>(first).BlockTableRecord, All<BlockReference>(Doc)[1].BlockTableRecord);
    }

    [Fact]
    public void RowAndCrossingAreHatchedWithRunningMetres()
    {
        var row = O("1.13");
        // 7 triangles 0.5 × 0.6 along 7 m, turned a quarter about (100, 50): local x 0.25…6.75, y −0.6…0
        double a = NonLinearDrawer.DrawLocal(Doc, row, NonLinearCatalog.Row(row, 7), new Point3d(100, 50, 0), Math.PI / 2, 7);
        Assert.Equal(7 * 0.15, a, 1e-6);
        var h = Assert.Single(All<Hatch>(Doc));
        Near(100, 50.25, h.GeometricExtents.MinPoint);
        Near(100.6, 56.75, h.GeometricExtents.MaxPoint);
        Assert.Equal(("Разметка_1.13", 7 * 0.15), (h.Layer, Math.Round((double)X(h)[7], 6)));
        Assert.Equal(new object[] { "п.м", 7.0, row.Marking.Name }, X(h)[8..11]);
        Assert.Equal("1.13", Assert.Single(All<DBText>(Doc)).TextString);

        var cr = O("1.14.1", 1);
        a = NonLinearDrawer.DrawLocal(Doc, cr, NonLinearCatalog.Crossing(cr, 7), Point3d.Origin, 0, 7);
        // 7 white bars 0.4 × 4 and 6 yellow fills between them; only the first hatch of a call counts the metres
        Assert.Equal(13 * 0.4 * 4, a, 1e-6);
        var hs = All<Hatch>(Doc).Skip(1).ToList();
        Assert.Equal(new[] { 11.2, 9.6 }, hs.Select(x => Math.Round((double)X(x)[7], 6)));
        Assert.Equal(new object[] { 7.0, 0.0 }, hs.Select(x => X(x)[9]));
        Assert.Equal(new short[] { 7, 2 }, hs.Select(x => x.Color.ColorIndex));
        Assert.Equal(X(hs[0])[11], X(hs[1])[11]);
        Assert.Equal("Обозначение места пешеходного перехода шириной 4 м, ширина полосы - 0,4 м, расстояние между полосами - 0,6 м, с заполнением желтого цвета", X(hs[0])[10]);
    }

    [Fact]
    public void ContourIsHatchedInsideAClosedPolylineWithAnArc()
    {
        // a 10 × 4 rectangle whose top is a half circle of radius 5
        var pl = new Polyline { Closed = true };
        foreach (var (x, y, b) in new[] { (0.0, 0.0, 0.0), (10, 0, 0), (10, 4, 1), (0, 4, 0) }) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), b, 0, 0);
        var path = NonLinearDrawer.Boundary(pl);
        // the arc in 16 chords: 16 triangles of 5² sin(π/16) / 2
        Assert.Equal(19, path.Count);
        Assert.Equal(40 + 200 * Math.Sin(Math.PI / 16), Math.Abs(Clipper.Area(path)), 6);
        var o = O("1.16.1");
        var g = NonLinearCatalog.Contour(o, path, 0);
        Assert.Equal(g.Area, NonLinearDrawer.DrawWorld(Doc, o, g, Matrix3d.Identity));
        var h = Assert.Single(All<Hatch>(Doc));
        Assert.Equal(g.Area, h.Area, 6);
        Assert.Equal(new object[] { g.Area, "м²", g.Area, o.Marking.Name }, X(h)[7..11]);
    }
}
