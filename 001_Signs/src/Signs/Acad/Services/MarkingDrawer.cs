/*
 * Draws road-marking lines into AutoCAD model space as wide polylines, either between two picked
 * points (Draw) or along an existing polyline or line (DrawAlong). Each line from
 * MarkingCatalog.Lines becomes one polyline on a layer named from the status and number, with a
 * dashed linetype created on demand and a linetype scale meant to cancel the drawing's scale
 * factors. Each polyline carries XData under RegApp. After the lines, a label showing the number
 * and length is placed beside the group; its XData holds the group id, the first line's handle and
 * a label distance. Each call runs under a document lock in one transaction, and any table records
 * it needs are added inside that same transaction.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Core.Markings;

namespace Signs.Acad.Services;

internal static class MarkingDrawer
{
    /// <summary>
    /// Registered per database by EnsureRegApp. It must exist before XData naming it is assigned,
    /// so both drawing methods call EnsureRegApp before creating any entity.
    /// </summary>
    public const string RegApp = "PRILAREL_MARKING";

    /// <summary>
    /// Used by N so that linetype names are built with '.' as the decimal separator before it is
    /// replaced, whatever the current culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Count is the number of polylines made. Area is the sum of painted length times width. Length
    /// is the base length: the segment in Draw, the source curve in DrawAlong.
    /// </summary>
    public sealed class Result
    {
        public int Count;
        public double Area;
        public double Length;
    }

    public static Result Draw(Document doc, MarkingOptions o, Point3d p1, Point3d p2)
    {
        var lines = MarkingCatalog.Lines(o);
        var a = new Point2d(p1.X, p1.Y);
        var b = new Point2d(p2.X, p2.Y);
        double len = a.GetDistanceTo(b);
        // Coincident points give a zero vector, which has no direction for t and nr.
        if (len < 1e-6) throw new UserException("Точки совпадают — укажите две разные точки.");
        // t is the unit direction and nr its left normal. For p1=(0,0) and p2=(10,0), t=(1,0) and
        // nr=(0,1), so a positive Offset goes toward +Y.
        var t = (b - a).GetNormal();
        var nr = new Vector2d(-t.Y, t.X);

        var db = doc.Database;
        var result = new Result { Length = len };
        // One id per call, shared by every line and the label so they can be matched later. The
        // "N" format gives 32 hex digits with no hyphens.
        string gid = System.Guid.NewGuid().ToString("N");
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EnsureRegApp(db, tr);
            var layer = EnsureLayer(db, tr, LayerName(o.Marking.Number, o.Status), ColorFor(o.Color, o.Status, o.Marking.Number));
            double lts = LinetypeScaleFor(db);
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            Polyline? repr = null;
            foreach (var line in lines)
            {
                // Both vertices move by the same vector, so every line keeps length len. With
                // Offset 0.5 and Shift 2 along t=(1,0), off=(2,0.5), and the line ends 2 past b.
                var off = nr * line.Offset + t * line.Shift;
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                pl.AddVertexAt(0, a + off, 0, line.Width, line.Width);
                pl.AddVertexAt(1, b + off, 0, line.Width, line.Width);
                pl.Elevation = p1.Z;
                pl.ConstantWidth = line.Width;
                // Plinegen makes the dash pattern run continuously over the whole polyline instead
                // of restarting at each vertex.
                pl.Plinegen = true;
                pl.LayerId = layer;
                pl.Color = ColorFor(o.Color, o.Status, o.Marking.Number);
                pl.LinetypeId = EnsureLinetype(db, tr, line.Pattern, line.StartWithGap);
                pl.LinetypeScale = lts;
                // Painted area uses the full base length len, passed through the catalog's pattern
                // rule, times the line width.
                double area = MarkingCatalog.PaintedLength(len, line.Pattern, line.StartWithGap) * line.Width;

                // XData order: regapp, number, colour text, width, dash, gap (both 0 when solid),
                // start-with-gap flag, area, line count, length, group id. DrawAlong writes the
                // same layout.
                pl.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                    new TypedValue(1000, o.Marking.Number),
                    new TypedValue(1000, ColorText(o.Color, o.Status, o.Marking.Number)),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Width),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Pattern.Solid ? 0 : line.Pattern.Dash),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Pattern.Solid ? 0 : line.Pattern.Gap),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)(line.StartWithGap ? 1 : 0)),
                    new TypedValue((int)DxfCode.ExtendedDataReal, area),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)lines.Count),
                    new TypedValue((int)DxfCode.ExtendedDataReal, len),
                    new TypedValue(1000, gid));
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The first line created represents the group; its handle goes into the label's
                // XData.
                repr ??= pl;
                result.Count++;
                result.Area += area;
            }

            // Distance from the axis to the outer edge of the widest line. Offsets ±0.5 with width
            // 0.1 give 0.55.
            double rangeMaxOff = lines.Max(l => Math.Abs(l.Offset) + l.Width / 2);
            double ang = Labels.Readable(Math.Atan2(t.Y, t.X));
            var perp = new Vector2d(-Math.Sin(ang), Math.Cos(ang));
            // The label sits at the segment midpoint, pushed along perp past the outer edge. With
            // rangeMaxOff 0.55 and LabelHeight 2.5, that is 0.55 + 1.0 = 1.55.
            var lp = a + (b - a) / 2 + perp * (rangeMaxOff + DrawSettings.LabelHeight * 0.4);
            var lbl = Labels.Add(db, tr, btr, o.Marking.Number + " (" + len.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + ")",
                new Point3d(lp.X, lp.Y, p1.Z), ang, AttachmentPoint.BottomCenter, layer);
            // nSign compares perp with nr. The stored distance subtracts the first line's offset
            // so it is measured from that line, which is repr, rather than from the axis.
            double nSign = perp.DotProduct(nr);
            lbl.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                new TypedValue(1000, MarkingSync.LabelTag),
                new TypedValue(1000, gid),
                new TypedValue(1000, repr!.Handle.ToString()),
                new TypedValue((int)DxfCode.ExtendedDataReal, rangeMaxOff + DrawSettings.LabelHeight * 0.4 - nSign * lines[0].Offset));
            // Any exception before this point leaves the transaction uncommitted, so no entity or
            // table record from this call stays in the drawing.
            tr.Commit();
        }
        return result;
    }

    /// <summary>
    /// Consumes the picked entity. A polyline source is either reused as the axis marking line or
    /// erased, and a line source is always erased.
    /// </summary>
    public static Result DrawAlong(Document doc, MarkingOptions o, ObjectId sourceId)
    {
        var lines = MarkingCatalog.Lines(o);
        var db = doc.Database;
        var result = new Result();
        string gid = System.Guid.NewGuid().ToString("N");
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Opened for write because the source may be restyled in place or erased.
            var src = tr.GetObject(sourceId, OpenMode.ForWrite);
            // Rejects entities that already carry marking XData, so a marking line is not marked
            // again.
            if (src.GetXDataForApplication(RegApp) != null)
                throw new UserException("Эта линия уже разметка — выберите обычную полилинию.");

            Polyline src2;
            if (src is Polyline plSrc) src2 = plSrc;
            else if (src is Line ln)
            {
                // This polyline exists only in memory as a geometry source. Its Z comes from the
                // line's start point, and it is disposed after the loop.
                src2 = new Polyline();
                src2.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, 0, 0);
                src2.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, 0, 0);
                src2.Elevation = ln.StartPoint.Z;
            }
            else throw new UserException("Нужна полилиния или отрезок.");

            double len = src2.Length;
            if (len < 1e-6) throw new UserException("Линия нулевой длины.");
            result.Length = len;

            EnsureRegApp(db, tr);
            var layer = EnsureLayer(db, tr, LayerName(o.Marking.Number, o.Status), ColorFor(o.Color, o.Status, o.Marking.Number));
            double lts = LinetypeScaleFor(db);
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            bool reuseSource = false;   // осевая линия без сдвига — сама исходная полилиния
            Polyline? repr = null;
            double reprOffset = 0;
            foreach (var line in lines)
            {
                Polyline pl;
                // Only the first line with zero offset and no positive shift reuses the source,
                // and only when the source is a real Polyline. That keeps its handle and identity.
                if (Math.Abs(line.Offset) < 1e-9 && line.Shift <= 1e-9 && !reuseSource && src is Polyline)
                {
                    pl = (Polyline)src;
                    reuseSource = true;
                }
                else
                {
                    // Other zero-offset lines get a clone. Offset lines use OffsetLeft, and when
                    // that finds nothing the line is skipped and not counted.
                    var off = Math.Abs(line.Offset) < 1e-9 ? (Polyline)src2.Clone() : OffsetLeft(src2, line.Offset);
                    if (off is null) continue;
                    // A positive Shift trims the start. The curve is split at distance Shift and
                    // the second piece is kept, so 20 long with Shift 3 leaves 17. Curves no
                    // longer than Shift are left whole.
                    if (line.Shift > 1e-9 && off.Length > line.Shift + 1e-6)
                    {
                        var keep = off;
                        double at = off.GetParameterAtDistance(line.Shift);
                        var ss = keep.GetSplitCurves(new DoubleCollection { at });
                        if (ss.Count == 2 && ss[1] is Polyline q) { keep.Dispose(); off = q; }
                        // The pieces not kept never enter the database.
                        foreach (DBObject piece in ss) if (piece != off) piece.Dispose();
                    }
                    pl = off;
                    // Copies general entity properties from the source. Layer, colour, linetype
                    // and width are then set explicitly below.
                    pl.SetPropertiesFrom(src2);
                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                }

                // Offsetting a curved polyline changes its length, so area and the stored length
                // use the actual curve rather than len.
                double realLen = pl.Length;
                pl.ConstantWidth = line.Width;
                pl.Plinegen = true;
                pl.LayerId = layer;
                pl.Color = ColorFor(o.Color, o.Status, o.Marking.Number);
                pl.LinetypeId = EnsureLinetype(db, tr, line.Pattern, line.StartWithGap);
                pl.LinetypeScale = lts;
                double area = MarkingCatalog.PaintedLength(realLen, line.Pattern, line.StartWithGap) * line.Width;

                pl.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                    new TypedValue(1000, o.Marking.Number),
                    new TypedValue(1000, ColorText(o.Color, o.Status, o.Marking.Number)),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Width),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Pattern.Solid ? 0 : line.Pattern.Dash),
                    new TypedValue((int)DxfCode.ExtendedDataReal, line.Pattern.Solid ? 0 : line.Pattern.Gap),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)(line.StartWithGap ? 1 : 0)),
                    new TypedValue((int)DxfCode.ExtendedDataReal, area),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)lines.Count),
                    new TypedValue((int)DxfCode.ExtendedDataReal, realLen),
                    new TypedValue(1000, gid));
                // repr is the first line actually built, together with its offset. Skipped lines
                // never become repr.
                if (repr is null) (repr, reprOffset) = (pl, line.Offset);
                result.Count++;
                result.Area += area;
            }

            // Erasing is undone if the throw below aborts the transaction.
            if (!reuseSource) src.Erase();
            if (src is Line) src2.Dispose();
            if (repr is null) throw new UserException("Не удалось построить линии разметки по этой полилинии.");

            double rl = repr.Length;
            // The label is anchored at half the length of repr. The tangent there comes from the
            // first derivative, and nr is its left normal.
            double rp = repr.GetParameterAtDistance(rl / 2);
            var pt = repr.GetPointAtParameter(rp);
            var dv = repr.GetFirstDerivative(rp);
            var tt = new Vector2d(dv.X, dv.Y).GetNormal();
            var nr = new Vector2d(-tt.Y, tt.X);
            double rangeMaxOff = lines.Max(l => Math.Abs(l.Offset) + l.Width / 2);
            double ang = Labels.Readable(Math.Atan2(tt.Y, tt.X));
            var perp = new Vector2d(-Math.Sin(ang), Math.Cos(ang));
            double nSign = perp.DotProduct(nr);
            // pt lies on repr, not on the axis, so repr's offset is taken back out. With
            // rangeMaxOff 0.55, LabelHeight 2.5, reprOffset 0.5 and nSign +1: 0.55 + 1.0 − 0.5 =
            // 1.05 from repr.
            var lp = new Point2d(pt.X, pt.Y) + perp * (rangeMaxOff + DrawSettings.LabelHeight * 0.4 - nSign * reprOffset);
            var lbl = Labels.Add(db, tr, btr, o.Marking.Number + " (" + rl.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + ")",
                new Point3d(lp.X, lp.Y, pt.Z), ang, AttachmentPoint.BottomCenter, layer);
            lbl.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                new TypedValue(1000, MarkingSync.LabelTag),
                new TypedValue(1000, gid),
                new TypedValue(1000, repr.Handle.ToString()),
                new TypedValue((int)DxfCode.ExtendedDataReal, rangeMaxOff + DrawSettings.LabelHeight * 0.4 - nSign * reprOffset));
            tr.Commit();
        }
        return result;
    }

    /// <summary>Смещение полилинии влево (по её «налево», положительный Offset). Делает копию, не трогает оригинал.</summary>
    private static Polyline? OffsetLeft(Polyline pl, double d)
    {
        // пробуем обе стороны; берём кривую, проходящую рядом с точкой, смещённой на d по левой нормали
        var p0 = pl.GetPointAtParameter(pl.StartParam);
        // want is the start point moved d along the left normal of the start tangent. It serves as
        // the test for which offset curve lies on the left.
        var d0 = pl.GetFirstDerivative(pl.StartParam);
        var nV = new Vector3d(-d0.Y, d0.X, 0).GetNormal();
        var want = p0 + nV * d;
        // The side GetOffsetCurves picks for a sign is not relied on. Both signs are tried, and
        // each result is checked against want.
        foreach (var dd in new[] { d, -d })
        {
            DBObjectCollection r;
            // GetOffsetCurves может бросить исключение — тогда пробуем другую сторону
            try { r = pl.GetOffsetCurves(dd); } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            Polyline? pick = null;
            foreach (DBObject o in r)
            {
                if (pick is not null)
                {
                    o.Dispose();
                    continue;
                }
                // Keeps the first polyline passing within 20% of |d| of want (d=0.5 gives
                // 0.100001). Every other piece is disposed, and the caller owns the returned copy.
                if (o is Polyline q && q.GetClosestPointTo(want, false).DistanceTo(want) < Math.Abs(d) * 0.2 + 1e-6) pick = q; else o.Dispose();
            }
            if (pick is not null) return pick;
        }
        return null;
    }

    internal static double LinetypeScaleFor(Database db)
    {
        // компенсируем LTSCALE и, при MSLTSCALE = 1, текущий масштаб аннотаций
        double ltscale = db.Ltscale > 0 ? db.Ltscale : 1;
        double anno = 1.0;
        try
        {
            // With LTSCALE 2, MSLTSCALE 1 and an annotation scale of 0.01, anno=100 and the result
            // is 1/200. Multiplied back, 2×100×0.005 = 1.
            if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MSLTSCALE")) == 1
                && db.Cannoscale is not null && db.Cannoscale.Scale > 0) anno = 1.0 / db.Cannoscale.Scale;
        }
        catch (System.Exception) { /* ignore */ }
        return 1.0 / (ltscale * anno);
    }

    /// <summary>
    /// Wrappers that expose private helpers to other classes.
    /// </summary>
    internal static Color AcadColorOf(MarkingColor c) => AcadColor(c);

    internal static void EnsureRegAppPublic(Database db, Transaction tr) => EnsureRegApp(db, tr);

    /// <summary>
    /// Any colour other than Blue or Yellow maps to index 7.
    /// </summary>
    private static Color AcadColor(MarkingColor c) => Color.FromColorIndex(ColorMethod.ByAci, c switch
    {
        MarkingColor.Blue => 5,       // синий
        MarkingColor.Yellow => 2,     // жёлтый
        _ => 7,                       // белый
    });

    private static void EnsureRegApp(Database db, Transaction tr)
    {
        var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // Safe to call repeatedly; the table is upgraded to write only when a record must be
        // added.
        if (table.Has(RegApp)) return;
        table.UpgradeOpen();
        var rec = new RegAppTableRecord { Name = RegApp };
        table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// For a status that is neither Existing nor Temporary the prefix is empty, so number "1.1"
    /// gives "Разметка_1.1".
    /// </summary>
    public static string LayerName(string number, MarkStatus status = default)
        => Prefix(status) + "Разметка_" + number;

    public static string Prefix(MarkStatus s) => s switch { MarkStatus.Existing => SignDrawer.ExistPrefix, MarkStatus.Temporary => SignDrawer.TempPrefix, _ => "" };
    /// <summary>
    /// True for every number except the five listed.
    /// </summary>
    public static bool TemporaryOrange(string number) => !(new[] { "1.4", "1.10", "1.17.1", "1.17.2", "1.26" }).Contains(number);

    /// <summary>
    /// Existing lines always use index 8 whatever the catalog colour. Temporary lines use index 30
    /// only when TemporaryOrange holds; all others use the catalog colour.
    /// </summary>
    internal static Color ColorFor(MarkingColor c, MarkStatus s, string number) => s switch
    {
        MarkStatus.Existing => Color.FromColorIndex(ColorMethod.ByAci, 8),
        MarkStatus.Temporary when TemporaryOrange(number) => Color.FromColorIndex(ColorMethod.ByAci, 30),
        _ => AcadColor(c),
    };

    /// <summary>
    /// Follows ColorFor only in the temporary-orange case. Existing lines still report the catalog
    /// colour name, even though they are drawn in index 8.
    /// </summary>
    internal static string ColorText(MarkingColor c, MarkStatus s, string number)
        => s == MarkStatus.Temporary && TemporaryOrange(number) ? "оранжевый" : MarkingCatalog.ColorName(c);

    internal static ObjectId EnsureLayer(Database db, Transaction tr, string name, MarkingColor color) => EnsureLayer(db, tr, name, AcadColor(color));
    internal static ObjectId EnsureLayer(Database db, Transaction tr, string name, Color color)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as is; the colour applies only when the layer is created
        // here.
        if (table.Has(name)) return table[name];
        table.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name, Color = color };
        var id = table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    internal static ObjectId EnsureLinetype(Database db, Transaction tr, DashPattern p, bool startWithGap)
    {
        var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        // Null or solid patterns use Continuous.
        if (p is null || p.Solid) return table["Continuous"];
        // The name encodes order and lengths: Dash 3 and Gap 9 give "CK_Ш3_Р9", or "CK_Р9_Ш3" when
        // starting with the gap.
        var name = (startWithGap ? "CK_Р" : "CK_Ш") + N(startWithGap ? p.Gap : p.Dash) + (startWithGap ? "_Ш" : "_Р") + N(startWithGap ? p.Dash : p.Gap);
        if (table.Has(name)) return table[name];
        table.UpgradeOpen();
        var rec = new LinetypeTableRecord
        {
            Name = name,
            AsciiDescription = $"Разметка ГОСТ Р 51256: штрих {DashPattern.F(p.Dash)} м, разрыв {DashPattern.F(p.Gap)} м",
            PatternLength = p.Dash + p.Gap,
            NumDashes = 2,
        };
        // A negative dash length is a gap. The two entries are swapped when the pattern starts
        // with a gap.
        rec.SetDashLengthAt(0, startWithGap ? -p.Gap : p.Dash);
        rec.SetDashLengthAt(1, startWithGap ? p.Dash : -p.Gap);
        var id = table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    /// <summary>
    /// Rounds to at most two decimals and replaces the point, so 1.5 becomes "1-5".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", Inv).Replace('.', '-');
}
