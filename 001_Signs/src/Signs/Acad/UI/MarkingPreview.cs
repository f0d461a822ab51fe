using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Signs.Core.Markings;

namespace Signs.Acad.UI;

/// <summary>Картинки разметки для палитры: линии по образцу и области нелинейной разметки.</summary>
internal static class MarkingPreview
{
    private static readonly Brush Asphalt = Frozen(Color.FromRgb(0x3C, 0x3F, 0x44));
    private static readonly Typeface Font = new Typeface("Arial");

    /// <summary>Линии разметки на участке дороги w × h; движение — слева направо.</summary>
    public static ImageSource Build(MarkingOptions o, double w, double h)
    {
        var lines = MarkingCatalog.Lines(o);
        // At least three periods of the longest dash cycle, and no less than 12 m.
        double len = Math.Max(12, 3 * lines.Max(l => l.Pattern == null || l.Pattern.Solid ? 0 : l.Pattern.Dash + l.Pattern.Gap));
        double kx = w / len;
        // Widths are exaggerated across the road, up to 60 px per metre, so thin lines stay visible.
        double ky = Math.Min(60, (h / 2 - 3) / lines.Max(l => Math.Abs(l.Offset) + l.Width / 2));
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            dc.DrawRectangle(Asphalt, null, new Rect(0, 0, w, h));
            var brush = Paint(o.Color);
            foreach (var l in lines)
            {
                // A positive offset is to the left of travel, i.e. up on screen.
                double y = h / 2 - (l.Offset + l.Width / 2) * ky, th = l.Width * ky;
                var p = l.Pattern;
                if (p == null || p.Solid) { dc.DrawRectangle(brush, null, new Rect(0, y, w, th)); continue; }
                double period = p.Dash + p.Gap;
                // The first dash starts after a gap if asked, then moves by Shift.
                double s = ((l.StartWithGap ? p.Gap : 0) + l.Shift) % period - period;
                for (; s < len; s += period)
                {
                    double a = Math.Max(0, s), b = Math.Min(len, s + p.Dash);
                    if (b > a) dc.DrawRectangle(brush, null, new Rect(a * kx, y, (b - a) * kx, th));
                }
            }
        }
        return Image(dg);
    }

    /// <summary>Области разметки в их цветах, вписанные в квадрат size × size.</summary>
    public static ImageSource BuildGeo(MarkGeometry g, double size)
    {
        // Texts count by their box: a capital is about 0.8 of the height wide.
        var pts = g.Regions.SelectMany(r => r.Paths).SelectMany(p => p).Select(p => (p.x, p.y))
            .Concat(g.Texts.SelectMany(t =>
            {
                double hw = t.Height * t.WidthFactor * (t.Value ?? "").Length * 0.4;
                return new[] { (t.X - hw, t.Y - t.Height / 2), (t.X + hw, t.Y + t.Height / 2) };
            })).ToList();
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            dc.DrawRectangle(Asphalt, null, new Rect(0, 0, size, size));
            if (pts.Count > 0)
            {
                double x0 = pts.Min(p => p.Item1), x1 = pts.Max(p => p.Item1), y0 = pts.Min(p => p.Item2), y1 = pts.Max(p => p.Item2);
                double k = (size - 8) / Math.Max(1e-9, Math.Max(x1 - x0, y1 - y0));
                // Centred in the square; y is flipped because the screen's y runs down.
                Point P(double x, double y) => new Point(size / 2 + (x - (x0 + x1) / 2) * k, size / 2 - (y - (y0 + y1) / 2) * k);
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, size, size)));
                foreach (var r in g.Regions)
                    dc.DrawGeometry(Paint(r.Color), null, Poly(r.Paths.Select(p => p.Select(q => P(q.x, q.y)))));
                foreach (var t in g.Texts)
                {
                    var a = P(t.X, t.Y);
                    // Texts are centred on their point, as the drawer places them.
                    Text(dc, t.Value, Brushes.White, a.X, a.Y, t.Height * k, t.WidthFactor, 0, 0.5, 0.5);
                }
                dc.Pop();
            }
        }
        return Image(dg);
    }

    private static Brush Paint(MarkingColor c) => c switch
    {
        MarkingColor.Yellow => Frozen(Color.FromRgb(250, 200, 0)),
        MarkingColor.Blue => Frozen(Color.FromRgb(0, 82, 165)),
        _ => Brushes.White,
    };

    internal static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>Многоугольники с дырами (чётно-нечётное заполнение).</summary>
    internal static Geometry Poly(IEnumerable<IEnumerable<Point>> loops)
    {
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var c = g.Open())
            foreach (var l in loops.Select(l => l.ToList()).Where(l => l.Count > 2))
            {
                c.BeginFigure(l[0], true, true);
                c.PolyLineTo(l.Skip(1).ToList(), false, false);
            }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Надпись высотой прописных h, привязанная точкой (x, y) к доле (fx, fy) своей рамки; fy
    /// отсчитывается сверху, rot — против часовой стрелки, в радианах.
    /// </summary>
    internal static void Text(DrawingContext dc, string s, Brush b, double x, double y, double h, double wf, double rot, double fx, double fy)
    {
        if (string.IsNullOrEmpty(s) || h <= 0) return;
        // Arial capitals are about 0.72 of the em size.
        var ft = new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, h / 0.72, b, 1);
        dc.PushTransform(new RotateTransform(-rot * 180 / Math.PI, x, y));
        dc.PushTransform(new ScaleTransform(wf, 1, x, y));
        dc.DrawText(ft, new Point(x - fx * ft.Width, y + (1 - fy) * h - ft.Baseline));
        dc.Pop();
        dc.Pop();
    }

    internal static ImageSource Image(Drawing d)
    {
        var img = new DrawingImage(d);
        // Frozen: immutable and usable from any thread.
        img.Freeze();
        return img;
    }
}
