/*
 * Builds a road sign in the drawing from its catalog picture, whose contours are scaled from
 * millimetres to metres. EnsureBlock creates a block definition only once per name. The definition
 * has a backing wipeout, white areas as wipeouts, coloured areas as solid hatches, the outline,
 * plain texts, attribute texts and service attributes. Insert opens the document and a
 * transaction, then gets or creates the block and the layer. It places a scaled reference in model
 * space and adds attribute references, filled from the sign definition by tag. Existing signs are
 * drawn in grey and named with their own prefix, and temporary signs get a stage on their layer.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Core.Signs;

namespace Signs.Acad.Services;

/// <summary>Рисует знак в чертеже по контурам изображения из каталога:
/// определение блока и вхождение с атрибутами, заполняемыми при вставке.
/// Контуры заданы в мм, чертеж ведётся в метрах.</summary>
internal static class SignDrawer
{
    /// <summary>
    /// Tags of the service attributes that EnsureBlock defines and Insert fills with the sign
    /// number, size name, mount text and stage.
    /// </summary>
    public const string TagNumber = "НОМЕР", TagSize = "ТИПОРАЗМЕР", TagMount = "КРЕПЛЕНИЕ", TagStage = "ЗАХВАТКА";
    /// <summary>
    /// Multiplier from catalog millimetres to drawing units in metres; for example, 700 mm becomes
    /// 0.7.
    /// </summary>
    private const double Mm = 0.001;
    /// <summary>Префиксы имён блоков и слоёв для существующих и временных знаков.</summary>
    public const string ExistPrefix = "Сущ_", TempPrefix = "Времен_";
    public const string TextStyleName = "CK_Знаки";

    /// <summary>
    /// Text stored in the mount attribute; every value other than Support and Post, including
    /// Facade, maps to the facade text.
    /// </summary>
    public static string MountName(SignMount m) => m switch
    {
        SignMount.Support => "на опоре",
        SignMount.Post => "на стойке",
        _ => "на фасаде",
    };

    /// <summary>
    /// The size name is appended only when the sign has more than one size, so a single-size sign
    /// gets one block name. Status adds its prefix, so project, existing and temporary versions of
    /// the same sign are separate blocks.
    /// </summary>
    public static string BlockName(SignDef d, SignSize s, SignStatus status = SignStatus.Project) =>
        Prefix(status) + "Знак_" + (d.Sizes.Length > 1 ? d.Number + "_" + s.Name : d.Number);

    public static string Prefix(SignStatus s) => s switch
    {
        SignStatus.Temporary => TempPrefix,
        SignStatus.Existing => ExistPrefix,
        _ => "",
    };

    /// <summary>
    /// Layer names ignore the size, so all sizes of one sign share a layer. Only temporary signs
    /// with stage &gt; 0 get a stage prefix; for Temporary with stage 2 the result is
    /// "Захват2_Времен_Знак_" followed by the number.
    /// </summary>
    public static string LayerName(SignDef d, SignStatus status = SignStatus.Project, int stage = 0) =>
        (status == SignStatus.Temporary && stage > 0 ? StagePrefix(stage) : "") + Prefix(status) + "Знак_" + d.Number;

    /// <summary>Префикс слоя временных знаков по номеру захватки.</summary>
    public static string StagePrefix(int stage) => "Захват" + stage + "_";

    /// <summary>Определение блока знака; если оно уже есть — возвращается готовое.</summary>
    public static ObjectId EnsureBlock(Database db, Transaction tr, SignDef d, SignSize s,
        SignStatus status = SignStatus.Project)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var name = BlockName(d, s, status);
        // An existing definition is returned unchanged, so catalog changes do not reach blocks
        // already in the drawing under the same name.
        if (bt.Has(name)) return bt[name];
        var gray = status == SignStatus.Existing;
        // Start of the block comment text, completed by "нак" in the interpolated string below.
        string gname = status == SignStatus.Temporary ? "Временный з" : status == SignStatus.Existing ? "Существующий з" : "З";

        var rec = new BlockTableRecord
        {
            Name = name,
            Origin = Point3d.Origin,
            Comments = $"{gname}нак {d.Number} «{d.Name}», типоразмер {s.Name}, ГОСТ Р 52290-2024",
        };
        // The table was opened for read and must be upgraded before Add.
        bt.UpgradeOpen();
        var brId = bt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);

        var z0 = db.LayerZero;

        // Геометрия — в мм.
        var pic = SignCatalog.Picture(d, s, status == SignStatus.Temporary);

        // Подложка по внешнему контуру знака — маскировка на слое 0.
        var outer = new Point2dCollection();
        // Flattened outer contour converted to metres; the first point is repeated to close the
        // wipeout boundary.
        foreach (var (x, y) in pic.Outer.Flatten()) outer.Add(new Point2d(x * Mm, y * Mm));
        outer.Add(outer[0]);
        var backing = new Wipeout(); backing.SetDatabaseDefaults(db);
        backing.SetFrom(outer, Vector3d.ZAxis);
        // Appended first, so every fill, outline and text added later lies above it in the block.
        backing.LayerId = z0; rec.AppendEntity(backing); tr.AddNewlyCreatedDBObject(backing, true);
        foreach (var (col, layer) in pic.Layers)
        {
            // Colour groups without contours are skipped, so no empty hatch is created.
            if (layer.Count == 0) continue;
            if (col == SignColor.White)
            {
                // Белые места — маскировкой на слое 0.
                foreach (var c in layer)
                {
                    var rv = new Point2dCollection();
                    foreach (var (x, y) in c.Flatten()) rv.Add(new Point2d(x * Mm, y * Mm));
                    // A flattened white contour with fewer than three points encloses no area and
                    // is skipped.
                    if (rv.Count < 3) continue;
                    rv.Add(rv[0]);
                    var rw = new Wipeout(); rw.SetDatabaseDefaults(db);
                    rw.SetFrom(rv, Vector3d.ZAxis);
                    rw.LayerId = z0; rec.AppendEntity(rw); tr.AddNewlyCreatedDBObject(rw, true);
                }
                continue;
            }
            // Цветные места — сплошной штриховкой.
            var hat = new Hatch();
            hat.SetDatabaseDefaults(db); hat.LayerId = z0;
            hat.Color = DisplayColor(col);
            // The hatch is attached to the block and the transaction before its pattern and loops
            // are set.
            rec.AppendEntity(hat); tr.AddNewlyCreatedDBObject(hat, true);
            hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hat.HatchStyle = HatchStyle.Normal;
            foreach (var c in layer)
            {
                // Each contour becomes one polyline loop with its bulges kept, so arcs stay exact;
                // contours with under two vertices are skipped.
                if (c.V.Count < 2) continue;
                var pts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (var v in c.V) { pts.Add(new Point2d(v.X * Mm, v.Y * Mm)); bulges.Add(v.Bulge); }
                // The loop is closed by repeating the first point with a zero bulge.
                pts.Add(pts[0]); bulges.Add(0);
                hat.AppendLoop(HatchLoopTypes.Polyline, pts, bulges);
            }
            // Evaluated once, after all loops of this colour are added.
            hat.EvaluateHatch(true);
        }
        // Контур щита — отдельной полилинией.
        var plin = new Polyline(); plin.SetDatabaseDefaults(db);
        // The outline uses the unflattened vertices with their bulges and is drawn in ACI 8.
        for (int i = 0; i < pic.Outer.V.Count; i++)
        {
            var v = pic.Outer.V[i];
            plin.AddVertexAt(i, new Point2d(v.X * Mm, v.Y * Mm), v.Bulge, 0, 0);
        }
        plin.Closed = true;
        plin.LayerId = z0; plin.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
        rec.AppendEntity(plin); tr.AddNewlyCreatedDBObject(plin, true);

        var style = EnsureTextStyle(db, tr);
        // Non-attribute texts become plain texts in the block; attribute texts follow as
        // definitions.
        foreach (var t in pic.Texts.Where(q => !q.IsAttribute))
        {
            var dt = new DBText { Position = new Point3d(t.X * Mm, t.Y * Mm, 0), TextString = t.Default,
                Height = t.Height * Mm, Rotation = t.Rotation, WidthFactor = t.WidthFactor,
                LayerId = z0, Color = DisplayColor(t.Color), TextStyleId = style };
            // Justify values 0 and BaseLeft keep the default placement. Any other value needs an
            // alignment point, which is set to the same position.
            if ((AttachmentPoint)t.Justify != AttachmentPoint.BaseLeft && t.Justify != 0) { dt.Justify = (AttachmentPoint)t.Justify; dt.AlignmentPoint = dt.Position; }
            rec.AppendEntity(dt); tr.AddNewlyCreatedDBObject(dt, true);
        }

        // Надписи знака, задаваемые атрибутами.
        foreach (var t in pic.Texts.Where(q => q.IsAttribute))
        {
            // Attribute texts lock their position, so they move only with the sign.
            var ad = new AttributeDefinition(new Point3d(t.X * Mm, t.Y * Mm, 0), t.Default, t.Tag, "Значение на знаке", style)
            {
                Height = t.Height * Mm, Rotation = t.Rotation, WidthFactor = t.WidthFactor,
                LayerId = z0, Color = DisplayColor(t.Color), LockPositionInBlock = true,
            };
            if ((AttachmentPoint)t.Justify != AttachmentPoint.BaseLeft && t.Justify != 0)
            {
                ad.Justify = (AttachmentPoint)t.Justify; ad.AlignmentPoint = new Point3d(t.X * Mm, t.Y * Mm, 0);
            }
            rec.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
        }

        // Служебные атрибуты: номер — видимая подпись справа от знака, остальные скрыты под ним.
        double ah = 0.05; int hidden = 0;
        // The stage field is added only for temporary signs, so other blocks have no stage
        // attribute.
        var charFields = new List<(string Tag, string Prompt)>
        {
            (TagNumber, "Номер знака"), (TagSize, "Типоразмер"), (TagMount, "Способ крепления"),
        };
        if (status == SignStatus.Temporary) charFields.Add((TagStage, "Номер захватки"));
        foreach (var (tag, prompt) in charFields)
        {
            var first = tag == TagNumber;
            // The number sits right of the sign at half its height: for a 700×500 mm picture that
            // is (0.45, 0.25). Hidden fields stack below the origin at y = -0.08, -0.15 and -0.22,
            // because hidden grows only in the non-number branch.
            var ad = new AttributeDefinition(first
                    ? new Point3d(pic.Width / 2000.0 + 0.1, pic.Height / 2000.0, 0)
                    : new Point3d(0, -0.08 - hidden++ * 0.07, 0),
                "", tag, prompt, first ? Labels.Style(db, tr) : db.Textstyle)
            { Height = first ? 0.25 : ah, Invisible = !first, LayerId = z0, LockPositionInBlock = !first };
            if (first) { ad.Justify = AttachmentPoint.MiddleLeft; ad.AlignmentPoint = ad.Position; }
            rec.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
        }
        // DisplayColor is a local function and captures gray from above.
        return brId;

        // Существующий знак — оттенками серого, остальные — обычной палитрой.
        Color DisplayColor(SignColor c) => gray ? Gray(c) : AcadColor(c);
    }

    /// <summary>Вставляет знак: блок, слой по группе, атрибуты с подстановкой значений.</summary>
    /// <param name="postId">Опора, к которой привязывается вхождение; пустой — без привязки.</param>
    public static ObjectId Insert(Autodesk.AutoCAD.ApplicationServices.Document doc, SignDef d, SignSize s,
        SignMount mount, Point3d at, double angle, SignStatus status = SignStatus.Project, int stage = 1, ObjectId postId = default)
    {
        var db = doc.Database;
        // The document is locked so the database can be changed while the transaction is open.
        using var lk = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var block = EnsureBlock(db, tr, d, s, status);
        // Existing signs always use group 0, so their layer is created in ACI 8 whatever their
        // real group.
        var layer = EnsureLayer(db, tr, LayerName(d, status, stage), status == SignStatus.Existing ? 0 : d.Group);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // A non-positive setting falls back to scale 1.
        var scale = DrawSettings.SignScale > 0 ? DrawSettings.SignScale : 1;
        var br = new BlockReference(at, block) { Rotation = angle, ScaleFactors = new Scale3d(scale) };
        br.SetDatabaseDefaults(db);
        br.LayerId = layer;
        var brId = ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
        // Links the new reference to the post only when a post id is given.
        if (!postId.IsNull) PostDrawer.Link(tr, db, brId, postId);

        // The stage value is always prepared but used only when the block defines that tag, as
        // temporary blocks do.
        var values = new Dictionary<string, string>
        {
            [TagNumber] = d.Number, [TagSize] = s.Name, [TagMount] = MountName(mount), [TagStage] = stage.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // Точка видимой подписи номера — справа от знака, в координатах вхождения.
        var pictOf = SignCatalog.Picture(d, s, status == SignStatus.Temporary);
        // The offset from the sign is divided by the scale, so after the block transform it stays
        // 0.4 × LabelHeight in drawing units; a 700 mm width with LabelHeight 2.5 and scale 1
        // gives x = 1.35 before transforming.
        var label = new Point3d(pictOf.Width / 2000.0 + DrawSettings.LabelHeight * 0.4 / scale, pictOf.Height / 2000.0, 0)
            .TransformBy(br.BlockTransform);
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(block, OpenMode.ForRead))
        {
            // Only non-constant attribute definitions get references on the insert.
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var ar = new AttributeReference();
            ar.SetAttributeFromBlock(ad, br.BlockTransform);
            // Tags without a prepared value keep the definition's default text.
            ar.TextString = values.TryGetValue(ad.Tag, out var v) ? v : ad.TextString;
            // Only the visible number attribute is restyled, with height and alignment from the
            // settings instead of the block's 0.25.
            if (ad.Tag == TagNumber && !ad.Invisible)
            {
                // Видимая подпись номера: высота из настроек, поворот по знаку; у существующего знака — цвет 7.
                ar.Height = DrawSettings.LabelHeight; ar.Rotation = angle;
                if (status == SignStatus.Existing) ar.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                ar.Justify = AttachmentPoint.MiddleLeft; ar.AlignmentPoint = label;
                // After Justify and AlignmentPoint change, AdjustAlignment recomputes the text
                // position.
                ar.AdjustAlignment(db);
            }
            br.AttributeCollection.AppendAttribute(ar);
            tr.AddNewlyCreatedDBObject(ar, true);
        }
        // Without the commit, disposing the transaction discards the block, layer and reference.
        tr.Commit();
        return brId;
    }

    private static ObjectId EnsureTextStyle(Database db, Transaction tr)
    {
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // An existing style is reused by name, so its font is set only when the style is created.
        if (table.Has(TextStyleName)) return table[TextStyleName];
        table.UpgradeOpen();
        var rec = new TextStyleTableRecord { Name = TextStyleName, Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor("Arial", true, false, 0, 0) };
        var id = table.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    private static ObjectId EnsureLayer(Database db, Transaction tr, string name, int group)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return lt[name];
        lt.UpgradeOpen();
        // Colour is chosen only when the layer is created: group 4 gives ACI 5, group 7 falls to
        // ACI 3, and later changes to the group do not recolour an existing layer.
        short color = group switch { 0 => 8, 1 or 2 or 3 => 1, 4 or 5 => 5, _ => 3 };  // ACI по группе знака
        var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        var id = lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    /// <summary>Оттенок серого по цвету печатного места — для существующих знаков.</summary>
    internal static Color Gray(SignColor c) => c switch
    {
        SignColor.Black => Color.FromColorIndex(ColorMethod.ByAci, 7),
        SignColor.Red => Color.FromRgb(110, 110, 110),
        SignColor.Blue => Color.FromRgb(80, 80, 80),
        SignColor.Green => Color.FromRgb(130, 130, 130),
        SignColor.Brown => Color.FromRgb(95, 95, 95),
        SignColor.Gray => Color.FromRgb(150, 150, 150),
        SignColor.Orange => Color.FromRgb(175, 175, 175),
        SignColor.Yellow => Color.FromRgb(205, 205, 205),
        _ => Color.FromRgb(255, 255, 255),
    };

    /// <summary>
    /// Colours not listed, such as white, fall through to RGB 255,255,255, as in Gray.
    /// </summary>
    internal static Color AcadColor(SignColor c) => c switch
    {
        SignColor.Black => Color.FromColorIndex(ColorMethod.ByAci, 7),
        SignColor.Red => Color.FromRgb(200, 16, 30),      // красный
        SignColor.Blue => Color.FromRgb(0, 82, 165),      // синий
        SignColor.Yellow => Color.FromRgb(250, 200, 0),   // желтый
        SignColor.Green => Color.FromRgb(0, 120, 60),     // зеленый
        SignColor.Brown => Color.FromRgb(120, 60, 20),    // коричневый
        SignColor.Orange => Color.FromRgb(240, 120, 0),   // оранжевый
        SignColor.Gray => Color.FromRgb(128, 128, 128),   // серый
        _ => Color.FromRgb(255, 255, 255),                // белый
    };
}
