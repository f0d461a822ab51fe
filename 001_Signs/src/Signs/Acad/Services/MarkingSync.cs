/*
 * Keeps stored marking measurements and labels in step with edited geometry. For each document,
 * modified polylines and hatches that carry the marking XData are collected. When a command ends
 * or is cancelled, Flush recomputes their XData values and rewrites the TEXT label linked to each
 * line. LabelsByLine maps line handles to labels so Recalc and UpdateLabel can find them. The
 * shared static _busy flag stops collection and nested flushes while these writes run, because the
 * writes raise ObjectModified themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Core.Markings;
using Ex = Autodesk.AutoCAD.Runtime.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Signs.Acad.Services;

/// <summary>
/// Разметка — объекты, а не слепок: растянул полилинию линии — багаж сегментов, надпись и длина
/// пересчитываются сами по окончании команды. Пока идёт пересчёт, события изменения не собираются.
/// </summary>
internal static class MarkingSync
{
    /// <summary>
    /// Value of XData item 1 that marks a TEXT entity as a line label; LabelsByLine only indexes
    /// texts carrying it.
    /// </summary>
    public const string LabelTag = "LABEL";

    /// <summary>
    /// The label length is formatted with this culture, so 12.5 is written as "12,5".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// An entry exists exactly while a document is attached, which lets Attach return early on a
    /// second call; the set holds ids waiting for the next Flush.
    /// </summary>
    private static readonly Dictionary<Document, HashSet<ObjectId>> Pending = new();
    /// <summary>
    /// One flag for all documents, set only for the duration of Flush or RecalcAll.
    /// </summary>
    private static bool _busy;

    public static void Attach(Document doc)
    {
        if (doc == null || Pending.ContainsKey(doc))
            return;

        var touched = new HashSet<ObjectId>();
        Pending[doc] = touched;

        doc.Database.ObjectModified += (_, e) =>
        {
            // Ignores the XData and label writes made during recalculation, which would otherwise
            // queue the same objects again.
            if (_busy)
                return;
            // The HashSet keeps an object once even if a command modifies it many times.
            if (e.DBObject is (Polyline or Hatch)
                && e.DBObject.GetXDataForApplication(MarkingDrawer.RegApp) != null)
                touched.Add(e.DBObject.ObjectId);
        };
        // Flushing on cancel too clears objects modified before the cancel, so they are not
        // carried into a later command.
        doc.CommandEnded += (_, e) => Flush(doc, touched);
        doc.CommandCancelled += (_, e) => Flush(doc, touched);
    }

    /// <summary>Подключает все открытые и будущие документы — звать один раз, из Initialize.</summary>
    public static void AttachAll()
    {
        foreach (Document doc in Application.DocumentManager)
            Attach(doc);
        Application.DocumentManager.DocumentCreated += (_, e) => Attach(e.Document);
        // Drops the pending set of a closing document; the set captured by that document's
        // handlers is no longer reachable from Pending.
        Application.DocumentManager.DocumentToBeDestroyed += (_, e) => Pending.Remove(e.Document);
    }

    private static void Flush(Document doc, HashSet<ObjectId> touched)
    {
        if (touched.Count == 0 || _busy)
            return;

        // The ids are copied and the set cleared before processing, so the next command starts
        // with an empty set.
        var ids = new List<ObjectId>(touched);
        touched.Clear();

        _busy = true;
        try
        {
            // The document is locked for the writes this transaction makes from the event handler.
            using var dlock = doc.LockDocument();
            using var tr = doc.Database.TransactionManager.StartTransaction();

            var labels = LabelsByLine(tr, doc.Database);
            foreach (var id in ids)
            {
                // Objects erased after being modified are skipped.
                if (id.IsErased || !id.IsValid)
                    continue;
                Recalc(tr, id, labels);
            }
            tr.Commit();
        }
        catch (System.Exception ex)
        {
            // On failure the transaction is disposed without Commit, so none of this flush's
            // changes are kept; the cleared ids are not retried.
            doc.Editor.WriteMessage($"\nЗнаки и разметка: пересчёт разметки — {ex.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Пересчитать разметку всего чертежа разом.
    /// </summary>
    public static void RecalcAll(Database db)
    {
        _busy = true;
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var labels = LabelsByLine(tr, db);
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                string dxf = id.ObjectClass.DxfName;
                // The DXF class name is checked first so that only candidate entities are opened;
                // Recalc then requires the marking XData.
                if (dxf is "LWPOLYLINE" or "HATCH")
                    Recalc(tr, id, labels);
            }
            tr.Commit();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Надпись привязана к своей линии по хэндлу линии в XData.</summary>
    private static Dictionary<string, ObjectId> LabelsByLine(Transaction tr, Database db)
    {
        var labels = new Dictionary<string, ObjectId>();
        var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            if (id.ObjectClass.DxfName != "TEXT")
                continue;
            var xd = tr.GetObject(id, OpenMode.ForRead).GetXDataForApplication(MarkingDrawer.RegApp);
            if (xd == null)
                continue;
            var v = xd.AsArray();
            // Label XData holds the line's handle string at item 3 and the offset at item 4. If
            // two labels name the same line, the last one found wins.
            if (v.Length > 4 && v[1].Value as string == LabelTag)
                labels[(string)v[3].Value] = id;
        }
        return labels;
    }

    private static void Recalc(Transaction tr, ObjectId id, Dictionary<string, ObjectId> labels)
    {
        var obj = tr.GetObject(id, OpenMode.ForRead);
        var xd = obj.GetXDataForApplication(MarkingDrawer.RegApp);
        if (xd == null)
            return;
        var v = xd.AsArray();

        // Line XData: 1 number, 3 width, 4 dash, 5 gap, 6 optional start-with-gap flag, 7 painted
        // measure, 9 optional full length.
        if (obj is Polyline pl && v.Length > 7)
        {
            var (len, measured) = LinearMeasure(pl, v);
            bool changed = Math.Abs(Convert.ToDouble(v[7].Value) - measured) > 1e-9
                           || (v.Length > 9 && Math.Abs(Convert.ToDouble(v[9].Value) - len) > 1e-9);
            if (changed)
            {
                v[7] = new TypedValue(1040, measured);
                if (v.Length > 9)
                    v[9] = new TypedValue(1040, len);
                // The polyline is opened for write only when a value changed, so unchanged lines
                // are not modified again.
                pl.UpgradeOpen();
                pl.XData = new ResultBuffer(v);
            }
            // The label is refreshed even when the lengths are unchanged, because a moved line
            // still needs its label moved.
            if (labels.TryGetValue(pl.Handle.ToString(), out ObjectId lid))
                UpdateLabel(tr, lid, pl, (string)v[1].Value, len);
            return;
        }

        if (obj is Hatch h && v.Length > 7)
        {
            double area;
            try { area = h.Area; }
            catch (Ex) { return; } // площадь не вычисляется — штриховку не трогаем

            double before = Convert.ToDouble(v[7].Value);
            if (Math.Abs(before - area) < 1e-9)
                return;

            v[7] = new TypedValue(1040, area);
            if (v.Length > 9)
            {
                var unit = (string)v[8].Value;
                double total = Convert.ToDouble(v[9].Value);
                // With unit "м²" the total is the area itself. Otherwise it scales with the area:
                // if before is 10, area is 15 and total is 4, the new total is 6. If before is 0,
                // the total is kept.
                v[9] = new TypedValue(1040, unit == "м²" ? area : (before > 0 ? total * area / before : total));
            }
            h.UpgradeOpen();
            h.XData = new ResultBuffer(v);
        }
    }

    /// <summary>Вся линия и длина закрашенного, в единицах чертежа.</summary>
    public static (double Length, double Measured) LinearMeasure(Polyline pl, TypedValue[] v)
    {
        double len = pl.Length;
        double width = Convert.ToDouble(v[3].Value);
        double dash = Convert.ToDouble(v[4].Value);
        double gap = Convert.ToDouble(v[5].Value);
        bool startWithGap = v.Length > 6 && Convert.ToInt32(v[6].Value) != 0;

        // A dash length of zero or less is treated as a solid line.
        var pattern = dash > 0 ? new DashPattern { Dash = dash, Gap = gap } : DashPattern.SolidLine;
        // Only the painted length is multiplied by the width; the full length is returned in drawing units.
        return (len, MarkingCatalog.PaintedLength(len, pattern, startWithGap) * width);
    }

    private static void UpdateLabel(Transaction tr, ObjectId lid, Polyline pl, string number, double len)
    {
        var t = (DBText)tr.GetObject(lid, OpenMode.ForRead);
        // Item 4 is present because LabelsByLine only indexed labels with more than four items.
        double off = Convert.ToDouble(t.GetXDataForApplication(MarkingDrawer.RegApp).AsArray()[4].Value);

        // The label sits at the midpoint by length, with the tangent there giving the angle.
        Point3d anchor = pl.GetPointAtDist(len / 2);
        var d = pl.GetFirstDerivative(pl.GetParameterAtDistance(len / 2));
        double rot = Labels.Readable(Math.Atan2(d.Y, d.X));
        // This is the unit normal, 90° counter-clockwise from the label direction, so a positive
        // offset moves the text to the left of its reading direction.
        var side = new Vector3d(-Math.Sin(rot), Math.Cos(rot), 0);
        Point3d want = anchor + side * off;
        // A line numbered N with length 12.5 gets the text "N (12,5)".
        string text = $"{number} ({len.ToString("0.##", Ru)})";

        // текст, положение и угол не изменились — на запись не открываем
        if (t.TextString == text
            && t.AlignmentPoint.DistanceTo(want) < 1e-6
            && Math.Abs(t.Rotation - rot) < 1e-9)
            return;

        t.UpgradeOpen();
        t.TextString = text;
        t.Rotation = rot;
        t.AlignmentPoint = want;
        // Recomputes the text's position from the new alignment point.
        t.AdjustAlignment(pl.Database);
    }
}
