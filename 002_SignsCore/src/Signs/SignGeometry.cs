/*
 * Builds and queries polygons for sign shapes. Rounded turns corner points into a bulged Contour,
 * Inset shifts edges inward, and Circle makes a two-arc contour. Inside and Distance test a point
 * against flattened outlines, and Contour.Contains calls Inside with its flattened points.
 */
namespace Signs.Core.Signs;
using System;
using System.Collections.Generic;
using System.Linq;

public static class SignGeometry
{
    /// Rounded polygon from flat vertices: corners rounded with bulge fillets (r ≤ 0 → sharp)
    public static Contour Rounded(IList<(double x, double y)> p, double r)
    {
        var n = p.Count;
        var verts = new List<Vertex>();
        for (var i = 0; i < n; i++)
        {
            var (xp, yp) = p[(i - 1 + n) % n];
            var (x, y) = p[i];
            var (xn, yn) = p[(i + 1) % n];
            var lx1 = xp - x;
            var ly1 = yp - y;
            var l1 = Math.Sqrt(lx1 * lx1 + ly1 * ly1);
            lx1 /= l1;
            ly1 /= l1;
            var lx2 = xn - x;
            var ly2 = yn - y;
            var l2 = Math.Sqrt(lx2 * lx2 + ly2 * ly2);
            lx2 /= l2;
            ly2 /= l2;
            // The clamp keeps rounding from pushing the dot product past ±1, where Acos returns
            // NaN.
            var ang = Math.Acos(Math.Max(-1, Math.Min(1, lx1 * lx2 + ly1 * ly2)));
            if (r <= 0)
            {
                verts.Add(new Vertex(x, y));
                continue;
            }
            // Tangent distance from the corner to each fillet end: for a right angle, ang = π/2,
            // so d = r.
            var d = r / Math.Tan(ang / 2);
            var turn = Math.PI - ang;
            // The fillet turns by π − ang, and its bulge is tan of a quarter of that, so a right
            // corner gets tan(π/8) ≈ 0.414. Each rounded corner becomes two vertices, and only the
            // first carries the arc.
            verts.Add(new Vertex(x + lx1 * d, y + ly1 * d, Math.Tan(turn / 4)));
            verts.Add(new Vertex(x + lx2 * d, y + ly2 * d));
        }
        return new Contour(verts);
    }

    /// polygon extent inset inward by d (edge lines parallel, intersections recomputed)
    public static List<(double x, double y)> Inset(IList<(double x, double y)> p, double d)
    {
        var n = p.Count;
        var lines = new List<(double x, double y, double ux, double uy)>();
        for (var i = 0; i < n; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % n];
            var ux = b.x - a.x;
            var uy = b.y - a.y;
            var l = Math.Sqrt(ux * ux + uy * uy);
            ux /= l;
            uy /= l;
            // Each edge line is moved by d along its left normal (−uy, ux), which points inward
            // for a counter-clockwise polygon.
            lines.Add((a.x - uy * d, a.y + ux * d, ux, uy));
        }
        var res = new List<(double x, double y)>();
        for (var i = 0; i < n; i++)
        {
            var (qx, qy, qu, qv) = lines[(i - 1 + n) % n];
            var (px, py, pu, pv) = lines[i];
            var det = qu * pv - qv * pu;
            // Intersects the previous and the current offset line; det is the cross product of
            // their directions.
            var t = ((px - qx) * pv - (py - qy) * pu) / det;
            res.Add((qx + qu * t, qy + qv * t));
        }
        return res;
    }

    /// <summary>
    /// Two half-circle arcs with bulge 1, from the leftmost point to the rightmost point and back.
    /// </summary>
    public static Contour Circle(double cx, double cy, double r) =>
        new Contour(new[] { new Vertex(cx - r, cy, 1), new Vertex(cx + r, cy, 1) });

    public static bool Inside(IList<(double x, double y)> poly, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // Even-odd ray cast toward +x: the flag toggles for each edge that straddles y and
            // crosses to the right of the point.
            if ((poly[i].y > y) != (poly[j].y > y)
                && x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        }
        return inside;
    }

    /// point-to-polygon distance (nearest point on the closed outline)
    public static double Distance(IList<(double x, double y)> poly, double x, double y)
    {
        var best = double.MaxValue;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            var dx = b.x - a.x;
            var dy = b.y - a.y;
            var l2 = dx * dx + dy * dy;
            // The projection parameter is clamped to the segment, and a zero-length segment uses
            // its start point.
            var t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((x - a.x) * dx + (y - a.y) * dy) / l2));
            var px = a.x + dx * t - x;
            var py = a.y + dy * t - y;
            // Squared distances are compared, and the root is taken once at the end.
            best = Math.Min(best, px * px + py * py);
        }
        return Math.Sqrt(best);
    }
}
