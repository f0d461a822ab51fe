// A stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices: the drawing database,
// transactions, symbol tables, XData), used because AutoCAD cannot run here.
using System.Collections;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Описатель объекта: шестнадцатеричное число, уникальное в чертеже.</summary>
public readonly record struct Handle(long Value)
{
    public override string ToString() => Value.ToString("X");
}

/// <summary>Идентификатор объекта; здесь — ссылка на сам объект в памяти.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal readonly DBObject? Obj;
    internal ObjectId(DBObject o) => Obj = o;

    public static ObjectId Null => default;
    public bool IsNull => Obj is null;
    /// <summary>Объект есть в чертеже (в том числе стёртый); откаченный — нет.</summary>
    public bool IsValid => Obj?.Database != null;
    public bool IsErased => Obj?.IsErased ?? false;
    public Database Database => Obj?.Database!;
    public Handle Handle => Obj?.Handle ?? default;
    public RXClass ObjectClass => RXClass.Of(Obj!.GetType());

    public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
    public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
    public override int GetHashCode() => Obj is null ? 0 : RuntimeHelpers.GetHashCode(Obj);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

/// <summary>Класс объекта с его именем в DXF.</summary>
public sealed class RXClass
{
    private static readonly Dictionary<Type, RXClass> Cache = new();
    private RXClass(string dxf) => DxfName = dxf;
    public string DxfName { get; }

    internal static RXClass Of(Type t)
    {
        if (!Cache.TryGetValue(t, out var c))
            Cache[t] = c = new(t.Name switch
            {
                "BlockReference" => "INSERT", "Polyline" => "LWPOLYLINE", "DBText" => "TEXT", "Table" => "ACAD_TABLE",
                "AttributeDefinition" => "ATTDEF", "AttributeReference" => "ATTRIB", "BlockTableRecord" => "BLOCK_RECORD",
                "LayerTableRecord" => "LAYER", "LinetypeTableRecord" => "LTYPE", "TextStyleTableRecord" => "STYLE",
                "RegAppTableRecord" => "APPID", "DBDictionary" => "DICTIONARY", var n => n.ToUpperInvariant(),
            });
        return c;
    }
}

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

/// <summary>
/// Only four XData codes are defined in this stub; AutoCAD's DxfCode enumeration has many more
/// members.
/// </summary>
public enum DxfCode
{
    ExtendedDataRegAppName = 1001, ExtendedDataHandle = 1005, ExtendedDataReal = 1040, ExtendedDataInteger16 = 1070,
}

/// <summary>Значение с DXF-кодом.</summary>
public readonly struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
    public override string ToString() => FormattableString.Invariant($"({TypeCode},{Value})");
}

/// <summary>Список значений с DXF-кодами (XData).</summary>
public sealed class ResultBuffer : IEnumerable<TypedValue>
{
    private readonly List<TypedValue> _items;
    public ResultBuffer(params TypedValue[] values) => _items = new(values);
    public void Add(TypedValue value) => _items.Add(value);
    public TypedValue[] AsArray() => _items.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DBObjectCollection : List<DBObject> { }

public class ObjectIdCollection : List<ObjectId>
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
}

public sealed class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject o) => DBObject = o;
    public DBObject DBObject { get; }
}

public sealed class IdMappingEventArgs : EventArgs
{
    internal IdMappingEventArgs(IdMapping m) => IdMapping = m;
    public IdMapping IdMapping { get; }
}

/// <summary>Пара «исходный — клон» при глубоком копировании.</summary>
public readonly struct IdPair
{
    /// <summary>
    /// isOwnerXlated is ignored and has no property here, whereas AutoCAD's IdPair exposes it as
    /// IsOwnerXlated.
    /// </summary>
    public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
    {
        Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary;
    }
    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned { get; }
    public bool IsPrimary { get; }
}

/// <summary>Соответствие исходных объектов их клонам.</summary>
public sealed class IdMapping : IEnumerable<IdPair>
{
    private readonly Dictionary<ObjectId, IdPair> _pairs = new();
    public void Add(IdPair pair) => _pairs[pair.Key] = pair;
    public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
    public IdPair this[ObjectId key] => _pairs[key];
    public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Масштаб аннотаций: Scale = единицы листа / единицы чертежа.</summary>
public sealed class AnnotationScale
{
    public double PaperUnits { get; set; } = 1;
    public double DrawingUnits { get; set; } = 1;
    public double Scale => PaperUnits / DrawingUnits;
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}

/// <summary>
/// Объект чертежа. Изменять можно только открытый на запись (или ещё не добавленный в чертёж).
/// XData хранится по приложениям: присвоение заменяет разделы только названных в нём приложений,
/// раздел из одного имени приложения удаляет его данные.
/// </summary>
public abstract class DBObject : Drawable
{
    private List<TypedValue>? _xd;
    internal bool Writable;

    public Database Database { get; internal set; } = null!;
    public Handle Handle { get; internal set; }
    public ObjectId ObjectId => Database == null ? default : new(this);
    internal DBObject? Owner;
    public bool IsErased { get; internal set; }

    /// <summary>Throws unless the object may be changed now.</summary>
    internal void W()
    {
        if (Database != null && !Writable) throw new Exception(ErrorStatus.NotOpenForWrite);
    }

    public void UpgradeOpen()
    {
        if (Database == null || Writable) return;
        if (Database.TransactionManager.Current is { } t) t.Opened.Add(this);
        Writable = true;
        Database.RaiseOpened(this);
    }

    public void Erase()
    {
        W();
        if (IsErased) throw new Exception(ErrorStatus.WasErased);
        IsErased = true;
        Database?.TransactionManager.Current?.Erased.Add(this);
    }

    public ResultBuffer? XData
    {
        get => _xd is { Count: > 0 } ? new ResultBuffer(_xd.ToArray()) : null;
        set
        {
            W();
            if (value == null) return;
            var items = value.AsArray();
            var xd = _xd?.ToList() ?? new();
            for (int i = 0; i < items.Length;)
            {
                if (items[i].TypeCode != 1001) throw new Exception(ErrorStatus.InvalidInput);
                int end = i + 1;
                while (end < items.Length && items[end].TypeCode != 1001) end++;
                var app = (string)items[i].Value;
                if (Database != null && !((RegAppTable)Database.RegAppTableId.Obj!).Has(app))
                    throw new Exception(ErrorStatus.RegappIdNotFound);
                var (s, n) = Section(xd, app);
                xd.RemoveRange(s, n);
                if (end - i > 1) xd.AddRange(items[i..end]);
                i = end;
            }
            _xd = xd;
        }
    }

    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        if (_xd == null) return null;
        var (s, n) = Section(_xd, applicationName);
        return n == 0 ? null : new ResultBuffer(_xd.GetRange(s, n).ToArray());
    }

    private static (int Start, int Count) Section(List<TypedValue> xd, string app)
    {
        int s = xd.FindIndex(v => v.TypeCode == 1001 && string.Equals((string)v.Value, app, StringComparison.OrdinalIgnoreCase));
        if (s < 0) return (0, 0);
        int e = s + 1;
        while (e < xd.Count && xd[e].TypeCode != 1001) e++;
        return (s, e - s);
    }

    /// <summary>Копия вне чертежа, с XData и собственными подобъектами.</summary>
    public object Clone()
    {
        var c = (DBObject)MemberwiseClone();
        c.Database = null!; c.Handle = default; c.Owner = null; c.IsErased = false; c.Writable = false;
        c._xd = _xd?.ToList();
        c.CopyOwned();
        return c;
    }

    /// <summary>Makes the clone's own copies of mutable parts.</summary>
    internal virtual void CopyOwned() { }

    /// <summary>Objects owned by this one that join the database with it.</summary>
    internal virtual IEnumerable<DBObject> Owned => [];

    /// <summary>Called when the object joins a database.</summary>
    internal virtual void OnAdded(Database db) { }
}

/// <summary>
/// Чертёж в памяти: объекты по описателям, таблицы со стандартными записями, события изменения.
/// </summary>
public sealed class Database
{
    internal const string ModelSpaceName = "*Model_Space";
    private readonly Dictionary<long, DBObject> _objects = new();
    private long _next = 1;

    /// <summary>
    /// Both arguments are ignored, and the stub always builds the default tables and records. In
    /// AutoCAD, buildDefaultDrawing false gives an empty database meant for reading a drawing file
    /// into.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager();
        BlockTableId = Root(new BlockTable());
        LayerTableId = Root(new LayerTable());
        LinetypeTableId = Root(new LinetypeTable());
        TextStyleTableId = Root(new TextStyleTable());
        RegAppTableId = Root(new RegAppTable());
        TableStyleDictionaryId = Root(new DBDictionary());
        ModelSpaceId = Rec(BlockTableId, new BlockTableRecord { Name = ModelSpaceName });
        Rec(BlockTableId, new BlockTableRecord { Name = "*Paper_Space" });
        LayerZero = Rec(LayerTableId, new LayerTableRecord { Name = "0" });
        ByLayerLinetype = Rec(LinetypeTableId, new LinetypeTableRecord { Name = "ByLayer" });
        Rec(LinetypeTableId, new LinetypeTableRecord { Name = "ByBlock" });
        Rec(LinetypeTableId, new LinetypeTableRecord { Name = "Continuous" });
        Textstyle = Rec(TextStyleTableId, new TextStyleTableRecord { Name = "Standard", Font = new("Arial", false, false, 0, 0) });
        Rec(RegAppTableId, new RegAppTableRecord { Name = "ACAD" });
        StandardTableStyle = ((DBDictionary)TableStyleDictionaryId.Obj!).Put("Standard", new TableStyle());
    }

    private ObjectId Root(DBObject o) { Register(o); return o.ObjectId; }
    private static ObjectId Rec(ObjectId table, SymbolTableRecord r) => ((SymbolTable)table.Obj!).Put(r);

    public TransactionManager TransactionManager { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId LinetypeTableId { get; }
    public ObjectId TextStyleTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId TableStyleDictionaryId { get; }
    public ObjectId LayerZero { get; }
    public ObjectId Textstyle { get; }
    public double Ltscale { get; set; } = 1;
    public AnnotationScale Cannoscale { get; set; } = new();
    internal ObjectId ModelSpaceId { get; }
    internal ObjectId ByLayerLinetype { get; }
    internal ObjectId StandardTableStyle { get; }

    public event EventHandler<ObjectEventArgs>? ObjectOpenedForModify;
    public event EventHandler<ObjectEventArgs>? ObjectModified;
    public event EventHandler<IdMappingEventArgs>? BeginDeepCloneTranslation;

    internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
    internal void RaiseOpened(DBObject o) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(o));

    /// <summary>Объект по описателю, в том числе стёртый; откаченных здесь нет.</summary>
    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = _objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : default;
        return !id.IsNull;
    }

    /// <summary>Gives the object (and what it owns) a handle; one made inside a transaction belongs to it.</summary>
    internal void Register(DBObject o)
    {
        o.Database = this;
        o.Handle = new Handle(_next++);
        _objects[o.Handle.Value] = o;
        o.OnAdded(this);
        if (TransactionManager.Current is { } t) { o.Writable = true; t.Added.Add(o); }
        foreach (var k in o.Owned) if (k.Database == null) Register(k);
    }

    /// <summary>Takes back an object added by a transaction that was not committed.</summary>
    internal void Drop(DBObject o)
    {
        _objects.Remove(o.Handle.Value);
        o.IsErased = true;
        o.Database = null!;
    }

    /// <summary>
    /// Клонирует объекты (с XData и атрибутами) в owner; в IdMapping — первичные пары, атрибуты —
    /// непервичные. Затем — событие BeginDeepCloneTranslation. Ссылки в XData не переводятся.
    /// </summary>
    public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
    {
        // deferXlation is ignored, and BeginDeepCloneTranslation is always raised at once. In
        // AutoCAD, deferXlation true leaves the translation to a later call.
        var owner = (BlockTableRecord)id.Obj!;
        foreach (var src in identifiers)
        {
            var c = (Entity)src.Obj!.Clone();
            owner.Append(c);
            mapping.Add(new IdPair(src, c.ObjectId, true, true, true));
            if (src.Obj is BlockReference br)
                foreach (var (a, b) in br.AttributeCollection.Zip(((BlockReference)c).AttributeCollection))
                    mapping.Add(new IdPair(a, b, true, false, true));
        }
        BeginDeepCloneTranslation?.Invoke(this, new IdMappingEventArgs(mapping));
    }
}

/// <summary>Начало транзакций чертежа; вложенные транзакции образуют стек.</summary>
public sealed class TransactionManager
{
    internal readonly List<Transaction> Live = new();
    internal Transaction? Current => Live.Count > 0 ? Live[^1] : null;

    public Transaction StartTransaction() => new(this, Live.LastOrDefault(t => !t.OpenClose), false);

    /// <summary>Не вложена в другие: её изменения отчитываются при её собственном завершении.</summary>
    public Transaction StartOpenCloseTransaction() => new(this, null, true);
}

/// <summary>
/// Транзакция. Commit вложенной передаёт её объекты внешней; Commit внешней закрывает объекты и
/// поднимает ObjectModified для каждого открытого на запись. Dispose без Commit убирает
/// добавленные в ней объекты и восстанавливает стёртые (прочие изменения свойств не откатываются).
/// </summary>
public class Transaction : IDisposable
{
    private readonly TransactionManager _tm;
    private readonly Transaction? _parent;
    private bool _done;
    internal readonly bool OpenClose;
    internal readonly List<DBObject> Added = new(), Erased = new(), Opened = new();

    internal Transaction(TransactionManager tm, Transaction? parent, bool openClose)
    {
        _tm = tm; _parent = parent; OpenClose = openClose;
        tm.Live.Add(this);
    }

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        var o = id.Obj ?? throw new Exception(ErrorStatus.NullObjectId);
        if (o.Database == null) throw new Exception(ErrorStatus.InvalidInput);
        if (o.IsErased) throw new Exception(ErrorStatus.WasErased);
        if (mode == OpenMode.ForWrite && !o.Writable)
        {
            o.Writable = true;
            Opened.Add(o);
            o.Database.RaiseOpened(o);
        }
        return o;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        // With add false the stub does nothing, whereas AutoCAD takes the object out of the
        // transaction.
        if (!add || Added.Contains(obj)) return;
        obj.Writable = true;
        Added.Add(obj);
    }

    public void Commit() => End(true);

    public void Dispose()
    {
        if (!_done) End(false);
    }

    private void End(bool commit)
    {
        if (_done) throw new Exception(ErrorStatus.InvalidInput);
        _done = true;
        _tm.Live.Remove(this);
        if (!commit)
        {
            foreach (var o in Added) if (o.Database is { } db) db.Drop(o);
            foreach (var o in Erased) o.IsErased = false;
            Added.Clear(); Erased.Clear();
        }
        if (_parent is { _done: false })
        {
            _parent.Added.AddRange(Added); _parent.Erased.AddRange(Erased); _parent.Opened.AddRange(Opened);
            return;
        }
        // Objects are closed first, so a handler may open them again.
        foreach (var o in Added.Concat(Opened)) o.Writable = false;
        if (commit)
            foreach (var o in Opened.Distinct().ToList())
                if (!o.IsErased && !Added.Contains(o)) o.Database?.RaiseModified(o);
    }
}

/// <summary>Таблица символов: записи по имени без учёта регистра; стёртые не видны.</summary>
public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private readonly List<SymbolTableRecord> _records = new();

    private SymbolTableRecord? Find(string name) =>
        _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Has(string key) => Find(key) != null;

    public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound);

    public ObjectId Add(SymbolTableRecord value)
    {
        W();
        return Put(value);
    }

    internal ObjectId Put(SymbolTableRecord value)
    {
        if (Has(value.Name)) throw new Exception(ErrorStatus.DuplicateRecordName);
        _records.Add(value);
        value.Owner = this;
        Database.Register(value);
        return value.ObjectId;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _records.Where(r => !r.IsErased).Select(r => r.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BlockTable : SymbolTable { }
public sealed class LayerTable : SymbolTable { }
public sealed class LinetypeTable : SymbolTable { }
public sealed class TextStyleTable : SymbolTable { }
public sealed class RegAppTable : SymbolTable { }

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
}

public sealed class RegAppTableRecord : SymbolTableRecord { }

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public FontDescriptor Font { get; set; }
}

/// <summary>Тип линии: штрихи положительные, пробелы отрицательные.</summary>
public sealed class LinetypeTableRecord : SymbolTableRecord
{
    private double[] _dashes = [];
    public string AsciiDescription { get; set; } = "";
    public double PatternLength { get; set; }
    public int NumDashes { get => _dashes.Length; set => Array.Resize(ref _dashes, value); }
    public void SetDashLengthAt(int index, double value) => _dashes[index] = value;
    public double DashLengthAt(int index) => _dashes[index];
}

/// <summary>Определение блока: его объекты по порядку добавления; стёртые не перечисляются.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    private readonly List<Entity> _entities = new();
    public Point3d Origin { get; set; }
    public string Comments { get; set; } = "";

    public ObjectId AppendEntity(Entity entity)
    {
        W();
        Append(entity);
        return entity.ObjectId;
    }

    internal void Append(Entity e)
    {
        _entities.Add(e);
        e.Owner = this;
        if (Database != null) Database.Register(e);
    }

    internal IEnumerable<Entity> Entities => _entities.Where(e => !e.IsErased);
    internal override IEnumerable<DBObject> Owned => _entities;

    public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => new ObjectId(e)).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Словарь объектов по имени (без учёта регистра).</summary>
public sealed class DBDictionary : DBObject
{
    private readonly Dictionary<string, DBObject> _items = new(StringComparer.OrdinalIgnoreCase);

    public bool Contains(string entryName) => _items.TryGetValue(entryName, out var o) && !o.IsErased && o.Database != null;

    public ObjectId GetAt(string entryName) =>
        Contains(entryName) ? _items[entryName].ObjectId : throw new Exception(ErrorStatus.KeyNotFound);

    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        W();
        return Put(searchKey, newValue);
    }

    internal ObjectId Put(string searchKey, DBObject newValue)
    {
        _items[searchKey] = newValue;
        newValue.Owner = this;
        Database.Register(newValue);
        return newValue.ObjectId;
    }
}
