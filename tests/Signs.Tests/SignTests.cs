/*
 * Checks how a single sign is inserted into the drawing: the block made for each number and size,
 * its parts and attributes, the layer and colour chosen by status, and the scale. D, S and the
 * Get, ModelSpace and Near helpers are shared with other test classes through static using.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Acad.Services;
using Signs.Core.Signs;
using Xunit;

namespace Signs.Tests;

public class SignTests : AcadTest
{
    // 3.24: a red ring, sizes I–IV; the reference size II is 700 mm.
    internal static readonly SignDef D = SignCatalog.Find("3.24");
    internal static readonly SignSize S = SignCatalog.Reference(D.Sizes);

    internal static T Get<T>(ObjectId id) where T : DBObject
    {
        // Each call opens its own transaction, so callers need none of their own.
        using var t = id.Database.TransactionManager.StartOpenCloseTransaction();
        return (T)t.GetObject(id, OpenMode.ForRead);
    }

    internal static List<ObjectId> ModelSpace(Document doc) =>
        Get<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database)).ToList();

    /// <summary>
    /// Points are equal within 1e-9 drawing units, and a failure shows both of them.
    /// </summary>
    internal static void Near(Point3d e, Point3d a) => Assert.True(e.DistanceTo(a) < 1e-9, $"{e} ≠ {a}");

    private static Dictionary<string, AttributeReference> Attrs(BlockReference br) =>
        br.AttributeCollection.Select(Get<AttributeReference>).ToDictionary(a => a.Tag);

    /// <summary>
    /// Entities of the block definition, in the order the block holds them.
    /// </summary>
    private static List<Entity> Parts(BlockReference br) => Get<BlockTableRecord>(br.BlockTableRecord).Select(Get<Entity>).ToList();

    [Fact]
    public void InsertMakesBlockOnceAndFilledReferenceOnGroupLayer()
    {
        var br = Get<BlockReference>(SignDrawer.Insert(Doc, D, S, SignMount.Post, new Point3d(10, 20, 0), 0));
        Assert.Equal("Знак_3.24_II", br.Name);
        var parts = Parts(br);
        // The wipeout is expected to be the block's first entity.
        Assert.IsType<Wipeout>(parts[0]);
        Assert.Equal(8, parts.OfType<Polyline>().Single().Color.ColorIndex);
        Assert.Equal(["НОМЕР", "ТИПОРАЗМЕР", "КРЕПЛЕНИЕ"], parts.OfType<AttributeDefinition>().Select(a => a.Tag));
        Assert.Equal("Знак_3.24", br.Layer);
        Assert.Equal(1, Get<LayerTableRecord>(br.LayerId).Color.ColorIndex);
        // Scale 5 turns the 700 mm sign into the 3.5 m mentioned below.
        Assert.Equal(5, br.ScaleFactors.X);
        var a = Attrs(br);
        Assert.Equal(("3.24", "II", "на стойке"), (a["НОМЕР"].TextString, a["ТИПОРАЗМЕР"].TextString, a["КРЕПЛЕНИЕ"].TextString));
        // The number: 2 mm at 1:500 high, 0.4 of that right of the 3.5 m sign, at its mid height.
        Assert.Equal(1, a["НОМЕР"].Height, 9);
        // x = 10 + 1.75 + 0.4 and y = 20 + 1.75, so the insertion point is the sign's bottom
        // centre.
        Near(new Point3d(10 + 1.75 + 0.4, 20 + 1.75, 0), a["НОМЕР"].AlignmentPoint);

        var blocks = Get<BlockTable>(Doc.Database.BlockTableId).Count();
        // A second insert with another mount reuses the block definition; only the mount attribute
        // differs.
        var again = Get<BlockReference>(SignDrawer.Insert(Doc, D, S, SignMount.Facade, new Point3d(30, 20, 0), 0));
        Assert.Equal(br.BlockTableRecord, again.BlockTableRecord);
        Assert.Equal(blocks, Get<BlockTable>(Doc.Database.BlockTableId).Count());
        Assert.Equal("на фасаде", Attrs(again)["КРЕПЛЕНИЕ"].TextString);
    }

    [Fact]
    public void ExistingIsGreyAndTemporaryGetsStageLayerAndYellowField()
    {
        // A static setting that every later insert in this test reads.
        DrawSettings.SignScale = 0;
        var ex = Get<BlockReference>(SignDrawer.Insert(Doc, D, S, SignMount.Support, Point3d.Origin, 0, SignStatus.Existing));
        Assert.Equal(("Сущ_Знак_3.24_II", "Сущ_Знак_3.24", (short)8), (ex.Name, ex.Layer, Get<LayerTableRecord>(ex.LayerId).Color.ColorIndex));
        Assert.StartsWith("Существующий знак 3.24", Get<BlockTableRecord>(ex.BlockTableRecord).Comments);
        // An existing sign has a single grey fill hatch.
        Assert.Equal([(110, 110, 110)], Parts(ex).OfType<Hatch>().Select(h => ((int)h.Color.Red, (int)h.Color.Green, (int)h.Color.Blue)));
        Assert.Equal(7, Attrs(ex)["НОМЕР"].Color.ColorIndex);
        // A scale of 0 falls back to 1.
        Assert.Equal(1, ex.ScaleFactors.X);

        var tmp = Get<BlockReference>(SignDrawer.Insert(Doc, D, S, SignMount.Post, Point3d.Origin, 0, SignStatus.Temporary, 2));
        // Temporary stage 2 puts the stage in the layer name, and the layer's colour index is 1.
        Assert.Equal(("Времен_Знак_3.24_II", "Захват2_Времен_Знак_3.24", (short)1), (tmp.Name, tmp.Layer, Get<LayerTableRecord>(tmp.LayerId).Color.ColorIndex));
        Assert.StartsWith("Временный знак 3.24", Get<BlockTableRecord>(tmp.BlockTableRecord).Comments);
        // A yellow field hatch comes before the red ring's hatch.
        Assert.Equal([(250, 200, 0), (200, 16, 30)], Parts(tmp).OfType<Hatch>().Select(h => ((int)h.Color.Red, (int)h.Color.Green, (int)h.Color.Blue)));
        // Temporary signs carry an extra attribute holding the stage number.
        Assert.Equal("2", Attrs(tmp)["ЗАХВАТКА"].TextString);
    }
}
