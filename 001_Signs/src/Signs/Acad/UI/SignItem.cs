using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Signs.Core.Signs;

namespace Signs.Acad.UI;

/// <summary>Знак в списке палитры: номер, название и картинка.</summary>
public sealed class SignItem
{
    private ImageSource? _preview;

    public SignItem(SignDef def) => Def = def;

    public SignDef Def { get; }
    public string Number => Def.Number;
    public string Name => Def.Name;

    /// <summary>Изображение знака в контрольном размере; строится при первом обращении.</summary>
    public ImageSource Preview => _preview ??= Build(64);

    private ImageSource Build(double size)
    {
        var p = SignCatalog.Picture(Def, SignCatalog.Reference(Def.Sizes));
        // Millimetres to pixels, the larger side fitting size; y is flipped for the screen.
        double k = size / Math.Max(p.Width, p.Height);
        Point P(double x, double y) => new Point(x * k, -y * k);
        Geometry G(params Contour[] cs) => MarkingPreview.Poly(cs.Select(c => c.Flatten().Select(q => P(q.x, q.y))));
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            // White backing under the whole sign, the colour layers in order, then the grey outline.
            var outer = G(p.Outer);
            dc.DrawGeometry(Brushes.White, null, outer);
            foreach (var (c, l) in p.Layers.Where(l => l.Color != SignColor.Transparent))
                dc.DrawGeometry(Paint(c), null, G(l.ToArray()));
            dc.DrawGeometry(null, new Pen(Brushes.Gray, 1), outer);
            foreach (var t in p.Texts)
            {
                var (fx, fy) = t.Anchor();
                var a = P(t.X, t.Y);
                MarkingPreview.Text(dc, t.Default, Paint(t.Color), a.X, a.Y, t.Height * k, t.WidthFactor, t.Rotation, fx, fy);
            }
        }
        return MarkingPreview.Image(dg);
    }

    private static Brush Paint(SignColor c) => c switch
    {
        SignColor.Black => Brushes.Black,
        SignColor.Red => MarkingPreview.Frozen(Color.FromRgb(200, 16, 30)),
        SignColor.Blue => MarkingPreview.Frozen(Color.FromRgb(0, 82, 165)),
        SignColor.Yellow => MarkingPreview.Frozen(Color.FromRgb(250, 200, 0)),
        SignColor.Green => MarkingPreview.Frozen(Color.FromRgb(0, 120, 60)),
        SignColor.Brown => MarkingPreview.Frozen(Color.FromRgb(120, 60, 20)),
        SignColor.Orange => MarkingPreview.Frozen(Color.FromRgb(240, 120, 0)),
        SignColor.Gray => Brushes.Gray,
        _ => Brushes.White,
    };
}
