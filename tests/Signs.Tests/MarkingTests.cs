using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Acad.Services;
using Signs.Core.Markings;
using Xunit;

namespace Signs.Tests;

public class MarkingTests : AcadTest
{
    // The options the palette builds for a marking picked in its list (SelectedMarking, Options).
    internal static MarkingOptions O(string n, double w = 0, MarkStatus s = default, bool solidLeft = true)
    {
        var m = MarkingCatalog.Find(n);
        return new MarkingOptions
        {
            Status = s, Marking = m, Width = w > 0 ? w : m.Widths[0], Color = m.Colors[0], Spacing = m.SpacingDefault, SolidOnLeft = solidLeft,
            Pattern = m.Patterns.Length > 1 && m.Patterns[0].Note != null
                ? m.Patterns.FirstOrDefault(p => p.Note == "60 км/ч или менее" && p.Dash >= 3) ?? m.Patterns[0] : m.Patterns[0],
        };
    }

    internal static List<T> All<T>(Document doc) where T : DBObject
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        return ms.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }

    internal static T Get<T>(ObjectId id) where T : DBObject
    {
        using var tr = id.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    internal static object[] X(DBObject o) => o.GetXDataForApplication(MarkingDrawer.RegApp)!.AsArray().Select(v => v.Value).ToArray();

    internal static void Near(double x, double y, Point3d p) => Assert.True(p.DistanceTo(new Point3d(x, y, p.Z)) < 1e-6, p.ToString());

    private ObjectId Add(Entity e)
    {
        using var tr = Doc.Database.TransactionManager.StartTransaction();
        ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return e.ObjectId;
    }

    private ObjectId Add(params double[] xy)
    {
        var pl = new Polyline();
        for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
        return Add(pl);
    }

    private static string Linetype(Polyline p) => Get<LinetypeTableRecord>(p.LinetypeId).Name;

    [Fact]
    public void DoubleLineByTwoPoints()
    {
        var r = MarkingDrawer.Draw(Doc, O("1.9", 0.15), Point3d.Origin, new Point3d(10, 0, 0));
        // 3 + 1 over 10 m paints 2·3 + 2 = 8 m of each line
        Assert.Equal((2, 10.0), (r.Count, r.Length));
        Assert.Equal(2 * 8 * 0.15, r.Area, 1e-9);
        var pls = All<Polyline>(Doc);
        // centres (0.15 + 0.10) / 2 to the left, then to the right of the direction
        Assert.Equal(new[] { 0.125, -0.125 }, pls.Select(p => Math.Round(p.GetPoint2dAt(0).Y, 9)));
        Assert.All(pls, p => Assert.Equal((0.15, "Разметка_1.9", "CK_Ш3_Р1"), (p.ConstantWidth, p.Layer, Linetype(p))));
        var x = X(pls[0]);
        Assert.Equal(new object[] { MarkingDrawer.RegApp, "1.9", "белый", 0.15, 3.0, 1.0, (short)0, 8 * 0.15, (short)2, 10.0 }, x[..10]);
        Assert.Equal(x[10], X(pls[1])[10]);
        var t = Assert.Single(All<DBText>(Doc));
        Assert.Equal("1.9 (10)", t.TextString);
        // past the outer edge 0.125 + 0.075 by 0.4 of the 1 m label height
        Near(5, 0.6, t.AlignmentPoint);
        Assert.Equal(new object[] { MarkingDrawer.RegApp, "LABEL", x[10], pls[0].Handle.ToString() }, X(t)[..4]);
        // points apart only in height have no direction on the plan
        Assert.Throws<UserException>(() => MarkingDrawer.Draw(Doc, O("1.1"), Point3d.Origin, new Point3d(0, 0, 3)));
        Assert.Equal(2, All<Polyline>(Doc).Count);
    }

    [Fact]
    public void StatusSetsLayerColourAndSolidSideSetsLinetype()
    {
        MarkingDrawer.Draw(Doc, O("1.11", s: MarkStatus.Temporary), Point3d.Origin, new Point3d(10, 0, 0));
        MarkingDrawer.Draw(Doc, O("1.11", s: MarkStatus.Existing, solidLeft: false), Point3d.Origin, new Point3d(10, 0, 0));
        MarkingDrawer.Draw(Doc, O("1.4", s: MarkStatus.Temporary), Point3d.Origin, new Point3d(10, 0, 0));
        var pls = All<Polyline>(Doc);
        Assert.Equal(new[] { "Continuous", "CK_Ш3_Р1", "CK_Ш3_Р1", "Continuous", "Continuous" }, pls.Select(Linetype));
        // temporary paint is orange except for the numbers that keep theirs; existing is grey
        Assert.Equal(new short[] { 30, 30, 8, 8, 2 }, pls.Select(p => p.Color.ColorIndex));
        Assert.Equal(new[] { "оранжевый", "оранжевый", "белый", "белый", "жёлтый" }, pls.Select(p => X(p)[2]));
        Assert.Equal(new[] { "Времен_Разметка_1.11", "Сущ_Разметка_1.11", "Времен_Разметка_1.4" }, pls.Select(p => p.Layer).Distinct());
        var lt = Get<LinetypeTableRecord>(pls[1].LinetypeId);
        Assert.Equal((4.0, 3.0, -1.0), (lt.PatternLength, lt.DashLengthAt(0), lt.DashLengthAt(1)));
    }

    [Fact]
    public void AlongPolylineReusesItForOneLineAndOffsetsTwo()
    {
        var src = Add(0, 0, 10, 0, 10, 10);
        var r = MarkingDrawer.DrawAlong(Doc, O("1.1"), src);
        var pl = Assert.Single(All<Polyline>(Doc));
        Assert.Equal(src, pl.ObjectId);
        Assert.Equal((1, 20.0, 0.1, "Разметка_1.1"), (r.Count, r.Length, pl.ConstantWidth, pl.Layer));
        Assert.Equal(20 * 0.1, r.Area, 1e-9);
        Assert.Equal("1.1 (20)", Assert.Single(All<DBText>(Doc)).TextString);

        src = Add(0, 0, 10, 0, 10, 10);
        r = MarkingDrawer.DrawAlong(Doc, O("1.3", 0.15), src);
        Assert.True(src.IsErased);
        var two = All<Polyline>(Doc).Skip(1).ToList();
        // ±0.125: 2 · 9.875 inside (left), 2 · 10.125 outside, each its own length
        Near(0, 0.125, two[0].GetPointAtParameter(0));
        Assert.Equal(new[] { 19.75, 20.25 }, two.Select(p => Math.Round((double)X(p)[9], 9)));
        Assert.Equal(40 * 0.15, r.Area, 1e-9);

        // the label stands as far from the picked line as Draw puts it from its centre line
        MarkingDrawer.DrawAlong(Doc, O("1.3", 0.15), Add(0, 20, 10, 20));
        Near(5, 20.6, All<DBText>(Doc).Last().AlignmentPoint);
    }

    [Fact]
    public void LineSourceIsReplacedAndAMarkingIsRefused()
    {
        var ln = Add(new Line(Point3d.Origin, new Point3d(10, 0, 0)));
        var r = MarkingDrawer.DrawAlong(Doc, O("1.25"), ln);
        Assert.True(ln.IsErased);
        var pls = All<Polyline>(Doc);
        // chequered squares: the right half starts one dash (0.4) later
        Near(0, 0.2, pls[0].GetPointAtParameter(0));
        Near(0.4, -0.2, pls[1].GetPointAtParameter(0));
        // 0.4 + 0.4 paints 12 · 0.4 + 0.4 of 10 m and 12 · 0.4 of 9.6 m
        Assert.Equal((5.2 + 4.8) * 0.4, r.Area, 1e-9);
        var ex = Assert.Throws<UserException>(() => MarkingDrawer.DrawAlong(Doc, O("1.1"), pls[0].ObjectId));
        Assert.Contains("уже разметка", ex.Message);
        Assert.Equal(2, All<Polyline>(Doc).Count);
    }

    [Fact]
    public void StretchedLineUpdatesLengthAreaAndLabelWhenTheCommandEnds()
    {
        // right to left: the first line lies below, the label above, reading left to right
        MarkingDrawer.Draw(Doc, O("1.9", 0.15), new Point3d(10, 0, 0), Point3d.Origin);
        var pls = All<Polyline>(Doc);
        Host.RunCommand("STRETCH", () =>
        {
            using var tr = Doc.Database.TransactionManager.StartTransaction();
            foreach (var p in pls) ((Polyline)tr.GetObject(p.ObjectId, OpenMode.ForWrite)).SetPointAt(0, new Point2d(20, p.GetPoint2dAt(0).Y));
            tr.Commit();
        });
        // 20 m of 3 + 1 paints 15 m
        Assert.All(pls, p => Assert.Equal((15 * 0.15, 20.0), ((double)X(p)[7], (double)X(p)[9])));
        var t = Assert.Single(All<DBText>(Doc));
        Assert.Equal(("1.9 (20)", 0.0), (t.TextString, t.Rotation));
        Near(10, 0.6, t.AlignmentPoint);
    }
}
