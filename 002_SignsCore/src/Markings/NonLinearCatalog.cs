/*
 * Holds a catalog of non-linear road markings and turns a chosen marking and its placement options
 * into polygon geometry using Clipper2. Callers get a NonLinearMarking from All or Find and pass
 * it inside NonLinearOptions to one of four public builders. Symbol draws arrows, lettering,
 * pictograms and sign duplicates. Row draws triangles or zigzags along a segment, Crossing draws
 * bars across a carriageway, and Contour draws hatching clipped to a boundary. Each builder
 * accepts only the numbers in its switch and throws ArgumentException for any other. Pieces are
 * merged with Clipper unions at precision Prec and returned as coloured MarkGeometry regions, plus
 * texts where needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Clipper2Lib;
using Signs.Core.Signs;

namespace Signs.Core.Markings
{
    /// <summary>
    /// Нелинейная разметка ГОСТ Р 52289: 1.13, 1.14.1–1.14.2 переходы,
    /// 1.16.1–1.16.3 островки, 1.17.1–1.17.2 зигзаги остановок,
    /// 1.18…1.23.3 стрелы, надписи и символы, 1.24.1…1.24.5 дублирование знаков,
    /// 1.26 вафельная разметка. Каталог и построение геометрии.
    /// </summary>
    public static class NonLinearCatalog
    {
        /// <summary>
        /// Decimal precision passed to each Clipper boolean and offset call here, so coordinates in
        /// metres are rounded to four decimal places during clipping.
        /// </summary>
        private const int Prec = 4;

        /// <summary>
        /// Used in Sym so that symbol coordinates parse the same way whatever the current system
        /// locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Варианты стрел 1.18; индекс варианта передаётся в <see cref="Arrow"/>.
        /// </summary>
        public static readonly string[] ArrowVariants =
        {
            "прямо", "направо", "налево", "прямо и направо", "прямо и налево",
            "направо и налево", "прямо, направо и налево", "разворот",
            "прямо и разворот",
        };

        /// <summary>
        /// Cache filled by Build on the first read of All and reused on later reads.
        /// </summary>
        private static List<NonLinearMarking> _all;
        public static IReadOnlyList<NonLinearMarking> All => _all ?? (_all = Build());
        /// <summary>
        /// Matches the number as an exact string, e.g. "1.14.1". Returns null when no entry has
        /// that number.
        /// </summary>
        public static NonLinearMarking Find(string n) => All.FirstOrDefault(m => m.Number == n);

        static List<NonLinearMarking> Build()
        {
            var l = new List<NonLinearMarking>();
            // Creates a marking with the four common fields, then runs the optional callback to
            // set extras before appending it. The callback can set P limits, variants, colour,
            // BySpeed, text or a sign list. The catalog order is the order of these calls.
            void Add(string n, string name, string desc, PlaceMode mode, Action<NonLinearMarking> f = null)
            {
                var m = new NonLinearMarking { Number = n, Name = name, Description = desc, Mode = mode };
                f?.Invoke(m);
                l.Add(m);
            }
            Add("1.13", "Место остановки перед пересекаемой проезжей частью",
                "Полоса из треугольников 0,50 × 0,60 через 0,50 м, вершины к водителю", PlaceMode.Row);
            Add("1.14.1", "Пешеходный переход", "Полосы 0,40 через 0,60 м вдоль оси проезжей части, длина P = 4–6 м",
                PlaceMode.Crossing, m => { m.PDefault = 4; m.PMin = 4; m.PMax = 6; m.Variants = ["белая", "белая с жёлтым заполнением"]; });
            Add("1.14.2", "Пешеходный переход с разделением потоков",
                "Две группы полос с разрывом 0,20 м и стрелами 0,60 × 1,20, P > 6 м", PlaceMode.Crossing, m => { m.PDefault = 8; m.PMin = 6; m.PMax = 12; });
            Add("1.16.1", "Островок, разделяющий потоки одного направления",
                "Наклонные полосы 0,40 через 1,20 м под 45° к направлению", PlaceMode.Contour);
            Add("1.16.2", "Островок в месте разделения потоков",
                "Ломаные полосы 0,40 через 1,20 м, вершина к месту сближения", PlaceMode.Contour);
            Add("1.16.3", "Островок в месте слияния потоков",
                "Ломаные полосы 0,40 через 1,20 м, вершина от места сближения", PlaceMode.Contour);
            Add("1.17.1", "Место остановки маршрутных транспортных средств",
                "Жёлтый зигзаг 0,10 м: шаг 2 × 2,00, высота 2,00", PlaceMode.Row, m => m.Color = MarkingColor.Yellow);
            Add("1.17.2", "Границы зоны остановочного пункта",
                "Жёлтый зигзаг 0,10 м: шаг 2 × 1,00, высота 1,00", PlaceMode.Row, m => m.Color = MarkingColor.Yellow);
            Add("1.18", "Направления движения по полосам",
                "Стрелы по рисунку Б.5 и таблице Б.1", PlaceMode.Symbol, m => { m.Variants = ArrowVariants; m.BySpeed = true; });
            Add("1.19", "Приближение к сужению проезжей части",
                "Изогнутая стрела длиной 5,00 / 7,50 м", PlaceMode.Symbol, m => { m.Variants = ["вправо", "влево"]; m.BySpeed = true; });
            Add("1.20", "Приближение к разметке 1.13",
                "Треугольник 1,00 × 3,00 / 2,00 × 6,00, не окрашенный внутри", PlaceMode.Symbol, m => m.BySpeed = true);
            Add("1.21", "Надпись «СТОП»", "Буквы высотой 1,60 м", PlaceMode.Symbol);
            Add("1.22", "Номер дороги", "Буквы и цифры высотой 1,60 / 4,00 м",
                PlaceMode.Symbol, m => { m.BySpeed = true; m.Text = "М-27"; });
            Add("1.23.1", "Полоса для маршрутных транспортных средств",
                "Буква «А» 1,40 × 3,00 м", PlaceMode.Symbol);
            Add("1.23.2", "Пешеходная дорожка",
                "Символ пешехода высотой 1,20 м", PlaceMode.Symbol);
            Add("1.23.3", "Велосипедная дорожка",
                "Символ велосипеда 1,00 × 0,60 м", PlaceMode.Symbol);
            Add("1.24.1", "Дублирование предупреждающего знака",
                "Треугольник 1,60 × 3,20, кайма 0,15, изображение знака в отношении 1 : 2",
                PlaceMode.Symbol, m => m.Signs = SignCatalog.All.Where(s => s.Shape == SignShape.TriangleUp).Select(s => s.Number).ToArray());
            Add("1.24.2", "Дублирование запрещающего знака",
                "Эллипс 1,80 × 3,60, кайма 0,15, изображение знака в отношении 1 : 2",
                PlaceMode.Symbol, m => m.Signs = SignCatalog.All.Where(s => s.Group == 3
                    && (s.Shape == SignShape.CircleRing || s.Shape == SignShape.Circle)).Select(s => s.Number).ToArray());
            Add("1.24.3", "Дублирование знака «Инвалиды»", "Рамка 1,60 × 0,80, линия 0,10", PlaceMode.Symbol);
            Add("1.24.4", "Дублирование знака «Фотовидеофиксация»", "Рамка 1,60 × 3,20, линия 0,10", PlaceMode.Symbol);
            Add("1.24.5", "Дублирование знака «Зарядка электромобилей»", "Рамка 1,60 × 0,80, линия 0,10", PlaceMode.Symbol);
            Add("1.26", "Участок перекрёстка (вафельная разметка)",
                "Жёлтые линии под 45° и по границе участка", PlaceMode.Contour,
                m => { m.Color = MarkingColor.Yellow; m.Variants = ["линии 0,10 через 1,00", "линии 0,15 через 1,50", "линии 0,20 через 2,00"]; });
            return l;
        }

        #region Символьная разметка и надписи (размеры по Б.5)
        /// <summary>
        /// Arrow dimensions chosen by the fast flag. Straight puts the head between BigH − SmallH
        /// and BigH. That is 2.95–5.0 m in the slow set and 5.45–7.5 m in the fast set.
        /// </summary>
        static (double BigH, double SmallH, double RefH, double HLong, double HMid, double HSmall, double Shaft, (double Big, double Short, double Gap) T)
            T(bool fast) => fast
            ? (7.5, 2.05, 6.0, 2.25, 3.05, 1.20, 1.30, (0.50, 1.45, 4.60))
            : (5.0, 2.05, 4.0, 1.50, 2.70, 0.70, 0.80, (0.50, 0.35, 2.60));

        /// <summary>
        /// Стрелы 1.18 со стержнем 0,15 м; <paramref name="variant"/> — индекс в <see cref="ArrowVariants"/>.
        /// </summary>
        internal static Clipper2Lib.PathsD Arrow(int variant, bool fast)
        {
            // Mirrors across the y-axis and reverses the point order. Mirroring alone would flip
            // the winding, and under NonZero an overlap with opposite winding would cancel into a
            // hole.
            Clipper2Lib.PathD MirrorP(Clipper2Lib.PathD p) => new Clipper2Lib.PathD(p.Select(q => new Clipper2Lib.PointD(-q.x, q.y)).Reverse());
            var t = T(fast);
            // The 0.15 m shaft rises to 0.01 above the head base, so shaft and head overlap and
            // the final union joins them into one outline. The head is 0.75 m wide with its tip at
            // BigH.
            Clipper2Lib.PathsD Straight(double x)
            {
                var s = new Clipper2Lib.PathsD();
                s.Add(Rect(x - 0.075, 0, x + 0.075, t.BigH - t.SmallH + 0.01));
                s.Add(Clipper2Lib.Clipper.MakePath(new[] { x - 0.375, t.BigH - t.SmallH, x + 0.375, t.BigH - t.SmallH, x, t.BigH }));
                return s;
            }
            // Боковая стрела, начинающаяся в (xs, y0).
            Clipper2Lib.PathD Side(double xs, double y0)
            {
                // Heights measured from y0. In the slow set yL = y0 + 0.70 + 2·0.50 = y0 + 1.70,
                // and top adds Shaft for 2.50. The polygon lies to the right of xs and reaches xs
                // + 1.05. MirrorP turns it into a left branch.
                double top = t.HSmall + 2 * t.T.Big + t.Shaft, yL = y0 + t.HSmall + 2 * t.T.Big;
                return Clipper2Lib.Clipper.MakePath(new[] {
                    xs + 0.15, y0, xs + 0.75, y0 + 0.75 - 0.15, xs + 0.75, y0,
                    xs + 1.05, y0 + t.HSmall + t.T.Big, xs + 0.75, y0 + top, xs + 0.75, yL,
                    xs, yL - 0.75, xs, y0 });
            }
            var a = new Clipper2Lib.PathsD();
            // An index outside 0–8 matches no case and leaves a empty, so the result is empty
            // geometry rather than an exception.
            switch (variant)
            {
                case 0: a.AddRange(Straight(0)); break;
                // Turn-only arrows have a short 0.15 m stem up to Gap + 0.01. It overlaps the side
                // arrow that starts at Gap, which is 2.60 m in the slow set. Case 2 mirrors this
                // to the left.
                case 1: a.Add(Rect(-0.4, 0, -0.25, t.T.Gap + 0.01)); a.Add(Side(-0.4, t.T.Gap)); break;
                case 2: a.Add(Rect(0.25, 0, 0.4, t.T.Gap + 0.01)); a.Add(MirrorP(Side(-0.4, t.T.Gap))); break;
                // The branch starts on the straight shaft at height T.Short. Its xs of −0.075 is
                // the shaft's left edge, so branch and shaft merge.
                case 3: a.AddRange(Straight(0)); a.Add(Side(-0.075, t.T.Short)); break;
                case 4: a.AddRange(Straight(0)); a.Add(MirrorP(Side(-0.075, t.T.Short))); break;
                // Both branches start at Gap on one short central stem, with the left branch
                // mirrored from the right one.
                case 5: a.Add(Rect(-0.075, 0, 0.075, t.T.Gap + 0.01)); a.Add(Side(-0.075, t.T.Gap)); a.Add(MirrorP(Side(-0.075, t.T.Gap))); break;
                case 6: a.AddRange(Straight(0)); a.Add(Side(-0.075, t.T.Short)); a.Add(MirrorP(Side(-0.075, t.T.Short))); break;
                case 7: // разворот
                    {
                        // R is the top of the right leg and g is where the returning leg ends.
                        // Slow: R = 3.7 and g = 3.7 − 1.50 = 2.2. Fast: R = 5.7 and g = 3.45.
                        double R = t.RefH - 0.3, g = R - t.HLong;
                        // The 0.15 m centreline goes up x = 0.30, then over a half circle centred
                        // on x = 0. Angles 0→π run from x = 0.30 to x = −0.30. It then goes down
                        // to g.
                        a.AddRange(Stroke(new[] { (0.30, 0.0), (0.30, R) }.Concat(Arc(0, R, 0.30, 0, Math.PI))
                                                .Concat(new[] { (-0.30, g) }), 0.15, Clipper2Lib.JoinType.Round));
                        // The head points down: its base is at g and its tip is SmallH lower.
                        a.Add(Clipper2Lib.Clipper.MakePath(new[] { -0.30 - 0.375, g, -0.30 + 0.375, g, -0.30, g - t.SmallH }));
                        break;
                    }
                case 8: // прямо и разворот
                    {
                        a.AddRange(Straight(0));
                        // Slow: Rc = 2.40. Fast: Rc = 2.75. y0 = 2.10 in both sets, so the head
                        // tip sits at y0 − SmallH = 0.05.
                        double Rc = t.HMid - 0.3, y0 = t.SmallH + 0.05;
                        // The stroke leaves the straight shaft at (0, Rc − 0.3) and rises to the
                        // arc start (0, Rc). It then curves to (−0.6, Rc) and goes down to y0.
                        a.AddRange(Stroke(new[] { (0.0, Rc - 0.3) }.Concat(Arc(-0.3, Rc, 0.30, 0, Math.PI))
                                                .Concat(new[] { (-0.60, y0) }), 0.15, Clipper2Lib.JoinType.Round));
                        a.Add(Clipper2Lib.Clipper.MakePath(new[] { -0.60 - 0.375, y0, -0.60 + 0.375, y0, -0.60, y0 - t.SmallH }));
                        break;
                    }
            }
            // The final NonZero union merges the overlapping shaft, heads and strokes into single
            // outlines.
            return Clipper2Lib.Clipper.Union(a, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec);
        }

        /// <summary>1.20: контур треугольника с каймой 0,20 м и сплошной полосой у основания.</summary>
        static Clipper2Lib.PathsD Yield(bool fast)
        {
            // Triangle 1 × 3 m or 2 × 6 m, with its apex at the origin and its base at y = H. line
            // is the height of the solid band at the base.
            double W = fast ? 2.0 : 1.0, H = fast ? 6.0 : 3.0, line = fast ? 1.0 : 0.5, border = 0.2;
            // Shrinks the triangle by the 0.20 m border. Miter joins with limit 50 keep the sharp
            // apex from being squared off.
            var inner = Clipper2Lib.Clipper.InflatePaths(new Clipper2Lib.PathsD
                { Clipper2Lib.Clipper.MakePath(new[] { -W / 2, H, W / 2, H, 0.0, 0.0 }) },
                -border, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 50, Prec);
            // Keeps only the part of the inner triangle below H − line. Subtracting it from the
            // full triangle leaves the border and a solid base band; in the slow set that band
            // runs from 2.5 to 3.0.
            var strip = Clipper2Lib.Clipper.Intersect(inner, new Clipper2Lib.PathsD { Rect(-W, -1, W, H - line) }, Clipper2Lib.FillRule.NonZero, Prec);
            return Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD
                { Clipper2Lib.Clipper.MakePath(new[] { -W / 2, H, W / 2, H, 0.0, 0.0 }) }, strip, Clipper2Lib.FillRule.NonZero, Prec);
        }

        /// <summary>
        /// Frame 1.60 m wide and h tall, with an outer corner radius of 0.15 and a 0.10 m line.
        /// content must already sit in the same coordinates; Symbol centres it with Fit at y = 0.4
        /// for h = 0.8.
        /// </summary>
        static Clipper2Lib.PathsD Framed(double h, Clipper2Lib.PathsD content)
        {
            var outer = RoundRect(-0.8, 0, 0.8, h, 0.15);
            var inner = RoundRect(-0.7, 0.1, 0.7, h - 0.1, 0.06);
            return Clipper2Lib.Clipper.Union(
                Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD { outer }, new Clipper2Lib.PathsD { inner }, Clipper2Lib.FillRule.NonZero, Prec), content, Clipper2Lib.FillRule.NonZero, Prec);
        }

        /// <summary>1.24.4: рамка 1,60 × 3,20 с изображением фотокамеры.</summary>
        static Clipper2Lib.PathsD Camera()
        {
            // Frame, viewfinder and lens rings are collected as separate rings, and the final
            // union merges any overlaps.
            var body = new Clipper2Lib.PathsD();
            // рамка, линия 0,10
            body.AddRange(Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD { Rect(-0.8, 0, 0.8, 3.2) },
                new Clipper2Lib.PathsD { Rect(-0.7, 0.1, 0.7, 3.1) }, Clipper2Lib.FillRule.NonZero, Prec));
            // видоискатель
            body.AddRange(Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD { Rect(-0.6, 2.7, -0.30, 3.0) },
                new Clipper2Lib.PathsD { Rect(-0.5, 2.8, -0.40, 2.9) }, Clipper2Lib.FillRule.NonZero, Prec));
            // объектив: два кольца, линия 0,10
            body.AddRange(Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD { Ellipse(0, 1.5, 0.425, 1.12) },
                new Clipper2Lib.PathsD { Ellipse(0, 1.5, 0.325, 1.02) }, Clipper2Lib.FillRule.NonZero, Prec));
            body.AddRange(Clipper2Lib.Clipper.Difference(new Clipper2Lib.PathsD { Ellipse(0, 1.5, 0.235, 0.63) },
                new Clipper2Lib.PathsD { Ellipse(0, 1.5, 0.135, 0.53) }, Clipper2Lib.FillRule.NonZero, Prec));
            return Clipper2Lib.Clipper.Union(body, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec);
        }

        /// <summary>
        /// 1.24.1 / 1.24.2 — дублирование знака: треугольник 1,60 × 3,20 или эллипс 1,80 × 3,60
        /// с каймой 0,15, внутрь которых вписывается изображение знака.
        /// </summary>
        static MarkGeometry Duplicate(string number, bool triangle)
        {
            // An unknown sign number throws ArgumentException before any geometry is built.
            var s = SignCatalog.Find(number) ?? throw new ArgumentException("Нет знака " + number);
            var sz = SignCatalog.Reference(s.Sizes);
            var pic = SignCatalog.Picture(s, sz, false);
            Clipper2Lib.PathsD rim, inner;
            (double X0, double Y0, double X1, double Y1) src;
            if (triangle)
            {
                // Triangle 1.60 × 3.20 with its base on y = 0. The inner field is the same
                // triangle shrunk by the 0.15 m rim.
                rim = new Clipper2Lib.PathsD { Clipper2Lib.Clipper.MakePath(new[] { -0.8, 0.0, 0.8, 0.0, 0.0, 3.2 }) };
                inner = Clipper2Lib.Clipper.InflatePaths(rim, -0.15, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 50, Prec);
                // Source box for the mapping is the bounds of the sign triangle's field.
                src = SignCatalog.Triangle(sz.W, sz.R, false).Field.Bounds();
            }
            else
            {
                rim = new Clipper2Lib.PathsD { Ellipse(0, 1.8, 0.9, 1.8) };
                inner = new Clipper2Lib.PathsD { Ellipse(0, 1.8, 0.75, 1.65) };
                // Ring signs use a square source box of half-size n centred at (0, W/2). For
                // example, W = 600 gives n = 300 − 10 − 50 = 240, so the box spans −240…240 by
                // 60…540.
                double n = sz.W / 2 - 10 - sz.W / 12.0;
                src = s.Shape == SignShape.CircleRing
                    ? (-n, sz.W / 2.0 - n, n, sz.W / 2.0 + n)
                    : pic.Outer.Bounds();
            }
            // Maps the source box onto the inner box with separate x and y scales, so the picture
            // is stretched. The ellipse interior is 1.50 × 3.30, so a square source gets sy = 2.2
            // × sx.
            var ib = Clipper2Lib.Clipper.GetBounds(inner);
            double sx = (ib.right - ib.left) / (src.X1 - src.X0), sy = (ib.bottom - ib.top) / (src.Y1 - src.Y0);
            (double X, double Y) M(double x, double y) => (ib.left + (x - src.X0) * sx, ib.top + (y - src.Y0) * sy);
            var layers = pic.Layers.ToList();
            // кайма знака убирается: дублируется только внутреннее поле
            if (s.Shape == SignShape.TriangleUp || s.Shape == SignShape.CircleRing) layers.RemoveAt(layers.Count - 1);
            var art = new Clipper2Lib.PathsD();
            foreach (var (col, ls) in layers)
                if (col != SignColor.Transparent)
                {
                    // Contours are flattened with π/36 and mapped into the inner box. Each colour
                    // layer is self-unioned with EvenOdd so that its holes survive. It is then
                    // merged NonZero into art, so every non-transparent colour becomes part of one
                    // white fill.
                    var pa = new Clipper2Lib.PathsD(ls.Select(c => new Clipper2Lib.PathD(c.Flatten(Math.PI / 36).Select(q => { var (u, v) = M(q.x, q.y); return new Clipper2Lib.PointD(u, v); }))));
                    art = Clipper2Lib.Clipper.Union(art, Clipper2Lib.Clipper.Union(pa, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.EvenOdd, Prec), Clipper2Lib.FillRule.NonZero, Prec);
                }
            // Clipping to the inner field keeps the mapped picture from spilling onto the rim.
            art = Clipper2Lib.Clipper.Intersect(art, inner, Clipper2Lib.FillRule.NonZero, Prec);
            var g = new MarkGeometry();
            g.Regions.Add(new MarkRegion
            {
                Color = MarkingColor.White,
                Paths = Clipper2Lib.Clipper.Union(Clipper2Lib.Clipper.Difference(rim, inner, Clipper2Lib.FillRule.NonZero, Prec), art, Clipper2Lib.FillRule.NonZero, Prec),
            });
            foreach (var tx in pic.Texts)
            {
                // Text positions go through the same mapping as the paths. Height follows sy, and
                // WidthFactor is multiplied by sx/sy so the rendered width follows sx. Only
                // attribute texts keep their tag.
                var (x, y) = M(tx.X, tx.Y);
                g.Texts.Add(new MarkText
                {
                    X = x, Y = y, Height = tx.Height * sy,
                    WidthFactor = tx.WidthFactor * sx / sy,
                    Tag = tx.IsAttribute ? tx.Tag : null,
                    Value = tx.Default,
                });
            }
            return g;
        }

        /// <summary>Символьная разметка 1.18–1.24.5.</summary>
        public static MarkGeometry Symbol(NonLinearOptions o)
        {
            var g = new MarkGeometry();
            var m = o.Marking;
            Clipper2Lib.PathsD p;
            switch (m.Number)
            {
                case "1.18": p = Arrow(o.Variant, o.Fast); break;
                case "1.19":
                    // The stored 1.19 shape is scaled by the target length over 4.984. Fast gives
                    // 7.50/4.984 ≈ 1.505 and slow ≈ 1.003.
                    p = Scale(Sym("1.19"), (o.Fast ? 7.50 : 5.00) / 4.984);
                    // Variant 1 ("влево") mirrors the shape across the y-axis.
                    if (o.Variant == 1) p = Mirror(p);
                    break;
                case "1.20": p = Yield(o.Fast); break;
                case "1.21": p = Sym("1.21"); break;
                case "1.22":
                    {
                        double H = o.Fast ? 4.0 : 1.6;
                        // 1.22 returns only a text, with no region. The letter height is 1.6 m or
                        // 4.0 m and the text is centred vertically at H/2.
                        g.Texts.Add(new MarkText { X = 0, Y = H / 2, Height = H, WidthFactor = 0.55, Tag = "НОМЕР_ДОРОГИ", Value = string.IsNullOrWhiteSpace(o.Text) ? m.Text : o.Text });
                        return g;
                    }
                case "1.23.1": p = Sym("1.23.1"); break;
                case "1.23.2": p = Sym("1.23.2"); break;
                case "1.23.3": p = Sym("1.23.3"); break;
                // When no sign is chosen, 1.24.1 defaults to sign "1.22" and 1.24.2 to "3.24".
                case "1.24.1": return Duplicate(o.Sign ?? "1.22", true);
                case "1.24.2": return Duplicate(o.Sign ?? "3.24", false);
                case "1.24.3":
                    // Fit scales the symbol into a 0.50 × 0.55 box centred at y = 0.4, the middle
                    // of the 0.8 m frame.
                    p = Framed(0.8, Fit(Sym("wheelchair"), 0.50, 0.55, 0.4));
                    break;
                case "1.24.4":
                    p = Camera();
                    break;
                case "1.24.5":
                    // Same frame with a wider, flatter 1.10 × 0.42 box for the plug symbol.
                    p = Framed(0.8, Fit(Sym("plug"), 1.10, 0.42, 0.4));
                    break;
                default: throw new ArgumentException("Разметка " + m.Number + " наносится не символом.");
            }
            g.Regions.Add(new MarkRegion { Color = m.Color, Paths = p });
            return g;
        }
        #endregion

        #region Полосы вдоль линии к водителю
        /// <summary>1.13 и 1.17.1 / 1.17.2.</summary>
        public static MarkGeometry Row(NonLinearOptions o, double length)
        {
            // Anything shorter than one 0.5 m element is rejected.
            if (length < 0.5) throw new ArgumentException("Слишком короткий участок.");
            // Sets which side of the base line the triangle apexes or zigzag peaks go: +y for
            // Left, −y otherwise.
            double dir = o.Left ? 1 : -1;
            var paths = new Clipper2Lib.PathsD();
            switch (o.Marking.Number)
            {
                case "1.13":
                    {
                        // треугольники 0,50 × 0,60 через 0,50 м, ряд по центру участка
                        int n = (int)Math.Floor((length + 0.5) / 1.0);
                        double offset = (length - (n * 0.5 + (n - 1) * 0.5)) / 2;
                        for (int i = 0; i < n; i++)
                        {
                            double x0 = offset + i * 1.0;
                            paths.Add(Clipper2Lib.Clipper.MakePath(new[] { x0, 0.0, x0 + 0.5, 0.0, x0 + 0.25, dir * 0.6 }));
                        }
                        break;
                    }
                case "1.17.1":
                case "1.17.2":
                    {
                        // зигзаг 0,10 м: шаг и высота 2,00 (1.17.1) или 1,00 (1.17.2),
                        // чётное число звеньев растягивается на длину участка
                        double h = o.Marking.Number == "1.17.1" ? 2.0 : 1.0;
                        double step = h;
                        // The segment count is rounded, is at least 2 and is made even. cell
                        // rescales the step so that n·step·cell equals the length. For 1.17.2 with
                        // length 7.3, n = 7 becomes 8 and the vertices are 0.9125 m apart.
                        int n = Math.Max(2, (int)Math.Round(length / step));
                        if (n % 2 == 1) n++;
                        double cell = length / (n * step);
                        var pts = new List<(double X, double Y)>();
                        // For 1.17.1 an extra base point at each end adds vertical closing legs
                        // down to the base line.
                        if (o.Marking.Number == "1.17.1") pts.Add((0, 0));
                        // Even k lies at the peak and odd k on the base. Because n is even, the
                        // zigzag both starts and ends at a peak.
                        for (int k = 0; k <= n; k++) pts.Add((k * step * cell, k % 2 == 0 ? h * dir : 0));
                        if (o.Marking.Number == "1.17.1") pts.Add((length, 0));
                        // The polyline is stroked 0.10 m wide with butt ends, so the ends stop
                        // flush at 0 and length.
                        paths.AddRange(Stroke(pts, 0.10, Clipper2Lib.JoinType.Miter));
                        break;
                    }
                default: throw new ArgumentException("Разметка " + o.Marking.Number + " не наносится рядом.");
            }
            return new MarkGeometry { Regions = { new MarkRegion { Color = o.Marking.Color, Paths = Clipper2Lib.Clipper.Union(paths, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec) } } };
        }
        #endregion

        #region Пересечения по осям
        /// <summary>1.14.1 и 1.14.2: полосы 0,40 через 0,60 м по ширине проезжей части, ряд по центру.</summary>
        public static MarkGeometry Crossing(NonLinearOptions o, double width)
        {
            var m = o.Marking;
            double P = o.P;
            // The 1e-9 tolerance lets values at the exact limit pass. 1.14.2 is checked only
            // against its lower bound.
            if (P < m.PMin - 1e-9 || (m.Number == "1.14.1" && P > m.PMax + 1e-9))
                throw new ArgumentException(m.Number == "1.14.1" ? "Ширина перехода P по ГОСТ — 4,00–6,00 м." : "Для 1.14.2 ширина перехода P — более 6,00 м.");
            if (width < 1) throw new ArgumentException("Слишком узкая проезжая часть.");
            // Counts 0.40 m bars with 0.60 m gaps. For width 7.0, n = floor(7.6) = 7, which occupy
            // 7·0.4 + 6·0.6 = 6.6 m, giving offset 0.2.
            int n = (int)Math.Floor((width + 0.6) / 1.0);
            double offset = (width - (n * 0.4 + (n - 1) * 0.6)) / 2;
            var bars = new Clipper2Lib.PathsD();
            var yellowFill = new Clipper2Lib.PathsD();
            for (int i = 0; i < n; i++)
            {
                double x0 = offset + i * 1.0;
                if (m.Number == "1.14.2")
                {
                    // разрыв 0,20 м по оси перехода
                    bars.Add(Rect(x0, -P / 2, x0 + 0.40, -0.10));
                    bars.Add(Rect(x0, 0.10, x0 + 0.40, P / 2));
                }
                else
                {
                    bars.Add(Rect(x0, -P / 2, x0 + 0.40, P / 2));
                    // Variant 1 puts a 0.40 m yellow strip in each 0.60 m gap, leaving 0.10 m on
                    // each side. There is none after the last bar.
                    if (o.Variant == 1 && i < n - 1) yellowFill.Add(Rect(x0 + 0.50, -P / 2, x0 + 0.90, P / 2));
                }
            }
            if (m.Number == "1.14.2")
            {
                // по три стрелы 0,60 × 1,20 в каждую сторону;
                // полосы вокруг стрел прорезаются зазором 0,10 м
                var arr = new Clipper2Lib.PathsD();
                // P is divided into four parts per half. For P = 8, ph = 0.95, which puts the
                // arrows at yt = 1.05, 2.10 and 2.95; the middle one is raised by 0.1.
                double ph = (P / 2.0 - 0.2) / 4;
                for (int i = 0; i < 3; i++)
                {
                    double yt = 0.1 + ph * (i + 1) + (i == 1 ? 0.1 : 0);
                    // Arrows on the +y half point toward +x near the right edge, and arrows on the
                    // −y half point toward −x near the left edge. Each row is shifted 0.1 m
                    // further in.
                    arr.AddRange(ArrowSmall(width - 0.6 - 1.2 - 0.1 * i, yt, +1));
                    arr.AddRange(ArrowSmall(1.8 + 0.1 * i, -yt, -1));
                }
                // Bars are cut back by the arrows grown 0.1 m, which leaves a 0.10 m clearance.
                // The arrows are then added back.
                bars = Clipper2Lib.Clipper.Difference(bars, Clipper2Lib.Clipper.InflatePaths(arr, 0.1, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2, Prec), Clipper2Lib.FillRule.NonZero, Prec);
                bars = Clipper2Lib.Clipper.Union(bars, arr, Clipper2Lib.FillRule.NonZero, Prec);
            }
            var g = new MarkGeometry();
            g.Regions.Add(new MarkRegion { Color = MarkingColor.White, Paths = Clipper2Lib.Clipper.Union(bars, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec) });
            // A yellow region is added only for variant 1 of 1.14.1 with at least two bars.
            if (yellowFill.Count > 0) g.Regions.Add(new MarkRegion { Color = MarkingColor.Yellow, Paths = yellowFill });
            return g;
        }

        /// <summary>Стрела 0,60 × 1,20 м: ножка и треугольник.</summary>
        static Clipper2Lib.PathsD ArrowSmall(double x, double y, int dir)
        {
            var a = new Clipper2Lib.PathsD();
            a.Add(Rect(0, -0.1, 0.68, 0.1));
            a.Add(Clipper2Lib.Clipper.MakePath(new[] { 0.68, -0.30, 0.68, 0.30, 1.20, 0.0 }));
            // The shape is built pointing toward +x from 0 to 1.20, with a 0.68 m stem and a head
            // 0.60 m wide. Shifting by 0.6 makes x its centre, and dir = −1 makes it point toward
            // −x. With x = 1.8 and dir = −1 it spans 1.2…2.4 with its tip at 1.2.
            return new Clipper2Lib.PathsD(Clipper2Lib.Clipper.Union(a, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec).Select(pp => new Clipper2Lib.PathD(pp.Select(t => new Clipper2Lib.PointD(x + dir * (t.x - 0.6), y + t.y)))));
        }
        #endregion

        #region Заполнение контура
        /// <summary>
        /// 1.16.1–1.16.3: штрихи 0,40 через 1,20 м под 45°.
        /// 1.26: жёлтые линии под ±45° и по периметру контура.
        /// </summary>
        public static MarkGeometry Contour(NonLinearOptions o, Clipper2Lib.PathD boundary, double angle)
        {
            var bb = new Clipper2Lib.PathsD { boundary };
            var bb0 = Clipper2Lib.Clipper.GetBounds(bb);
            double cx = (bb0.left + bb0.right) / 2, cy = (bb0.top + bb0.bottom) / 2;
            // span is half the bounding-box diagonal plus 3 m. Hatch lines of length 2·span,
            // rotated about the box centre, therefore reach past the boundary at any angle.
            double span = Math.Sqrt(Math.Pow(bb0.right - bb0.left, 2) + Math.Pow(bb0.bottom - bb0.top, 2)) / 2 + 3;
            double ca = Math.Cos(angle), sa = Math.Sin(angle);
            // Rotates local (u, v) by angle and moves it to the box centre. The hatching is
            // designed in the local frame and then placed.
            Clipper2Lib.PointD Tr(double u, double v) => new Clipper2Lib.PointD(cx + u * ca - v * sa, cy + u * sa + v * ca);
            var rects = new Clipper2Lib.PathsD();
            switch (o.Marking.Number)
            {
                case "1.16.1":
                    // Each stripe is a parallelogram whose u shifts by 2·span over 2·span of v, so
                    // it lies at 45° locally. A horizontal width of 0.4·√2 gives a perpendicular
                    // width of 0.4. The step of 1.6·√2 gives a 1.6 pitch, which is 1.2 m gaps.
                    double step = 1.6 * Math.Sqrt(2), w = 0.4;
                    for (double u = -2 * span; u <= 2 * span; u += step)
                        rects.Add(new Clipper2Lib.PathD { Tr(u, -span), Tr(u + w * Math.Sqrt(2), -span), Tr(u + w * Math.Sqrt(2) + 2 * span, span), Tr(u + 2 * span, span) });
                    break;
                case "1.16.2":
                case "1.16.3":
                    int dir = o.Marking.Number == "1.16.2" ? 1 : -1;
                    double pitch = 1.6 * Math.Sqrt(2);
                    for (double y = -2 * span; y <= 2 * span; y += pitch)
                    {
                        // ломаная полоса 0,40 с вершиной на оси
                        var zig = Stroke(new[] { (y - dir * span, span), (y, 0.0), (y - dir * span, -span) }, 0.4, Clipper2Lib.JoinType.Miter);
                        foreach (var z in zig) rects.Add(new Clipper2Lib.PathD(z.Select(q => Tr(q.x, q.y))));
                    }
                    break;
                case "1.26": // вафельный участок: жёлтые линии под ±45° и кайма по контуру
                    double strip, perp, period;
                    // period is the along-u spacing that gives a perpendicular pitch of strip +
                    // perp. Variant 0 gives 1.10·√2.
                    switch (o.Variant) { case 1: strip = 0.15; perp = 1.5; period = (strip + perp) * Math.Sqrt(2); break;
                        case 2: strip = 0.20; perp = 2.0; period = (strip + perp) * Math.Sqrt(2); break;
                        default: strip = 0.10; perp = 1.0; period = (strip + perp) * Math.Sqrt(2); break; }
                    for (double u = -2 * span; u <= 2 * span; u += period)
                    {
                        double s2 = strip * Math.Sqrt(2);
                        // The second parallelogram swaps the v ends, giving the opposite 45°
                        // family and so the grid.
                        rects.Add(new Clipper2Lib.PathD { Tr(u, -span), Tr(u + s2, -span), Tr(u + s2 + 2 * span, span), Tr(u + 2 * span, span) });
                        rects.Add(new Clipper2Lib.PathD { Tr(u, span), Tr(u + s2, span), Tr(u + s2 + 2 * span, -span), Tr(u + 2 * span, -span) });
                    }
                    // Adds a border ring of width strip inside the boundary by subtracting an
                    // inward offset of the boundary from the boundary itself.
                    rects.AddRange(Clipper2Lib.Clipper.Difference(bb, Clipper2Lib.Clipper.InflatePaths(bb, -strip, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2, Prec), Clipper2Lib.FillRule.NonZero, Prec));
                    break;
                default: throw new ArgumentException("Разметка " + o.Marking.Number + " не наносится заполнением контура.");
            }
            // All hatch pieces are merged and then intersected with the boundary, so anything
            // outside the contour is dropped.
            var fill = Clipper2Lib.Clipper.Intersect(Clipper2Lib.Clipper.Union(rects, new Clipper2Lib.PathsD(), Clipper2Lib.FillRule.NonZero, Prec), bb, Clipper2Lib.FillRule.NonZero, Prec);
            return new MarkGeometry { Regions = { new MarkRegion { Color = o.Marking.Color, Paths = fill } } };
        }
        #endregion

        #region Геометрия
        /// <summary>
        /// Corners are listed counter-clockwise in a y-up frame when x0 &lt; x1 and y0 &lt; y1.
        /// </summary>
        internal static Clipper2Lib.PathD Rect(double x0, double y0, double x1, double y1)
            => Clipper2Lib.Clipper.MakePath(new[] { x0, y0, x1, y0, x1, y1, x0, y1 });

        /// <summary>
        /// Polygon with 120 vertices spaced 3° apart, starting at angle 0.
        /// </summary>
        private static Clipper2Lib.PathD Ellipse(double cx, double cy, double rx, double ry)
            => new Clipper2Lib.PathD(Enumerable.Range(0, 120).Select(i =>
            {
                double a = 2 * Math.PI * i / 120;
                return new Clipper2Lib.PointD(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
            }));

        /// <summary>
        /// Four quarter arcs of 9 points each, counter-clockwise from the bottom-right. The shape
        /// is well formed only while r is at most half the width and half the height.
        /// </summary>
        private static Clipper2Lib.PathD RoundRect(double x0, double y0, double x1, double y1, double r)
        {
            var p = new Clipper2Lib.PathD();
            void Corner(double cx, double cy, double a0)
            {
                for (int i = 0; i <= 8; i++)
                {
                    double a = a0 + Math.PI / 2 * i / 8;
                    p.Add(new Clipper2Lib.PointD(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                }
            }
            Corner(x1 - r, y0 + r, -Math.PI / 2);
            Corner(x1 - r, y1 - r, 0);
            Corner(x0 + r, y1 - r, Math.PI / 2);
            Corner(x0 + r, y0 + r, Math.PI);
            return p;
        }

        /// <summary>
        /// Returns 25 points including both ends, so the caller's straight segments join the arc
        /// exactly.
        /// </summary>
        private static IEnumerable<(double X, double Y)> Arc(double cx, double cy, double r, double a0, double a1)
        {
            for (int i = 0; i <= 24; i++)
            {
                double a = a0 + (a1 - a0) * i / 24;
                yield return (cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            }
        }

        /// <summary>
        /// The polyline is treated as open and offset by half the width with butt ends, so w is the
        /// full stroke width. The miter limit is 4.
        /// </summary>
        private static Clipper2Lib.PathsD Stroke(IEnumerable<(double X, double Y)> pts, double w, Clipper2Lib.JoinType join = Clipper2Lib.JoinType.Round)
        {
            var p = new Clipper2Lib.PathsD { new Clipper2Lib.PathD(pts.Select(q => new Clipper2Lib.PointD(q.X, q.Y))) };
            return Clipper2Lib.Clipper.InflatePaths(p, w / 2, join, Clipper2Lib.EndType.Butt, 4, Prec);
        }

        /// <summary>
        /// Uniform scale about the origin; Symbol relies on the stored shape being placed relative
        /// to the origin.
        /// </summary>
        private static Clipper2Lib.PathsD Scale(Clipper2Lib.PathsD p, double k)
            => new Clipper2Lib.PathsD(p.Select(pp => new Clipper2Lib.PathD(pp.Select(q => new Clipper2Lib.PointD(q.x * k, q.y * k)))));

        /// <summary>
        /// Point order is reversed for the same winding reason as MirrorP.
        /// </summary>
        private static Clipper2Lib.PathsD Mirror(Clipper2Lib.PathsD p)
            => new Clipper2Lib.PathsD(p.Select(pp => new Clipper2Lib.PathD(pp.Select(q => new Clipper2Lib.PointD(-q.x, q.y)).Reverse())));

        private static Clipper2Lib.PathsD Fit(Clipper2Lib.PathsD p, double w, double h, double cyMid)
        {
            var b = Clipper2Lib.Clipper.GetBounds(p);
            // Uses a single scale so the symbol keeps its proportions and the tighter of the two
            // box limits applies. The bounding-box centre moves to (0, cyMid).
            double k = Math.Min(w / (b.right - b.left), h / (b.bottom - b.top));
            double mx = (b.left + b.right) / 2, my = (b.top + b.bottom) / 2;
            return new Clipper2Lib.PathsD(p.Select(pp => new Clipper2Lib.PathD(pp.Select(q => new Clipper2Lib.PointD((q.x - mx) * k, cyMid + (q.y - my) * k)))));
        }

        /// <summary>
        /// Symbol cache loaded once from the embedded resource on the first Sym call.
        /// </summary>
        private static Dictionary<string, Clipper2Lib.PathsD> _sym;
        /// <summary>Векторные фигуры символьной разметки (встроенный ресурс Data/marksym.txt).</summary>
        private static Clipper2Lib.PathsD Sym(string name)
        {
            if (_sym == null)
            {
                _sym = new Dictionary<string, Clipper2Lib.PathsD>();
                // In the resource, "M name" starts a named shape and each following "P x y x y …"
                // line adds one path to it. P lines before any M are ignored, a trailing unpaired
                // number is dropped, and a repeated name replaces the earlier shape.
                using (var s = typeof(NonLinearCatalog).Assembly.GetManifestResourceStream("Signs.Core.Data.marksym.txt"))
                using (var r = new StreamReader(s))
                {
                    string line; Clipper2Lib.PathsD cur = null;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.StartsWith("M "))
                        {
                            cur = new Clipper2Lib.PathsD();
                            _sym[line.Substring(2).Trim()] = cur;
                        }
                        else if (line.StartsWith("P ") && cur != null)
                        {
                            var a = line.Substring(2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => double.Parse(x, Inv)).ToArray();
                            var pp = new Clipper2Lib.PathD();
                            for (int i = 0; i + 1 < a.Length; i += 2) pp.Add(new Clipper2Lib.PointD(a[i], a[i + 1]));
                            cur.Add(pp);
                        }
                    }
                }
            }
            // Returns copies of the cached paths so callers can transform them without changing
            // the cache. An unknown name throws KeyNotFoundException.
            return new Clipper2Lib.PathsD(_sym[name].Select(p => new Clipper2Lib.PathD(p)));
        }
        #endregion
    }

}
