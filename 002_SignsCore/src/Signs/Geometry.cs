/*
 * Represents closed outlines as vertex lists with DXF bulges, where a bulge is the tangent of a
 * quarter of the arc's included angle. Flatten turns arcs into chord points, and Bounds and
 * Contains work on those points. Mirroring flips bulge signs and reverses the winding.
 */
namespace Signs.Core.Signs;
using System;
using System.Collections.Generic;
using System.Linq;

public struct Vertex
{
    public double X;
    public double Y;
    public double Bulge;

    public Vertex(double x, double y, double bulge = 0)
    {
        X = x;
        Y = y;
        Bulge = bulge;
    }
}

/// DXF-style vertex contour (LWPOLYLINE semantics): each vertex carries the bulge of the
/// segment that starts there; closed implicitly.
public sealed class Contour
{
    public List<Vertex> V { get; }

    public Contour(IEnumerable<Vertex> v) { V = v.ToList(); }

    /// Flatten bulges into polyline points (maxAngle in radians per chord)
    public List<(double x, double y)> Flatten(double maxAngle = Math.PI / 180.0 * 10)
    {
        var pts = new List<(double x, double y)>();
        for (var i = 0; i < V.Count; i++)
        {
            var a = V[i];
            var b = V[(i + 1) % V.Count];
            pts.Add((a.X, a.Y));
            if (Math.Abs(a.Bulge) < 1e-12)
                continue;
            // Included arc angle: a bulge of 1 gives t = π, a half circle; the sign gives the
            // turning direction.
            var t = 4 * Math.Atan(a.Bulge);
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var chord = Math.Sqrt(dx * dx + dy * dy);
            // Radius from chord and bulge: with chord 2 and bulge 1, r = 2·2/4 = 1.
            var r = chord * (1 + a.Bulge * a.Bulge) / (4 * Math.Abs(a.Bulge));
            var mx = (a.X + b.X) / 2;
            var my = (a.Y + b.Y) / 2;
            // Signed offset of the centre from the chord midpoint along the left normal; for bulge
            // 1 it is zero, so the centre lies on the midpoint.
            var s = chord * (1 - a.Bulge * a.Bulge) / (4 * a.Bulge);
            var nx = -dy / chord;
            var ny = dx / chord;
            var ccx = mx + nx * s;
            var ccy = my + ny * s;
            var a0 = Math.Atan2(a.Y - ccy, a.X - ccx);
            // At least two sub-segments per arc: a 180° arc at 10° gives n = 18 and adds 17
            // interior points, because b is added as the next vertex, or as V[0] for the last
            // segment.
            var n = Math.Max(2, (int)Math.Ceiling(Math.Abs(t) / maxAngle));
            for (var j = 1; j < n; j++)
            {
                var aa = a0 + t * j / n;
                pts.Add((ccx + r * Math.Cos(aa), ccy + r * Math.Sin(aa)));
            }
        }
        return pts;
    }

    public (double MinX, double MinY, double MaxX, double MaxY) Bounds()
    {
        // A 2° step, finer than the 10° default, keeps arc extremes closer to the true outline.
        var p = Flatten(Math.PI / 180 * 2);
        return (p.Min(q => q.x), p.Min(q => q.y), p.Max(q => q.x), p.Max(q => q.y));
    }

    public bool Contains(double x, double y) => SignGeometry.Inside(Flatten(), x, y);

    public Contour Transform(Func<double, double, (double x, double y)> f, bool mirror = false)
    {
        var pts = V.Select(p =>
        {
            var (x, y) = f(p.X, p.Y);
            return new Vertex(x, y, mirror ? -p.Bulge : p.Bulge);
        }).ToList();
        if (!mirror)
            return new Contour(pts);
        // reverse winding to restore the orientation after mirroring
        var rev = new List<Vertex>();
        for (var i = pts.Count - 1; i >= 0; i--)
        {
            // After reversal, the segment starting at pts[i] is the old segment from pts[i-1], so
            // it takes that bulge, negated again for the reversed direction.
            var prev = pts[(i - 1 + pts.Count) % pts.Count];
            rev.Add(new Vertex(pts[i].X, pts[i].Y, -prev.Bulge));
        }
        return new Contour(rev);
    }
}
