// A stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput), used because AutoCAD cannot run
// here. Prompts read the user's answers line by line from Host.Input.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// Prompt types follow AutoCAD's EditorInput API, but every prompt is answered by a typed line
/// rather than by picking on screen, and only the options that the Editor methods read have any
/// effect.
/// </summary>
public enum PromptStatus { Error = -5001, Cancel = -5002, Keyword = -5005, None = 5000, OK = 5100 }

public sealed class KeywordCollection
{
    internal readonly List<string> Names = new();
    public void Add(string globalName) => Names.Add(globalName);
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) => Message = message;
    public string Message { get; set; }
    public KeywordCollection Keywords { get; } = new();
}

public sealed class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
    /// <summary>
    /// GetPoint never reads UseBasePoint or BasePoint, so no rubber-band line from the base point
    /// appears as it does in AutoCAD, and the typed point is returned as entered.
    /// </summary>
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
}

public sealed class PromptAngleOptions : PromptOptions
{
    public PromptAngleOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
    public double DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string messageAndKeywords) : base(messageAndKeywords) { }
    public bool AllowNone { get; set; }
}

public sealed class PromptEntityOptions : PromptOptions
{
    internal string Reject = "";
    internal readonly List<(Type Type, bool Exact)> Allowed = new();
    public PromptEntityOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
    public void SetRejectMessage(string message) => Reject = message;
    public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus s, string t, Point3d v = default) : base(s, t) => Value = v;
    public Point3d Value { get; }
}

public sealed class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus s, string t, double v = 0) : base(s, t) => Value = v;
    public double Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus s, string t, ObjectId id = default) : base(s, t) => ObjectId = id;
    public ObjectId ObjectId { get; }
}

public sealed class SelectionSet
{
    private readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) => _ids = ids;
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(SelectionSet? value) => Value = value!;
    public PromptStatus Status => Value is null ? PromptStatus.Error : PromptStatus.OK;
    public SelectionSet Value { get; }
}

/// <summary>
/// Командная строка: сообщения — в стандартный вывод, ответы — строками из Host.Input. Пустая
/// строка — Enter; конец ввода или *Cancel* — отмена; ключевое слово — по началу, без учёта
/// регистра; точка — «x,y» или «x,y,z»; угол — в градусах (или точка от базовой); объект —
/// описатель в шестнадцатеричном виде. Неподходящий ответ — сообщение и повтор запроса.
/// </summary>
public sealed class Editor
{
    private readonly Document _doc;
    private ObjectId[] _implied = [];
    internal Editor(Document doc) => _doc = doc;

    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    public void WriteMessage(string message, params object[] parameter) =>
        Console.Out.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

    /// <summary>Asks once: Cancel, None (empty line), Keyword or OK with the text typed.</summary>
    private (PromptStatus, string) Read(PromptOptions o)
    {
        Console.Out.Write(o.Message);
        var s = Host.Input.ReadLine()?.Trim();
        if (s == null || s.Equals("*Cancel*", StringComparison.OrdinalIgnoreCase))
        {
            Console.Out.Write("*Cancel*");
            return (PromptStatus.Cancel, "");
        }
        Console.Out.Write(s);
        if (s.Length == 0) return (PromptStatus.None, "");
        var kw = o.Keywords.Names.FirstOrDefault(k => k.Equals(s, StringComparison.OrdinalIgnoreCase))
            ?? o.Keywords.Names.FirstOrDefault(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        return kw != null ? (PromptStatus.Keyword, kw) : (PromptStatus.OK, s);
    }

    private static Point3d? ParsePoint(string s)
    {
        var v = s.Split(',');
        var d = new double[3];
        if (v.Length is < 2 or > 3) return null;
        for (int i = 0; i < v.Length; i++)
            if (!double.TryParse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d[i])) return null;
        return new Point3d(d[0], d[1], d[2]);
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        while (true)
        {
            var (st, s) = Read(options);
            if (st == PromptStatus.None && !options.AllowNone) continue;
            if (st != PromptStatus.OK) return new(st, s);
            if (ParsePoint(s) is { } p) return new(st, s, p);
            WriteMessage("\nPoint or option keyword required.");
        }
    }

    public PromptDoubleResult GetAngle(PromptAngleOptions options)
    {
        while (true)
        {
            var (st, s) = Read(options);
            if (st == PromptStatus.None && options.UseDefaultValue) return new(PromptStatus.OK, s, options.DefaultValue);
            if (st == PromptStatus.None && !options.AllowNone) continue;
            if (st != PromptStatus.OK) return new(st, s);
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var deg))
                return new(st, s, ((deg * Math.PI / 180) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI));
            if (options.UseBasePoint && ParsePoint(s) is { } p)
            {
                var v = p - options.BasePoint;
                return new(st, s, (Math.Atan2(v.Y, v.X) + 2 * Math.PI) % (2 * Math.PI));
            }
            WriteMessage("\nRequires numeric angle or second point.");
        }
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (true)
        {
            var (st, s) = Read(options);
            if (st == PromptStatus.None && !options.AllowNone) continue;
            if (st == PromptStatus.Keyword) return new(PromptStatus.OK, s);
            if (st != PromptStatus.OK) return new(st, s);
            WriteMessage("\nInvalid option keyword.");
        }
    }

    /// <summary>Объект модели по описателю; класс сверяется с AddAllowedClass.</summary>
    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            var (st, s) = Read(options);
            if (st == PromptStatus.None && !options.AllowNone) continue;
            if (st != PromptStatus.OK) return new(st, s);
            var db = _doc.Database;
            if (!long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
                || !db.TryGetObjectId(new Handle(h), out var id) || id.IsErased
                || id.Obj is not Entity { Owner: BlockTableRecord { Name: Database.ModelSpaceName } } e)
            {
                WriteMessage("\n*Invalid selection*");
                continue;
            }
            if (options.Allowed.Count == 0 || options.Allowed.Any(a => a.Exact ? e.GetType() == a.Type : a.Type.IsInstanceOfType(e)))
                return new(st, s, id);
            WriteMessage(options.Reject);
        }
    }

    /// <summary>Выбор, сделанный до команды; пустой — статус Error.</summary>
    public PromptSelectionResult SelectImplied()
    {
        var ids = _implied.Where(i => i.IsValid && !i.IsErased).ToArray();
        return new(ids.Length > 0 ? new SelectionSet(ids) : null);
    }

    public void SetImpliedSelection(ObjectId[] selectedObjects)
    {
        _implied = (ObjectId[])selectedObjects.Clone();
        _doc.RaiseImpliedSelectionChanged();
    }
}
