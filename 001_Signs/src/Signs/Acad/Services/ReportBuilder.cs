/*
 * Reads model space, sorts sign blocks, post blocks and entities carrying marking XData into
 * records for one status, has Quantities turn them into table data, and draws that data as AutoCAD
 * Table entities stacked downward from a point. Collect runs in its own read transaction. Build
 * can recalculate markings first, then writes the tables under a document lock and tags each with
 * ReportApp XData holding the status and the table's order. Update uses those tags to find where
 * each status's stack starts, erases every tagged table and calls Build again at each start point.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Signs.Core.Reports;

namespace Signs.Acad.Services;

/// <summary>Спецификации и объёмы работ этапа (или существующие объекты) — прямо на чертеже таблицами.</summary>
internal static class ReportBuilder
{
    /// <summary>
    /// Registered application name for the XData on report tables. Build registers it through
    /// EnsureRegApp before writing, and Update finds tables by it.
    /// </summary>
    public const string ReportApp = "PRILAREL_REPORT";
    /// <summary>
    /// Matches a layer prefix of "Захват", digits and an underscore, and the digits give the stage.
    /// For example, "Захват2_Знаки" gives stage 2, and NoStage turns it into "Знаки".
    /// </summary>
    private static readonly Regex Stage = new("^Захват(\\d+)_");

    private static string StatusPrefix(SignStatus s) => SignDrawer.Prefix(s);

    /// <summary>Данные отчёта из объектов документа.</summary>
    public sealed class Data
    {
        public List<SignRecord> Signs = [];
        public List<PostRecord> Posts = [];
        public List<MarkRecord> Marks = [];
    }

    /// <summary>
    /// With the default status, everything except names starting with the existing or temporary
    /// prefix is included; any other status takes only names with its own prefix. Polyline markings
    /// are grouped by mark key here and become records after the transaction closes.
    /// </summary>
    public static Data Collect(Database db, SignStatus status)
    {
        var data = new Data();
        string pre = StatusPrefix(status);
        var groups = new Dictionary<string, List<(Polyline pl, TypedValue[] x)>>();

        // Posts and markings pass their layer with the stage prefix removed, while signs pass the
        // block's effective name.
        bool Included(string name)
        {
            if (status != default) return name.StartsWith(pre);
            return !name.StartsWith(SignDrawer.ExistPrefix) && !name.StartsWith(SignDrawer.TempPrefix);
        }

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                string layer = NoStage(ent.Layer);
                if (ent is BlockReference br)
                {
                    string name = PostDrawer.EffectiveName(tr, br);
                    if (name == PostDrawer.PostName)
                    {
                        if (!Included(layer)) continue;
                        // The stage is read from the layer name as it stands, before the prefix is
                        // stripped.
                        data.Posts.Add(new PostRecord { Handle = br.Handle.ToString(), Stage = StageOf(ent.Layer) });
                        continue;
                    }
                    if (name.Contains("Знак_") && Included(name))
                    {
                        var attrs = br.AttributeCollection.Cast<ObjectId>()
                            .Select(x => (AttributeReference)tr.GetObject(x, OpenMode.ForRead))
                            .ToDictionary(x => x.Tag, x => x.TextString);
                        // Sign blocks without a number attribute are skipped, and a missing size
                        // or mount becomes an empty string.
                        if (!attrs.TryGetValue(SignDrawer.TagNumber, out string? num)) continue;
                        data.Signs.Add(new SignRecord
                        {
                            Number = num,
                            Size = attrs.TryGetValue(SignDrawer.TagSize, out string? sz) ? sz : "",
                            Mount = attrs.TryGetValue(SignDrawer.TagMount, out string? mt) ? mt : "",
                            Stage = StageOf(ent.Layer),
                            Post = PostDrawer.PostOf(tr, id),
                            Temporary = status == SignStatus.Temporary,
                        });
                        continue;
                    }
                }
                // Non-block entities, and blocks that are neither posts nor signs, reach this
                // point. They count only with MarkingDrawer.RegApp XData and an included layer.
                var xd = ent.GetXDataForApplication(MarkingDrawer.RegApp);
                if (xd is null || !Included(layer)) continue;
                var x = xd.AsArray();
                // Text entities carrying the marking XData are not counted.
                if (ent is DBText) continue;
                if (ent is Polyline pl)
                {
                    // XData index 10, when present, keys the group so that the pieces of one
                    // marking gather together. Without it, each polyline forms its own group by
                    // handle.
                    string mark = x.Length > 10 ? (string)x[10].Value : pl.Handle.ToString();
                    if (!groups.TryGetValue(mark, out var gl)) groups[mark] = gl = [];
                    gl.Add((pl, x));
                    continue;
                }
                // Other marking entities need at least 12 XData values, because indices up to 10
                // are read below.
                if (x.Length <= 11) continue;
                // Area starts as the stored quantity x[7]. A hatch replaces it with its measured
                // area, and a block multiplies it by its X and Y scale factors. For example,
                // quantity 1.5 on a block scaled 2 by 2 gives an area of 6.
                double qty = Convert.ToDouble(x[7].Value), area = qty;
                double len = Convert.ToDouble(x[9].Value);
                string unit = (string)x[8].Value;
                // When reading the hatch area throws, the stored quantity is kept.
                if (ent is Hatch h) { try { area = h.Area; } catch (Exception) { } }
                else if (ent is BlockReference b) area = qty * Math.Abs(b.ScaleFactors.X * b.ScaleFactors.Y);
                // For square metres the quantity is the area. For running metres the stored length
                // grows by the same ratio as the area: length 4, quantity 2 and area 6 give 12. A
                // zero quantity leaves the length unchanged.
                if (unit == "м²") len = area; else if (unit == "п.м" && qty > 0) len *= area / qty;
                data.Marks.Add(new MarkRecord
                {Number = (string)x[1].Value, ColorGroup = ColorGroup((string)x[2].Value), Area = area, Unit = unit, Quantity = len, Characteristic = (string)x[10].Value, Group = MarkGroup.Complex});
            }
            tr.Commit();
        }
        // линии: прерывистые и сплошные
        foreach (var g in groups.Values)
        {
            // The marking's parallel lines (x[8] of them) count once, and the pieces its lines
            // were copied or broken into add up.
            int n = Math.Min(g.Count, g[0].x.Length > 10 ? Convert.ToInt32(g[0].x[8].Value) : 1);
            // The first n pieces supply the x[3], x[4] and x[5] values from which
            // LinearCharacteristic builds the group's characteristic text.
            var lines = g.Take(n).Select(x => (Convert.ToDouble(x.x[3].Value), Convert.ToDouble(x.x[4].Value), Convert.ToDouble(x.x[5].Value))).ToList();
            string num = (string)g[0].x[1].Value;
            string ch = Quantities.LinearCharacteristic(num, lines);
            // Each polyline gets an equal share of the group's length, so the group sums to it.
            // For example, the two lines of a double line, 10 and 12 long, give 5.5 each, 11 in
            // total; a single 10 m line and its copy give 10 each, 20 in total.
            double total = g.Sum(x => x.pl.Length) / n;
            // Each piece also records its own measure from MarkingSync.LinearMeasure as Area. It
            // is dashed when x[4] is positive and solid otherwise.
            foreach (var (pl, x) in g)
                data.Marks.Add(new MarkRecord
                {Number = num, Characteristic = ch, Unit = "п.м", Quantity = total / g.Count, Area = MarkingSync.LinearMeasure(pl, x).Measured, ColorGroup = ColorGroup((string)x[2].Value),
                 Group = Convert.ToDouble(x[4].Value) > 0 ? MarkGroup.Dashed : MarkGroup.Solid});
        }
        return data;
    }

    /// <summary>
    /// Maps the colour word from the XData to the table's group name, so any other colour counts as
    /// white.
    /// </summary>
    private static string ColorGroup(string c) => c switch { "жёлтый" => "Жёлтая", "синий" => "Синяя", "оранжевый" => "Оранжевая", _ => "Белая" };

    /// <summary>Отрисовать таблицы этапа прямо на чертеже (от точки at вниз). Возвращает кол-во таблиц.</summary>
    public static int Build(Document doc, SignStatus status, Point3d at, bool recalc = true)
    {
        var db = doc.Database;
        if (recalc) using (doc.LockDocument()) MarkingSync.RecalcAll(db);
        var data = Collect(db, status);
        bool temp = status == SignStatus.Temporary;

        var tables = new List<TableData>();
        if (data.Signs.Count > 0)
        {
            tables.Add(Quantities.SignSpecification(data.Signs,
                status == SignStatus.Temporary ? "Установка временных дорожных знаков"
                : status == SignStatus.Existing ? "Существующие дорожные знаки" : "Установка дорожных знаков"));
            tables.Add(Quantities.SignWorks(data.Signs, data.Posts, temp,
                status == SignStatus.Temporary ? "Спецификация по установке временных ТСОДД"
                : status == SignStatus.Existing ? "Существующие ТСОДД" : "Спецификация по установке ТСОДД"));
        }
        if (data.Marks.Count > 0)
            tables.Add(Quantities.MarkingWorks(data.Marks,
                status == SignStatus.Temporary ? "Спецификация объемов работ по нанесению временной дорожной разметки краской"
                : status == SignStatus.Existing ? "Ведомость существующей дорожной разметки"
                : "Спецификация объемов работ по нанесению дорожной разметки"));

        if (data.Signs.Any(s => s.Stage > 0))
        {
            // The first two tables are the sign tables, which exist here because some sign has a
            // positive stage. The count of distinct stages also includes stage 0 if some signs
            // have none.
            if (data.Signs.Select(s => s.Stage).Distinct().Count() > 1)
                foreach (var t in tables.Take(2))  // знаки/стойки — без разбивки по захваткам
                    t.Subtitle += $" (захваток: {data.Signs.Select(s => s.Stage).Distinct().Count()}, количество — с учётом переноса знаков и стоек)";

        }

        // Sizes are given in paper millimetres and k turns them into drawing units. A scale of 500
        // gives k = 0.5, so an 8 mm row is 4 units tall.
        double k = DrawSettings.DrawingScale / 1000.0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var layer = MarkingDrawer.EnsureLayer(db, tr, "Ведомости_ТСОДД", Color.FromColorIndex(ColorMethod.ByAci, 7));
            var style = Labels.Style(db, tr);
            double y = at.Y;
            EnsureRegApp(db, tr);
            short order = 0;
            foreach (var t in tables)
            {
                var tb = Render(db, t, new Point3d(at.X, y, at.Z), k, style);
                tb.LayerId = layer;
                // The status and order are stored as two 1070 values. Update reads them back as
                // a[1] and a[2], in this order.
                tb.XData = new ResultBuffer(new TypedValue(1001, ReportApp), new TypedValue(1070, (short)status),
                    new TypedValue(1070, order++));
                ms.AppendEntity(tb);
                tr.AddNewlyCreatedDBObject(tb, true);
                // The layout is generated before Height is read, so the next table starts 12·k
                // below this table's actual bottom.
                tb.GenerateLayout();
                y -= tb.Height + 12 * k;
            }
            tr.Commit();
        }
        return tables.Count;
    }

    /// <summary>
    /// Adds the ReportApp record only when it is missing. It must exist before XData naming it is
    /// assigned.
    /// </summary>
    private static void EnsureRegApp(Database db, Transaction tr)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (rat.Has(ReportApp)) return;
        rat.UpgradeOpen();
        var r = new RegAppTableRecord { Name = ReportApp };
        rat.Add(r);
        tr.AddNewlyCreatedDBObject(r, true);
    }

    /// <summary>Перестроить ведомости всех этапов на чертеже на прежних местах. Возвращает количество перестроенных этапов.</summary>
    public static int Update(Document doc)
    {
        // Markings are recalculated once here, which is why each Build call below skips it.
        var db = doc.Database;
        using (doc.LockDocument()) MarkingSync.RecalcAll(db);
        var anchors = new Dictionary<SignStatus, (short order, Point3d at)>();
        var existing = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // The DXF class name is checked before opening, so only tables are opened.
                if (id.ObjectClass.DxfName != "ACAD_TABLE") continue;
                var tb = (Table)tr.GetObject(id, OpenMode.ForRead);
                var x = tb.GetXDataForApplication(ReportApp);
                if (x is null) continue;
                var a = x.AsArray();
                var ss = (SignStatus)Convert.ToInt16(a[1].Value);
                short ord = Convert.ToInt16(a[2].Value);
                // Keeps the position of the lowest-order table per status. That is the first table
                // Build drew, so the rebuilt stack starts where the old one did.
                if (!anchors.TryGetValue(ss, out var cur) || ord < cur.order) anchors[ss] = (ord, tb.Position);
                existing.Add(id);
            }
            tr.Commit();
        }
        // With no tagged tables, nothing is erased or rebuilt.
        if (anchors.Count == 0) return 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Every tagged table is erased in its own transaction first. Build then opens new
            // transactions for the replacements.
            foreach (var id in existing) tr.GetObject(id, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        foreach (var (ss, a) in anchors) Build(doc, ss, a.at, recalc: false);
        return anchors.Count;
    }

    private static Table Render(Database db, TableData t, Point3d at, double k, ObjectId style)
    {
        int cols = t.Widths.Length;
        // The rows are one title row, an optional subtitle row, the header rows and the data rows.
        // For example, a subtitle, 2 header rows and 10 data rows give 14 rows.
        int rows = 1 + (string.IsNullOrEmpty(t.Subtitle) ? 0 : 1) + t.Header.Count + t.Rows.Count;
        var tb = new Table();
        tb.SetDatabaseDefaults(db);
        tb.TableStyle = TableStyle(db, k, style);
        tb.Position = at;
        tb.SetSize(rows, cols);
        for (int c = 0; c < cols; c++) tb.Columns[c].Width = t.Widths[c] * k;
        double h = 2.5 * k;
        for (int r = 0; r < rows; r++)
        {
            tb.Rows[r].Height = 8.0 * k;
            for (int c = 0; c < cols; c++) tb.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
        }

        void Set(int r, int c, string s, CellAlignment al, bool bold = false, bool italic = false, double? height = null)
        {
            var cell = tb.Cells[r, c];
            // Bold or italic text is wrapped in an Arial font override with b and i flags.
            // Escaping the value first keeps its braces and backslashes from being read as format
            // codes.
            cell.TextString = bold || italic ? "{\\fArial|b" + (bold ? 1 : 0) + "|i" + (italic ? 1 : 0) + ";" + Esc(s) + "}" : Esc(s);
            cell.TextStyleId = style;
            cell.TextHeight = height ?? h;
            cell.Alignment = al;
        }

        int rr = 0;
        tb.MergeCells(CellRange.Create(tb, rr, 0, rr, cols - 1));
        Set(rr++, 0, t.Title, CellAlignment.MiddleCenter, bold: true, height: 3.0 * k);
        if (!string.IsNullOrEmpty(t.Subtitle))
        {
            tb.MergeCells(CellRange.Create(tb, rr, 0, rr, cols - 1));
            Set(rr++, 0, t.Subtitle, CellAlignment.MiddleCenter, bold: true);
        }
        foreach (var hdr in t.Header)
        {
            // A header row whose first cell is longer than 12 characters is doubled to 16·k.
            if (hdr[0].Length > 12) tb.Rows[rr].Height = 16.0 * k;
            for (int c = 0; c < cols; c++) Set(rr, c, hdr[c], CellAlignment.MiddleCenter);
            rr++;
        }
        foreach (var row in t.Rows)
        {
            if (row.Total)
            {
                // A total row merges every column before the last two into one label cell, and the
                // last two keep their own values. With two or fewer columns, sepCol is at most 0
                // and nothing is merged.
                int sepCol = cols - 2;
                if (sepCol > 0) tb.MergeCells(CellRange.Create(tb, rr, 0, rr, sepCol - 1));
                Set(rr, 0, row.Cells[0], row.Italic ? CellAlignment.MiddleRight : CellAlignment.MiddleLeft, row.Bold, row.Italic);
                Set(rr, cols - 2, row.Cells[cols - 2], CellAlignment.MiddleCenter);
                Set(rr, cols - 1, row.Cells[cols - 1], CellAlignment.MiddleCenter, row.Bold);
            }
            else
            {
                // Column 1 is left-aligned, or right-aligned for italic rows, and the other
                // columns are centred.
                for (int c = 0; c < cols; c++) Set(rr, c, row.Cells[c], c == 1 ? (row.Italic ? CellAlignment.MiddleRight : CellAlignment.MiddleLeft) : CellAlignment.MiddleCenter, row.Bold, row.Italic);
                // A row whose column 1 text is longer than 55 characters is raised to 12·k.
                if ((row.Cells[1] ?? "").Length > 55) tb.Rows[rr].Height = 12.0 * k;
            }
            rr++;
        }
        return tb;
    }

    private static ObjectId TableStyle(Database db, double k, ObjectId textStyle)
    {
        // The name carries k×1000 rounded, so each drawing scale gets its own style; k = 0.5 adds
        // "500". A style that already exists is returned unchanged.
        string name = "CK_Ведомости_1" + (k * 1000).ToString("0", CultureInfo.InvariantCulture);
        // Runs in its own transaction, which is nested inside Build's when Render calls it.
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        if (dict.Contains(name)) { var e0 = dict.GetAt(name); tr.Commit(); return e0; }
        var ts = new TableStyle();
        dict.UpgradeOpen();
        var id = dict.SetAt(name, ts);
        tr.AddNewlyCreatedDBObject(ts, true);
        // The title and header rows are suppressed because Render writes the title and headers as
        // ordinary rows.
        ts.IsTitleSuppressed = true;
        ts.IsHeaderSuppressed = true;
        ts.HorizontalCellMargin = 1.0 * k;
        ts.VerticalCellMargin = 0.7 * k;
        int all = (int)(RowType.TitleRow | RowType.HeaderRow | RowType.DataRow);
        ts.SetTextStyle(textStyle, all);
        ts.SetTextHeight(2.5 * k, all);
        ts.SetAlignment(CellAlignment.MiddleCenter, all);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// Null becomes an empty string. Backslashes are escaped first, so the escapes added for braces
    /// are not doubled.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    private static int StageOf(string layer)
    {
        var m = Stage.Match(layer);
        // Layers without a stage prefix give stage 0.
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    private static string NoStage(string layer) => Stage.Replace(layer, "");
}
