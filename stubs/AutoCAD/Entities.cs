// A stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices: entities), used because
// AutoCAD cannot run here. Geometry lies in the world XY plane.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static System.Math;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Entity classes hold only the properties and geometry that the program reads. Transforms flatten
/// to the world XY plane, extents come from sample points, and several calls that compute pattern
/// lines or layout in AutoCAD do nothing here.
/// </summary>
public enum LineWeight { ByLayer = -1, LineWeight000 = 0 }

/// <summary>Графический объект: слой, цвет, тип линии, преобразование, габарит.</summary>
public abstract class Entity : DBObject
{
    public ObjectId LayerId { get; set; }
    public string Layer => (LayerId.Obj as SymbolTableRecord)?.Name ?? "0";
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public ObjectId LinetypeId { get; set; }
    public double LinetypeScale { get; set; } = 1;
    public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

    public void SetDatabaseDefaults(Database db)
    {
        LayerId = db.LayerZero;
        LinetypeId = db.ByLayerLinetype;
        Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        LinetypeScale = 1;
        LineWeight = LineWeight.ByLayer;
        Defaults(db);
    }

    /// <summary>Sets what the entity kind takes from the drawing.</summary>
    internal virtual void Defaults(Database db) { }

    internal override void OnAdded(Database db)
    {
        if (LayerId.IsNull) LayerId = db.LayerZero;
        if (LinetypeId.IsNull) LinetypeId = db.ByLayerLinetype;
    }

    public void SetPropertiesFrom(Entity entity)
    {
        LayerId = entity.LayerId; Color = entity.Color; LinetypeId = entity.LinetypeId;
        LinetypeScale = entity.LinetypeScale; LineWeight = entity.LineWeight;
    }

    public void TransformBy(Matrix3d transform)
    {
        W();
        Transform(transform);
    }

    internal abstract void Transform(Matrix3d m);

    /// <summary>Points that bound the entity's drawing.</summary>
    internal abstract IEnumerable<Point3d> Points();

    /// <summary>Габарит; у объекта без геометрии — ошибка eNullExtents.</summary>
    public Extents3d GeometricExtents
    {
        get
        {
            var p = Points().ToList();
            if (p.Count == 0) throw new Exception(ErrorStatus.NullExtents);
            return new(new(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }
    }

    /// <summary>Whether the transform turns the XY plane over.</summary>
    internal static bool Mirrors(Matrix3d m)
    {
        var x = Vector3d.XAxis.TransformBy(m);
        var y = Vector3d.YAxis.TransformBy(m);
        return x.X * y.Y - x.Y * y.X < 0;
    }

    internal static Point2d Flat(Point2d p, Matrix3d m)
    {
        var q = new Point3d(p.X, p.Y, 0).TransformBy(m);
        return new(q.X, q.Y);
    }
}

/// <summary>Отрезок.</summary>
public sealed class Line : Entity
{
    public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }

    internal override void Transform(Matrix3d m)
    {
        StartPoint = StartPoint.TransformBy(m);
        EndPoint = EndPoint.TransformBy(m);
    }

    internal override IEnumerable<Point3d> Points() => [StartPoint, EndPoint];
}

public enum SegmentType { Line, Arc, Coincident, Point, Empty }

/// <summary>
/// Лёгкая полилиния: вершины с выпуклостями и ширинами. Параметр i — вершина i; внутри сегмента
/// параметр пропорционален длине (на дуге — углу).
/// </summary>
public sealed class Polyline : Entity
{
    private readonly record struct V(Point2d P, double B, double SW, double EW);

    private List<V> _v = new();

    public bool Closed { get; set; }
    public double Elevation { get; set; }
    public bool Plinegen { get; set; }
    public int NumberOfVertices => _v.Count;
    public double StartParam => 0;
    public double EndParam => Segs;
    public double Length => Enumerable.Range(0, Segs).Sum(SegLength);

    public double ConstantWidth
    {
        get => _v.Count > 0 ? _v[0].SW : 0;
        set => _v = _v.Select(v => v with { SW = value, EW = value }).ToList();
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        _v.Insert(index, new V(pt, bulge, startWidth, endWidth));

    public Point2d GetPoint2dAt(int index) => _v[index].P;

    public void SetPointAt(int index, Point2d point)
    {
        W();
        _v[index] = _v[index] with { P = point };
    }

    private int Segs => _v.Count < 2 ? 0 : Closed ? _v.Count : _v.Count - 1;

    private (Point2d A, Point2d B, double Bu) Seg(int i) => (_v[i].P, _v[(i + 1) % _v.Count].P, _v[i].B);

    /// <summary>Centre, radius, start angle and signed sweep of the arc from a to b with bulge bu.</summary>
    private static (Point2d C, double R, double A0, double Th) Arc(Point2d a, Point2d b, double bu)
    {
        double th = 4 * Atan(bu), l = a.GetDistanceTo(b);
        var u = (b - a) / l;
        // The centre lies left of the chord for 0 < sweep < π.
        var c = a + (b - a) / 2 + new Vector2d(-u.Y, u.X) * (l / 2 / Tan(th / 2));
        return (c, l / (2 * Abs(Sin(th / 2))), Atan2(a.Y - c.Y, a.X - c.X), th);
    }

    private double SegLength(int i)
    {
        var (a, b, bu) = Seg(i);
        double l = a.GetDistanceTo(b);
        return bu == 0 || l == 0 ? l : Abs(Arc(a, b, bu).Th) * Arc(a, b, bu).R;
    }

    private static Point2d At(Point2d a, Point2d b, double bu, double t)
    {
        if (bu == 0 || a.GetDistanceTo(b) == 0) return a + (b - a) * t;
        var (c, r, a0, th) = Arc(a, b, bu);
        return new(c.X + r * Cos(a0 + th * t), c.Y + r * Sin(a0 + th * t));
    }

    /// <summary>Points inside an arc segment, to bound it.</summary>
    internal static IEnumerable<Point2d> Inner(Point2d a, Point2d b, double bu) =>
        bu == 0 ? [] : Enumerable.Range(1, 15).Select(k => At(a, b, bu, k / 16.0));

    private (int I, double T) Locate(double p)
    {
        if (Segs == 0 || p < -1e-9 || p > Segs + 1e-9) throw new Exception(ErrorStatus.InvalidInput);
        int i = Max(0, Min((int)Floor(p), Segs - 1));
        return (i, p - i);
    }

    private Point3d P3(Point2d p) => new(p.X, p.Y, Elevation);

    public Point3d GetPointAtParameter(double value)
    {
        var (i, t) = Locate(value);
        var (a, b, bu) = Seg(i);
        return P3(At(a, b, bu, t));
    }

    public double GetParameterAtDistance(double dist)
    {
        if (dist < -1e-9 || dist > Length + 1e-9) throw new Exception(ErrorStatus.InvalidInput);
        for (int i = 0; ; i++)
        {
            double l = SegLength(i);
            if (dist <= l || i == Segs - 1) return i + (l > 0 ? Min(dist / l, 1) : 0);
            dist -= l;
        }
    }

    public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

    public Vector3d GetFirstDerivative(double value)
    {
        var (i, t) = Locate(value);
        var (a, b, bu) = Seg(i);
        if (bu == 0) return new(b.X - a.X, b.Y - a.Y, 0);
        var (_, r, a0, th) = Arc(a, b, bu);
        return new(-r * th * Sin(a0 + th * t), r * th * Cos(a0 + th * t), 0);
    }

    public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
    {
        var q = new Point2d(givenPoint.X, givenPoint.Y);
        Point2d best = _v[0].P;
        for (int i = 0; i < Segs; i++)
        {
            var (a, b, bu) = Seg(i);
            Point2d p;
            double l = a.GetDistanceTo(b);
            if (l == 0) p = a;
            else if (bu == 0) p = a + (b - a) * Clamp((q - a).DotProduct(b - a) / (l * l), 0, 1);
            else
            {
                var (c, r, a0, th) = Arc(a, b, bu);
                double f = (Atan2(q.Y - c.Y, q.X - c.X) - a0) * Sign(th);
                f = ((f % (2 * PI)) + 2 * PI) % (2 * PI) / Abs(th);
                p = f <= 1 ? At(a, b, bu, f) : q.GetDistanceTo(a) < q.GetDistanceTo(b) ? a : b;
            }
            if (q.GetDistanceTo(p) < q.GetDistanceTo(best)) best = p;
        }
        return P3(best);
    }

    public SegmentType GetSegmentType(int index)
    {
        if (_v.Count == 0) return SegmentType.Empty;
        if (index >= Segs) return SegmentType.Point;
        var (a, b, bu) = Seg(index);
        return a.GetDistanceTo(b) == 0 ? SegmentType.Coincident : bu != 0 ? SegmentType.Arc : SegmentType.Line;
    }

    public CircularArc2d GetArcSegment2dAt(int index)
    {
        if (GetSegmentType(index) != SegmentType.Arc) throw new Exception(ErrorStatus.InvalidInput);
        var (a, b, bu) = Seg(index);
        var (c, r, a0, th) = Arc(a, b, bu);
        return new(c, r, a0, th);
    }

    /// <summary>
    /// Смещение: положительное — вправо по ходу полилинии. Прямые сегменты продлеваются до
    /// пересечения; там, где стык с дугой не сходится, вставляется прямой отрезок. Дуга, чей
    /// радиус исчезает, — ошибка. Самопересечения не обрезаются.
    /// </summary>
    public DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        var s = new List<(Point2d A, Point2d B, double Bu, V V)>();
        for (int i = 0; i < Segs; i++)
        {
            var (a, b, bu) = Seg(i);
            if (a.GetDistanceTo(b) == 0) continue;
            if (bu == 0)
            {
                var u = (b - a).GetNormal();
                var n = new Vector2d(u.Y, -u.X) * offsetDist;
                s.Add((a + n, b + n, 0, _v[i]));
                continue;
            }
            var (c, r, _, th) = Arc(a, b, bu);
            // The right side is away from the centre on a counter-clockwise arc.
            double k = (r + (th > 0 ? offsetDist : -offsetDist)) / r;
            if (k < 1e-9) throw new Exception(ErrorStatus.InvalidInput);
            s.Add((c + (a - c) * k, c + (b - c) * k, bu, _v[i]));
        }
        if (s.Count == 0) throw new Exception(ErrorStatus.InvalidInput);
        int m = s.Count;
        var bridge = new bool[m];
        for (int k = Closed ? 0 : 1; k < m; k++)
        {
            int j = (k + m - 1) % m;
            var (p, q) = (s[j], s[k]);
            if (p.B.GetDistanceTo(q.A) < 1e-9) continue;
            var d1 = p.B - p.A;
            var d2 = q.B - q.A;
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (p.Bu != 0 || q.Bu != 0 || Abs(cross) < 1e-12) { bridge[k] = true; continue; }
            var w = q.A - p.A;
            var x = p.A + d1 * ((w.X * d2.Y - w.Y * d2.X) / cross);
            s[j] = p with { B = x };
            s[k] = s[k] with { A = x };
        }
        var pts = new List<V>();
        for (int k = 0; k < m; k++)
        {
            if (bridge[k] && k > 0) pts.Add(s[k - 1].V with { P = s[k - 1].B, B = 0 });
            pts.Add(s[k].V with { P = s[k].A, B = s[k].Bu });
        }
        if (!Closed || bridge[0]) pts.Add(s[m - 1].V with { P = s[m - 1].B, B = 0 });
        var pl = (Polyline)Clone();
        pl._v = pts;
        return new DBObjectCollection { pl };
    }

    /// <summary>Части между заданными параметрами (замкнутая режется как открытая от вершины 0).</summary>
    public DBObjectCollection GetSplitCurves(DoubleCollection values)
    {
        var ps = values.Where(p => p > 1e-9 && p < Segs - 1e-9).OrderBy(p => p).Prepend(0).Append(Segs).ToList();
        var r = new DBObjectCollection();
        for (int k = 0; k + 1 < ps.Count; k++)
        {
            var cuts = new List<double> { ps[k] };
            for (int i = (int)Floor(ps[k]) + 1; i < ps[k + 1] - 1e-9; i++) cuts.Add(i);
            cuts.Add(ps[k + 1]);
            var v = new List<V>();
            for (int j = 0; j < cuts.Count; j++)
            {
                int si = Min((int)Floor(cuts[j]), Segs - 1);
                var p = GetPointAtParameter(cuts[j]);
                // A part of an arc keeps its centre: its bulge is tan of a quarter of its sweep.
                double bu = j + 1 < cuts.Count ? Tan(Atan(_v[si].B) * (cuts[j + 1] - cuts[j])) : 0;
                v.Add(_v[si] with { P = new(p.X, p.Y), B = bu });
            }
            var pl = (Polyline)Clone();
            pl._v = v;
            pl.Closed = false;
            r.Add(pl);
        }
        return r;
    }

    internal override void CopyOwned() => _v = new(_v);

    /// <summary>
    /// Widths scale by the length of the transformed X axis alone, and a non-uniform scale is
    /// accepted, whereas AutoCAD refuses to scale a polyline non-uniformly.
    /// </summary>
    internal override void Transform(Matrix3d m)
    {
        bool mirror = Mirrors(m);
        double k = Vector3d.XAxis.TransformBy(m).Length;
        _v = _v.Select(v => new V(Flat(v.P, m), mirror ? -v.B : v.B, v.SW * k, v.EW * k)).ToList();
        Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
    }

    internal override IEnumerable<Point3d> Points() =>
        Enumerable.Range(0, _v.Count).SelectMany(i => i < Segs ? Inner(Seg(i).A, Seg(i).B, Seg(i).Bu).Prepend(_v[i].P) : [_v[i].P]).Select(P3);
}

public enum AttachmentPoint
{
    TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight,
    BottomLeft, BottomCenter, BottomRight, BaseLeft, BaseCenter, BaseRight,
}

/// <summary>
/// Однострочный текст. Ширина строки оценивается как 0,6 высоты на знак с учётом сжатия;
/// нижнее выравнивание считается по базовой линии.
/// </summary>
public class DBText : Entity
{
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1;
    public string TextString { get; set; } = "";
    public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
    public ObjectId TextStyleId { get; set; }

    internal override void Defaults(Database db)
    {
        TextStyleId = db.Textstyle;
        if (Height == 0) Height = 0.2;
    }

    internal override void OnAdded(Database db)
    {
        base.OnAdded(db);
        if (TextStyleId.IsNull) TextStyleId = db.Textstyle;
    }

    private double Width => TextString.Length * Height * WidthFactor * 0.6;

    private Vector3d Along(double dx, double dy) =>
        new(dx * Cos(Rotation) - dy * Sin(Rotation), dx * Sin(Rotation) + dy * Cos(Rotation), 0);

    /// <summary>Для выравнивания, отличного от «влево по базовой», Position ставится от AlignmentPoint.</summary>
    public void AdjustAlignment(Database alternateDatabaseToUse)
    {
        int n = (int)Justify - 1;
        if (Justify == AttachmentPoint.BaseLeft || n < 0) return;
        double fx = n % 3 * 0.5, fy = (n / 3) switch { 0 => 1, 1 => 0.5, _ => 0 };
        Position = AlignmentPoint - Along(fx * Width, fy * Height);
    }

    internal override void Transform(Matrix3d m)
    {
        var d = Along(1, 0).TransformBy(m);
        Position = Position.TransformBy(m);
        AlignmentPoint = AlignmentPoint.TransformBy(m);
        Rotation = (Atan2(d.Y, d.X) + 2 * PI) % (2 * PI);
        Height *= d.Length;
    }

    internal override IEnumerable<Point3d> Points() => TextString.Length == 0 ? [] :
        [Position, Position + Along(Width, 0), Position + Along(Width, Height), Position + Along(0, Height)];
}

/// <summary>Определение атрибута в блоке.</summary>
public sealed class AttributeDefinition : DBText
{
    public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
    {
        Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style;
    }

    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Constant { get; set; }
    public bool Invisible { get; set; }
    public bool LockPositionInBlock { get; set; }
}

/// <summary>Атрибут вхождения блока.</summary>
public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }
    public bool LockPositionInBlock { get; set; }

    /// <summary>Копирует определение и переносит его преобразованием вхождения.</summary>
    public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d transform)
    {
        var d = attributeDefinition;
        SetPropertiesFrom(d);
        (Tag, TextString, Invisible, LockPositionInBlock) = (d.Tag, d.TextString, d.Invisible, d.LockPositionInBlock);
        (Position, AlignmentPoint, Justify, Height, Rotation, WidthFactor, TextStyleId) =
            (d.Position, d.AlignmentPoint, d.Justify, d.Height, d.Rotation, d.WidthFactor, d.TextStyleId);
        Transform(transform);
    }
}

/// <summary>Атрибуты вхождения блока.</summary>
public sealed class AttributeCollection : IEnumerable<ObjectId>
{
    private readonly BlockReference _owner;
    internal readonly List<AttributeReference> Items = new();
    internal AttributeCollection(BlockReference owner) => _owner = owner;

    public int Count => Items.Count;

    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        _owner.W();
        Items.Add(attributeToAdd);
        attributeToAdd.Owner = _owner;
        _owner.Database?.Register(attributeToAdd);
        return attributeToAdd.ObjectId;
    }

    public IEnumerator<ObjectId> GetEnumerator() =>
        Items.Where(a => !a.IsErased).Select(a => new ObjectId(a)).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Вхождение блока: BlockTransform = перенос в Position · поворот · масштаб · перенос от базы блока.
/// TransformBy переносит и атрибуты. Динамических блоков здесь нет.
/// </summary>
public sealed class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
        AttributeCollection = new(this);
    }

    public Point3d Position { get; set; }
    public double Rotation { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public ObjectId BlockTableRecord { get; set; }
    public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";
    public bool IsDynamicBlock => false;
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    public AttributeCollection AttributeCollection { get; private set; }

    public Matrix3d BlockTransform
    {
        get
        {
            var s = ScaleFactors;
            var o = (BlockTableRecord.Obj as BlockTableRecord)?.Origin ?? default;
            return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                * new Matrix3d(new[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 })
                * Matrix3d.Displacement(-o.GetAsVector());
        }
    }

    internal override void Transform(Matrix3d m)
    {
        var s = ScaleFactors;
        var x = new Vector3d(Cos(Rotation), Sin(Rotation), 0).TransformBy(m) * s.X;
        var y = new Vector3d(-Sin(Rotation), Cos(Rotation), 0).TransformBy(m) * s.Y;
        var z = Vector3d.ZAxis.TransformBy(m) * s.Z;
        Position = Position.TransformBy(m);
        Rotation = (Atan2(x.Y, x.X) + 2 * PI) % (2 * PI);
        // A mirrored reference keeps X positive and turns Y over.
        ScaleFactors = new(x.Length, (x.X * y.Y - x.Y * y.X < 0 ? -1 : 1) * y.Length, Sign(z.Z) * z.Length);
        foreach (var a in AttributeCollection.Items) a.Transform(m);
    }

    /// <summary>Геометрия блока (кроме определений атрибутов) и видимые атрибуты.</summary>
    internal override IEnumerable<Point3d> Points()
    {
        var t = BlockTransform;
        var def = (BlockTableRecord.Obj as BlockTableRecord)?.Entities ?? [];
        return def.Where(e => e is not AttributeDefinition { Constant: false }).SelectMany(e => e.Points())
            .Select(p => p.TransformBy(t))
            .Concat(AttributeCollection.Items.Where(a => !a.IsErased && !a.Invisible).SelectMany(a => a.Points()));
    }

    internal override IEnumerable<DBObject> Owned => AttributeCollection.Items;

    internal override void CopyOwned()
    {
        var old = AttributeCollection.Items;
        AttributeCollection = new(this);
        foreach (var a in old.Where(a => !a.IsErased))
        {
            var c = (AttributeReference)a.Clone();
            c.Owner = this;
            AttributeCollection.Items.Add(c);
        }
    }
}

public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

[Flags]
public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2 }

/// <summary>Штриховка по полилинейным контурам; площадь — по стилю Normal (вложенные контуры чередуются).</summary>
public sealed class Hatch : Entity
{
    private List<List<(Point2d P, double B)>> _loops = new();

    public HatchStyle HatchStyle { get; set; }
    public string PatternName { get; private set; } = "";

    /// <summary>
    /// patternType is dropped and only the name is kept, whereas AutoCAD uses the type to decide
    /// where the named pattern is defined.
    /// </summary>
    public void SetHatchPattern(HatchPatternType patternType, string patternName) => PatternName = patternName;

    /// <summary>
    /// loopType is ignored, so Area treats every loop alike, whereas AutoCAD records whether a loop
    /// is external and uses that together with HatchStyle.
    /// </summary>
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges) =>
        _loops.Add(vertices.Select((p, i) => (p, i < bulges.Count ? bulges[i] : 0)).ToList());

    /// <summary>
    /// This method does nothing, unlike AutoCAD, which computes the hatch lines here; Area works
    /// from the loops without it.
    /// </summary>
    public void EvaluateHatch(bool underEstimateNumLines) { }

    public double Area
    {
        get
        {
            if (_loops.Count == 0) throw new Exception(ErrorStatus.NotApplicable);
            double area = 0;
            foreach (var l in _loops)
            {
                int depth = _loops.Count(o => o != l && Inside(l[0].P, o));
                area += (depth % 2 == 0 ? 1 : -1) * Abs(Signed(l));
            }
            return area;
        }
    }

    /// <summary>Shoelace area plus, for each bulge, its circular segment.</summary>
    private static double Signed(List<(Point2d P, double B)> l)
    {
        double s = 0;
        for (int i = 0; i < l.Count; i++)
        {
            var (a, bu) = l[i];
            var b = l[(i + 1) % l.Count].P;
            s += (a.X * b.Y - b.X * a.Y) / 2;
            double c = a.GetDistanceTo(b), th = Abs(4 * Atan(bu));
            if (bu == 0 || c == 0) continue;
            double r = c / (2 * Sin(th / 2));
            s += Sign(bu) * r * r / 2 * (th - Sin(th));
        }
        return s;
    }

    private static bool Inside(Point2d p, List<(Point2d P, double B)> l)
    {
        bool inside = false;
        for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
        {
            var (a, b) = (l[i].P, l[j].P);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    internal override void CopyOwned() => _loops = _loops.Select(l => l.ToList()).ToList();

    internal override void Transform(Matrix3d m)
    {
        bool mirror = Mirrors(m);
        _loops = _loops.Select(l => l.Select(v => (Flat(v.P, m), mirror ? -v.B : v.B)).ToList()).ToList();
    }

    internal override IEnumerable<Point3d> Points() =>
        _loops.SelectMany(l => l.SelectMany((v, i) => Polyline.Inner(v.P, l[(i + 1) % l.Count].P, v.B).Prepend(v.P)))
            .Select(p => new Point3d(p.X, p.Y, 0));
}

/// <summary>Маскировка по контуру.</summary>
public sealed class Wipeout : Entity
{
    private List<Point2d> _points = new();

    /// <summary>
    /// normal is ignored and the outline stays in the XY plane, whereas AutoCAD builds the wipeout
    /// in the plane that normal defines.
    /// </summary>
    public void SetFrom(Point2dCollection points, Vector3d normal) => _points = points.ToList();

    internal override void Transform(Matrix3d m) => _points = _points.Select(p => Flat(p, m)).ToList();

    internal override IEnumerable<Point3d> Points() => _points.Select(p => new Point3d(p.X, p.Y, 0));
}

public enum CellAlignment
{
    TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
}

[Flags]
public enum RowType { DataRow = 1, TitleRow = 2, HeaderRow = 4 }

public sealed class Row
{
    public double Height { get; set; } = 1;
}

public sealed class Column
{
    public double Width { get; set; } = 1;
}

/// <summary>Ячейка таблицы.</summary>
public sealed class Cell
{
    public string TextString { get; set; } = "";
    public ObjectId? TextStyleId { get; set; }
    public double? TextHeight { get; set; }
    public CellAlignment? Alignment { get; set; }
    public bool? IsMerged { get; internal set; } = false;
    internal Cell Copy() => (Cell)MemberwiseClone();
}

/// <summary>Прямоугольник ячеек таблицы.</summary>
public sealed class CellRange
{
    private readonly Table _table;

    private CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
    {
        _table = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
    }

    public int TopRow { get; }
    public int LeftColumn { get; }
    public int BottomRow { get; }
    public int RightColumn { get; }
    public Cell this[int row, int column] => _table.CellAt(row, column);

    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
        new(table, topRow, leftColumn, bottomRow, rightColumn);
}

/// <summary>Таблица: строки, столбцы, ячейки; высота — сумма высот строк.</summary>
public sealed class Table : Entity
{
    private Cell[,] _cells = new Cell[0, 0];

    public ObjectId TableStyle { get; set; }
    public Point3d Position { get; set; }
    public List<Row> Rows { get; private set; } = new();
    public List<Column> Columns { get; private set; } = new();
    public CellRange Cells => CellRange.Create(this, 0, 0, Rows.Count - 1, Columns.Count - 1);
    public double Height => Rows.Sum(r => r.Height);

    internal Cell CellAt(int row, int column) => _cells[row, column];

    public void SetSize(int rows, int columns)
    {
        Rows = Enumerable.Range(0, rows).Select(_ => new Row()).ToList();
        Columns = Enumerable.Range(0, columns).Select(_ => new Column()).ToList();
        _cells = new Cell[rows, columns];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                _cells[r, c] = new Cell();
    }

    public void MergeCells(CellRange range)
    {
        for (int r = range.TopRow; r <= range.BottomRow; r++)
            for (int c = range.LeftColumn; c <= range.RightColumn; c++)
                _cells[r, c].IsMerged = true;
    }

    /// <summary>
    /// This method does nothing, unlike AutoCAD, which lays out the rows and cells from their
    /// content; row heights and column widths stay as they were set.
    /// </summary>
    public void GenerateLayout() { }

    internal override void Defaults(Database db) => TableStyle = db.StandardTableStyle;

    internal override void CopyOwned()
    {
        Rows = Rows.Select(r => new Row { Height = r.Height }).ToList();
        Columns = Columns.Select(c => new Column { Width = c.Width }).ToList();
        _cells = (Cell[,])_cells.Clone();
        for (int r = 0; r < _cells.GetLength(0); r++)
            for (int c = 0; c < _cells.GetLength(1); c++)
                _cells[r, c] = _cells[r, c].Copy();
    }

    /// <summary>
    /// Only Position moves, so rotation or scale in m leaves the table's direction and size
    /// unchanged, unlike AutoCAD, where they turn and scale the table.
    /// </summary>
    internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);

    internal override IEnumerable<Point3d> Points() =>
        Rows.Count == 0 ? [] : [Position, Position + new Vector3d(Columns.Sum(c => c.Width), -Height, 0)];
}

/// <summary>Стиль таблицы. Форматы ячеек здесь не применяются: ячейки несут свои.</summary>
public sealed class TableStyle : DBObject
{
    public bool IsTitleSuppressed { get; set; }
    public bool IsHeaderSuppressed { get; set; }
    public double HorizontalCellMargin { get; set; }
    public double VerticalCellMargin { get; set; }
    public void SetTextStyle(ObjectId id, int rowTypes) { }
    public void SetTextHeight(double height, int rowTypes) { }
    public void SetAlignment(CellAlignment alignment, int rowTypes) { }
}
