/*
 * Draws non-linear road markings into the active AutoCAD drawing from catalog geometry, either as
 * a block insert or as loose solid hatches. InsertSymbol creates a named block definition the
 * first time it is needed, filling it with hatches and attribute definitions. It then inserts a
 * reference on the marking's layer, attaches XData, and fills attribute references, placing the
 * number label to the right of the symbol. DrawLocal and DrawWorld transform each region by a
 * matrix and hatch it straight into model space. Each hatch gets XData carrying one instance id
 * shared by the whole call. Every drawing method locks the document and commits its own
 * transaction, and Boundary turns a polyline into a Clipper path.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;
using Signs.Core.Markings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Signs.Acad.Services;

/// <summary>Нелинейная разметка: символы вставляются блоком, полигоны — сплошной штриховкой.</summary>
internal static class NonLinearDrawer
{
	public const string TagNumber = "НОМЕР";
	public const string TagArea = "ПЛОЩАДЬ";

	/// <summary>
	/// Builds the block name from the status prefix, number, chosen variant with commas stripped,
	/// speed suffix and sign. Equal options give equal names, so InsertSymbol reuses the
	/// definition. For example, variant "a,b" adds "_ab". When Variants is non-empty, o.Variant
	/// must be a valid index into it.
	/// </summary>
	public static string BlockName(NonLinearOptions o)
	{
		var m = o.Marking;
		string n = MarkingDrawer.Prefix(o.Status) + "Разметка_" + m.Number;
		if (m.Variants.Length > 0) n += "_" + m.Variants[o.Variant].Replace(",", "");
		if (m.BySpeed) n += o.Fast ? "_св60" : "_до60";
		if (m.Signs != null) n += "_знак " + o.Sign;
		return n;
	}

	/// <summary>
	/// Returns the new reference's id and the catalog area of the symbol. The geometry is fetched
	/// before the transaction, so it is also available to the extents fallback below.
	/// </summary>
	public static (ObjectId id, double area) InsertSymbol(Document doc, NonLinearOptions o, Point3d at, double angle)
	{
		MarkGeometry geo = NonLinearCatalog.Symbol(o);
		Database db = doc.Database;
		using (doc.LockDocument())
		using (Transaction tr = db.TransactionManager.StartTransaction())
		{
			var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
			string blockName = BlockName(o);
			ObjectId btrId;
			// An existing definition is reused as it is, so its hatches and texts are not rebuilt
			// from the current catalog geometry.
			if (bt.Has(blockName)) btrId = bt[blockName];
			else
			{
				var btr = new BlockTableRecord { Name = blockName, Comments = $"Разметка {o.Marking.Number} «{o.Marking.Name}», ГОСТ Р 51256-2018" };
				// The table was opened ForRead, so it must be upgraded before Add.
				bt.UpgradeOpen();
				btrId = bt.Add(btr);
				tr.AddNewlyCreatedDBObject(btr, true);
				foreach (var r in geo.Regions)
				{
					// Hatches inside the block use the identity matrix and layer 0 with an
					// explicit colour. The reference supplies placement and layer.
					AddHatch(db, tr, btr, r.Paths, Matrix3d.Identity,
						MarkingDrawer.ColorFor(r.Color, o.Status, o.Marking.Number), db.LayerZero);
				}
				ObjectId ts = TextStyle(db, tr);
				foreach (var t in geo.Texts)
				{
					var ad = new AttributeDefinition(new(t.X, t.Y, 0), t.Value, t.Tag ?? "НАДПИСЬ", "Надпись", ts)
					{ Height = t.Height, WidthFactor = t.WidthFactor };
					ad.LayerId = db.LayerZero;
					ad.LockPositionInBlock = true;
					ad.Color = MarkingDrawer.ColorFor(o.Marking.Color, o.Status, o.Marking.Number);
					ad.Justify = AttachmentPoint.MiddleCenter; ad.AlignmentPoint = new(t.X, t.Y, 0);
					btr.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
				}
				// k shifts each tag down by 0.30, giving the number tag y = -0.30 and the area tag
				// y = -0.60. The area tag is invisible and locked in place, while the number tag
				// stays movable.
				int k = 0;
				foreach (var tag in new[] { TagNumber, TagArea })
				{
					bool isNum = tag == TagNumber;
					var ad = new AttributeDefinition(new(0, -0.30 - 0.30 * k++, 0), "", tag, isNum ? "Номер разметки" : "Площадь, м²",
						isNum ? Labels.Style(db, tr) : ts)
					{ Height = isNum ? 1.25 : 0.2, Invisible = !isNum };
					ad.LayerId = db.LayerZero;
					ad.LockPositionInBlock = !isNum;
					if (isNum) { ad.Justify = AttachmentPoint.MiddleLeft; ad.AlignmentPoint = ad.Position; }
					btr.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
				}
			}

			ObjectId layer = MarkingDrawer.EnsureLayer(db, tr, MarkingDrawer.LayerName(o.Marking.Number, o.Status),
				MarkingDrawer.ColorFor(o.Marking.Color, o.Status, o.Marking.Number));
			var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
			// The block is rotated a quarter turn less than the given angle.
			var br = new BlockReference(at, btrId) { Rotation = angle - Math.PI / 2 };
			br.SetDatabaseDefaults(db);
			br.LayerId = layer;
			var id = ms.AppendEntity(br);
			tr.AddNewlyCreatedDBObject(br, true);
			double area = geo.Area;
			MarkingDrawer.EnsureRegAppPublic(db, tr);
			br.XData = MarkData(o, o.Marking.Color, area, "шт.", 1, Guid.NewGuid().ToString("N"));
			Point3d labelPt;
			try
			{
				// GeometricExtents can throw on very long texts, which is why the catch estimates
				// the label position from text sizes instead.
				var ext = br.GeometricExtents;
				labelPt = new(ext.MaxPoint.X + DrawSettings.LabelHeight * 0.4, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, at.Z);
			}
			catch (Autodesk.AutoCAD.Runtime.Exception)
			{
				// сверхдлинные тексты дают ошибку «Bounding Box» — ставим подпись по оценке ширины
				double w = geo.Texts.Count > 0
					? System.Linq.Enumerable.Max(geo.Texts, x => x.Height * x.WidthFactor * Math.Max(1, (x.Value ?? "").Length) * 0.5)
					: 1;
				labelPt = new(at.X + w + DrawSettings.LabelHeight, at.Y + (System.Linq.Enumerable.FirstOrDefault(geo.Texts)?.Y ?? 0), at.Z);
			}
			// Area is formatted in Russian culture, so 1.5 becomes "1,5" and trailing zeros are
			// dropped.
			var values = new Dictionary<string, string> { [TagNumber] = o.Marking.Number, [TagArea] = area.ToString("0.###", Ru) };
			var def = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
			foreach (ObjectId adId in def)
			{
				// Hatches and constant attribute definitions are skipped. Only non-constant
				// definitions get references.
				if (tr.GetObject(adId, OpenMode.ForRead) is not AttributeDefinition d || d.Constant) continue;
				var ar = new AttributeReference();
				ar.SetAttributeFromBlock(d, br.BlockTransform);
				if (values.TryGetValue(d.Tag, out var v)) ar.TextString = v;
				// The visible number attribute ignores block scale and rotation: it takes
				// LabelHeight, zero rotation and the computed labelPt. AdjustAlignment recomputes
				// its position after the alignment change.
				if (d.Tag == TagNumber && !d.Invisible)
				{
					ar.Height = DrawSettings.LabelHeight;
					ar.Rotation = 0;
					ar.Justify = AttachmentPoint.MiddleLeft;
					ar.AlignmentPoint = labelPt;
					ar.AdjustAlignment(db);
				}
				else if (!values.ContainsKey(d.Tag) && o.Marking.Number == "1.22" && !string.IsNullOrWhiteSpace(o.Text)) ar.TextString = o.Text;
				br.AttributeCollection.AppendAttribute(ar); tr.AddNewlyCreatedDBObject(ar, true);
			}
			tr.Commit();
			return (id, area);
		}
	}

	public static double DrawLocal(Document doc, NonLinearOptions o, MarkGeometry geo, Point3d origin, double angle, double length = 0)
	{
		// Points are rotated about the origin first, then moved to origin. The quantity is the
		// given length, or the geometry area when length is not positive.
		var m = Matrix3d.Displacement(origin.GetAsVector()) * Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
		return DrawWorld(doc, o, geo, m, "п.м", length > 0 ? length : geo.Area);
	}

	/// <summary>Полигональная разметка: заливка в мировой плоскости XY.</summary>
	public static double DrawWorld(Document doc, NonLinearOptions o, MarkGeometry geo, Matrix3d m)
	{
		// Area-based variant: the unit is square metres and the quantity is the geometry area.
		return DrawWorld(doc, o, geo, m, "м²", geo.Area);
	}

	/// <summary>Текстовое описание разметки с учётом выбранных параметров.</summary>
	public static string Characteristic(NonLinearOptions o)
	{
		var m = o.Marking;
		// Three marking numbers get fixed wording. Width P is printed with up to two decimals in
		// Russian culture, so 4.5 becomes "4,5".
		if (m.Number == "1.14.1")
			return "Обозначение места пешеходного перехода шириной " + o.P.ToString("0.##", Ru)
				+ " м, ширина полосы - 0,4 м, расстояние между полосами - 0,6 м"
				+ (o.Variant == 1 ? ", с заполнением желтого цвета" : "");
		if (m.Number == "1.14.2")
			return "Обозначение места пешеходного перехода с разделением потоков шириной "
				+ o.P.ToString("0.##", Ru) + " м, ширина полосы - 0,4 м, расстояние между полосами - 0,6 м";
		if (m.Number == "1.26")
			return m.Name + " (" + m.Variants[o.Variant] + ")";
		string d = m.Name;
		if (m.Variants.Length > 0) d += " (" + m.Variants[o.Variant] + ")";
		if (m.BySpeed) d += o.Fast ? ", разрешённая скорость более 60 км/ч" : ", разрешённая скорость 60 км/ч и менее";
		if (m.Signs != null) d += ", знак " + o.Sign;
		if (m.Number == "1.22")
			d += " «" + (string.IsNullOrWhiteSpace(o.Text) ? m.Text : o.Text) + "»";
		return d;
	}

	/// <summary>
	/// The XData layout is positional: app name, number, colour text, three zero reals, a zero
	/// short, area, unit, quantity, characteristic and instance id. Readers depend on this order.
	/// </summary>
	private static ResultBuffer MarkData(NonLinearOptions o, MarkingColor color, double area, string unit, double qty, string instance)
	{
		return new ResultBuffer(
			new TypedValue(1001, MarkingDrawer.RegApp), new TypedValue(1000, o.Marking.Number),
			new TypedValue(1000, MarkingDrawer.ColorText(color, o.Status, o.Marking.Number)),
			new TypedValue(1040, 0.0), new TypedValue(1040, 0.0), new TypedValue(1040, 0.0),
			new TypedValue(1070, (short)0), new TypedValue(1040, area), new TypedValue(1000, unit),
			new TypedValue(1040, qty), new TypedValue(1000, Characteristic(o)),
			new TypedValue(1000, instance));
	}

	/// <summary>
	/// One instance id is shared by all hatches of this call, so they can be grouped as one
	/// marking.
	/// </summary>
	public static double DrawWorld(Document doc, NonLinearOptions o, MarkGeometry geo, Matrix3d m, string unit, double qty)
	{
		string instance = Guid.NewGuid().ToString("N");
		Database db = doc.Database;
		using (doc.LockDocument())
		using (Transaction tr = db.TransactionManager.StartTransaction())
		{
			ObjectId layer = MarkingDrawer.EnsureLayer(db, tr, MarkingDrawer.LayerName(o.Marking.Number, o.Status),
				MarkingDrawer.ColorFor(o.Marking.Color, o.Status, o.Marking.Number));
			MarkingDrawer.EnsureRegAppPublic(db, tr);
			var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
			// подпись — за крайней правой точкой символа, по его высоте
			double maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
			// Bounds are taken over the transformed points. If no region has points, maxX stays at
			// MinValue and no label is added.
			foreach (var r in geo.Regions)
				foreach (var pt in r.Paths.SelectMany(pp => pp))
				{
					var w = new Point3d(pt.x, pt.y, 0).TransformBy(m);
					maxX = Math.Max(maxX, w.X);
					minY = Math.Min(minY, w.Y);
					maxY = Math.Max(maxY, w.Y);
				}
			if (maxX > double.MinValue)
				Labels.Add(db, tr, ms, o.Marking.Number,
					new Point3d(maxX + DrawSettings.LabelHeight * 0.4, (minY + maxY) / 2, 0),
					0, AttachmentPoint.MiddleLeft, layer);
			foreach (var r in geo.Regions)
			{
				// Regions with no paths produce no hatch and no XData.
				if (r.Paths.Count == 0) continue;
				var h = AddHatch(db, tr, ms, r.Paths, m, MarkingDrawer.ColorFor(r.Color, o.Status, o.Marking.Number), layer);
				// Area is measured on the untransformed paths. This matches the drawn area because
				// the matrices built here only rotate and move.
				double sq = Math.Abs(Clipper.Area(r.Paths));
				// Only the first region carries the quantity, so summing quantities over the
				// instance counts it once.
				h.XData = MarkData(o, r.Color, sq, unit, ReferenceEquals(r, geo.Regions[0]) ? qty : 0, instance);
			}
			tr.Commit();
		}
		// Returns the geometry area even when a length-based quantity was written to XData.
		return geo.Area;
	}

	private static Hatch AddHatch(Database db, Transaction tr, BlockTableRecord owner, PathsD paths, Matrix3d m, Color color, ObjectId layer)
	{
		var h = new Hatch();
		h.SetDatabaseDefaults(db);
		h.LayerId = layer;
		h.Color = color;
		// The hatch is added to its owner and transaction before its pattern and loops are set.
		owner.AppendEntity(h);
		tr.AddNewlyCreatedDBObject(h, true);
		h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
		h.HatchStyle = HatchStyle.Normal;
		foreach (var path in paths)
		{
			// Paths with fewer than three points cannot enclose an area and are skipped.
			if (path.Count < 3) continue;
			var outer = new Point2dCollection();
			var bulges = new DoubleCollection();
			foreach (var p in path)
			{
				var wp = new Point3d(p.x, p.y, 0).TransformBy(m);
				outer.Add(new Point2d(wp.X, wp.Y));
				bulges.Add(0);
			}
			// The first point is repeated to close the loop. Each vertex has a zero bulge, so
			// every edge is straight.
			outer.Add(outer[0]);
			bulges.Add(0);
			h.AppendLoop(HatchLoopTypes.Polyline, outer, bulges);
		}
		h.EvaluateHatch(true);
		return h;
	}

	private static ObjectId TextStyle(Database db, Transaction tr)
	{
		var t = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
		// The style is reused if present. Otherwise it is created with an Arial Narrow font.
		if (t.Has("CK_Разметка")) return t["CK_Разметка"];
		t.UpgradeOpen();
		var rec = new TextStyleTableRecord { Name = "CK_Разметка", Font = new FontDescriptor("Arial Narrow", true, false, 0, 0) };
		var id = t.Add(rec);
		tr.AddNewlyCreatedDBObject(rec, true);
		return id;
	}

	/// <summary>Контур полилинии; дуговые сегменты аппроксимируются 16 точками.</summary>
	public static PathD Boundary(Polyline pl)
	{
		var path = new PathD();
		// An arc segment is sampled at 16 points from its start up to, but not including, its end.
		// The next vertex then supplies the end point.
		for (int i = 0; i < pl.NumberOfVertices; i++)
		{
			if (pl.GetSegmentType(i) == SegmentType.Arc)
			{
				var arc = pl.GetArcSegment2dAt(i);
				for (int k = 0; k < 16; k++)
				{
					var p = arc.EvaluatePoint(arc.GetParameterOf(arc.StartPoint)
						+ (arc.GetParameterOf(arc.EndPoint) - arc.GetParameterOf(arc.StartPoint)) * k / 16.0);
					path.Add(new PointD(p.X, p.Y));
				}
			}
			else
			{
				var p = pl.GetPoint2dAt(i);
				path.Add(new PointD(p.X, p.Y));
			}
		}
		return path;
	}

	/// <summary>
	/// The Russian culture uses a decimal comma in all formatted numbers here.
	/// </summary>
	private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
}
