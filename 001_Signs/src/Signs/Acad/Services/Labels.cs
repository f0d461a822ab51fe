using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace Signs.Acad.Services;

/// <summary>Подписи: текстовый стиль и надпись под знаком и выносной.</summary>
internal static class Labels
{
    /// <summary>Имя текстового стиля подписей.</summary>
    public const string StyleName = "CK_Подписи";

    /// <summary>Текстовый стиль с поддержкой кириллицы; создаётся, если его ещё нет.</summary>
    public static ObjectId Style(Database db, Transaction tr)
    {
        var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (styles.Has(StyleName))
            return styles[StyleName];

        // Adding a record needs the table open for write.
        styles.UpgradeOpen();
        var record = new TextStyleTableRecord { Name = StyleName, Font = new("Arial", false, false, 0, 0) };
        var id = styles.Add(record);
        tr.AddNewlyCreatedDBObject(record, add: true);
        return id;
    }

    /// <summary>Надпись с выравниванием по точке вставки.</summary>
    public static DBText Add(Database db, Transaction tr, BlockTableRecord owner, string text,
        Point3d at, double rotation, AttachmentPoint justify, ObjectId layer)
    {
        var label = new DBText();
        label.SetDatabaseDefaults(db);
        label.TextStyleId = Style(db, tr);
        // At 1:500 this gives 2 × 500 / 1000 = 1 m.
        label.Height = DrawSettings.LabelHeight;
        label.TextString = text;
        label.Rotation = rotation;
        label.LayerId = layer;
        label.Position = at;
        label.Justify = justify;
        // For justifications other than left, the alignment point places the text.
        label.AlignmentPoint = at;
        owner.AppendEntity(label);
        tr.AddNewlyCreatedDBObject(label, add: true);
        // Пересчёт положения текста по точке выравнивания.
        label.AdjustAlignment(db);
        return label;
    }

    /// <summary>Угол, при котором текст читается снизу или справа.</summary>
    public static double Readable(double angle)
    {
        // C# % keeps the sign of the dividend, so negative angles are shifted into [0, 2π).
        var rotation = angle % (2 * Math.PI);
        if (rotation < 0)
            rotation += 2 * Math.PI;
        // Angles in (90°, 270°] turn by 180° so text never reads upside down, e.g. 200° becomes
        // 20°; the 1e-9 margin keeps exactly 90° as is.
        if (rotation > Math.PI / 2 + 1e-9 && rotation <= 3 * Math.PI / 2 + 1e-9)
            rotation -= Math.PI;
        return rotation;
    }
}
