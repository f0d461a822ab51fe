// A stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), used because AutoCAD cannot run here.
using static System.Math;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>Точка на плоскости.</summary>
public readonly struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double GetDistanceTo(Point2d p) => (p - this).Length;
    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);
    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
}

/// <summary>Вектор на плоскости.</summary>
public readonly struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Length => Sqrt(X * X + Y * Y);
    public Vector2d GetNormal() => this / Length;
    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
    public static Vector2d operator +(Vector2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator *(Vector2d v, double k) => new(v.X * k, v.Y * k);
    public static Vector2d operator /(Vector2d v, double k) => new(v.X / k, v.Y / k);
}

/// <summary>Точка в пространстве.</summary>
public readonly struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => default;
    public double DistanceTo(Point3d p) => (p - this).Length;
    public Vector3d GetAsVector() => new(X, Y, Z);
    public Point3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

/// <summary>Вектор в пространстве.</summary>
public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Sqrt(DotProduct(this));
    public Vector3d GetNormal() => this / Length;
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    /// <summary>Угол до v в [0, 2π), против часовой стрелки, если смотреть с конца reference.</summary>
    public double GetAngleTo(Vector3d v, Vector3d reference)
    {
        var a = Atan2(reference.GetNormal().DotProduct(CrossProduct(v)), DotProduct(v));
        return a < 0 ? a + 2 * PI : a;
    }

    public Vector3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z,
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z,
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Vector3d v, double k) => new(v.X * k, v.Y * k, v.Z * k);
    public static Vector3d operator /(Vector3d v, double k) => new(v.X / k, v.Y / k, v.Z / k);
}

/// <summary>Допуск сравнения векторов и точек.</summary>
public readonly struct Tolerance
{
    public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
    public double EqualVector { get; }
    public double EqualPoint { get; }
}

/// <summary>Аффинное преобразование 4×4 по строкам.</summary>
public readonly struct Matrix3d
{
    private readonly double[]? _m;

    public Matrix3d(double[] data) => _m = (double[])data.Clone();

    public double this[int row, int column] => _m?[row * 4 + column] ?? 0;

    public static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public static Matrix3d Displacement(Vector3d v) =>
        new(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

    public static Matrix3d Scaling(double scaleAll, Point3d center) =>
        About(new(new double[] { scaleAll, 0, 0, 0, 0, scaleAll, 0, 0, 0, 0, scaleAll, 0, 0, 0, 0, 1 }), center);

    /// <summary>Поворот на angle вокруг оси axis через точку center (формула Родрига).</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Cos(angle), s = Sin(angle), t = 1 - c, x = u.X, y = u.Y, z = u.Z;
        return About(new(new[]
        {
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
            0, 0, 0, 1,
        }), center);
    }

    private static Matrix3d About(Matrix3d m, Point3d c) =>
        Displacement(c.GetAsVector()) * m * Displacement(-c.GetAsVector());

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++)
                    r[i * 4 + j] += a[i, k] * b[k, j];
        return new Matrix3d(r);
    }

    /// <summary>Обратная матрица методом Гаусса — Жордана.</summary>
    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
            a[i, 4 + i] = 1;
        }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Abs(a[r, c]) > Abs(a[p, c])) p = r;
            if (Abs(a[p, c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
            for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
            double d = a[c, c];
            for (int j = 0; j < 8; j++) a[c, j] /= d;
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = a[r, c];
                for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
            }
        }
        var m = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i * 4 + j] = a[i, 4 + j];
        return new Matrix3d(m);
    }

    /// <summary>Линейная часть сравнивается с допуском вектора, перенос — с допуском точки.</summary>
    public bool IsEqualTo(Matrix3d m, Tolerance t)
    {
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                if (Abs(this[i, j] - m[i, j]) > (j == 3 && i < 3 ? t.EqualPoint : t.EqualVector)) return false;
        return true;
    }
}

/// <summary>Масштабы по осям.</summary>
public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>Габарит.</summary>
public readonly struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }
}

/// <summary>Дуга окружности на плоскости; параметр — угол, пройденный от начала дуги.</summary>
public sealed class CircularArc2d
{
    private readonly Point2d _c;
    private readonly double _r, _a0, _sweep;

    internal CircularArc2d(Point2d center, double radius, double startAngle, double sweep)
    {
        _c = center; _r = radius; _a0 = startAngle; _sweep = sweep;
    }

    public Point2d StartPoint => EvaluatePoint(0);
    public Point2d EndPoint => EvaluatePoint(Abs(_sweep));

    public Point2d EvaluatePoint(double param)
    {
        double a = _a0 + Sign(_sweep) * param;
        return new(_c.X + _r * Cos(a), _c.Y + _r * Sin(a));
    }

    public double GetParameterOf(Point2d p)
    {
        double a = (Atan2(p.Y - _c.Y, p.X - _c.X) - _a0) * Sign(_sweep);
        a = ((a % (2 * PI)) + 2 * PI) % (2 * PI);
        // The start point may come back a hair under a full turn.
        return a > 2 * PI - 1e-9 ? 0 : a;
    }
}

public class Point2dCollection : List<Point2d> { }
public class DoubleCollection : List<double> { }
public class IntegerCollection : List<int> { }
