/*
 * Turns sign, post and marking records into ready report tables: a sign specification, a sign
 * works specification and a marking volume sheet, plus short texts for sign shapes and line
 * characteristics. Sign, post and clamp counts are not summed over stages; BusiestStageCount
 * groups items by stage and takes the largest group, so an item present at several stages is
 * counted as the peak need. Shape group strings are used both as row labels and as keys for
 * grouping. All numbers are formatted with Russian culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Signs.Core.Markings;
using Signs.Core.Signs;

namespace Signs.Core.Reports
{
    /// <summary>Ведомости объёмов работ: готовые таблицы и их подписи.</summary>
    /// <remarks>
    /// Только данные: записи знаков/разметки -> таблицы. Краткие надписи
    /// форм знаков здесь же.
    /// </remarks>
    public static class Quantities
    {
        /// <summary>
        /// Multiplied by the busiest-stage count of post- and support-mounted signs in Clamps.
        /// </summary>
        public const int ClampsPerSign = 2;
        /// <summary>
        /// Concrete volume per temporary post foundation, m³: 0.3 × 0.3 × 0.7 = 0.063, matching the
        /// row label in SignWorks.
        /// </summary>
        public const double FoundationVolume = 0.063;

        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Always one decimal with a comma, e.g. 3 gives "3,0".
        /// </summary>
        internal static string OneDecimal(double v) { return v.ToString("0.0", Ru); }
        /// <summary>Поясняет прерывистую линию: длина штриха и расстояние между штрихами.</summary>
        internal static string DashText((double Width, double Dash, double Gap) l)
        {
            // For dash 3 and gap 9 the text reads "длина штриха - 3,0 м, расстояние между штрихами
            // - 9,0 м".
            return "длина штриха - " + OneDecimal(l.Dash) + " м, расстояние между штрихами - " + OneDecimal(l.Gap) + " м";
        }

        /// <summary>Группа формы знака - для общих строк спецификации.</summary>
        public static string ShapeGroup(SignShape s)
        {
            // Both triangle orientations and both circle kinds share one group; any shape not
            // listed, such as RectH, falls into the rectangular group.
            switch (s)
            {
                case SignShape.TriangleUp:
                case SignShape.TriangleDown: return "треугольной формы";
                case SignShape.Circle:
                case SignShape.CircleRing: return "круглой формы";
                case SignShape.Octagon: return "восьмигранной формы";
                case SignShape.Square: return "квадратной формы";
                case SignShape.Rhomb: return "ромбовидной формы";
                case SignShape.Traced: return "крестообразной формы";
                default: return "прямоугольной формы";
            }
        }

        /// <summary>Краткая запись формы и размера знака для спецификации.</summary>
        public static string ShapeText(SignShape shape, SignSize s)
        {
            // Sizes are rounded to whole millimetres; the height is used only in the rectangular
            // case.
            string w = s.W.ToString("0", Ru), h = s.H.ToString("0", Ru);
            switch (shape)
            {
                case SignShape.TriangleUp:
                case SignShape.TriangleDown: return "Треугольный знак с длиной стороны " + w + " мм";
                case SignShape.Circle:
                case SignShape.CircleRing: return "Круглый знак диаметром " + w + " мм";
                case SignShape.Octagon: return "Знак в форме восьмигранника с шириной " + w + " мм";
                case SignShape.Square: return "Квадратный знак с длиной стороны " + w + " мм";
                case SignShape.Rhomb: return "Знак в форме ромба со стороной " + w + " мм";
                case SignShape.Traced: return "Знак в форме креста";
                default: return "Прямоугольный знак размерами (ширина х высота) - " + w + " х " + h + " мм";
            }
        }

        /// <summary>Число хомутов для знаков на стойках и опорах.</summary>
        static int Clamps(IList<SignRecord> signs)
        {
            // Only signs whose Mount is exactly one of the two strings count; if the busiest stage
            // has 3 such signs, the result is 3 × 2 = 6.
            return BusiestStageCount(signs.Where(s => s.Mount == "на стойке" || s.Mount == "на опоре"), x => x.Stage) * ClampsPerSign;
        }

        /// <summary>Спецификация технических средств организации дорожного движения.</summary>
        /// <remarks>Столбцы: номер знака, название, типоразмер, форма и размер знака, ед. изм.,
        /// количество. Строки: знаки по номеру, типоразмеру и временности, итог, итоги по
        /// формам знаков, хомуты.</remarks>
        public static TableData SignSpecification(IList<SignRecord> signs, string subtitle)
        {
            var t = new TableData
            {
                Title = "Спецификация технических средств организации дорожного движения",
                Subtitle = subtitle,
                Widths = new double[] { 18, 75, 12, 40, 12, 20 },
            };
            t.Header.Add(new[] { "Номер знака по ГОСТ Р 52290-2024", "Название знака", "Типоразмер", "Форма и размер знака", "Ед. изм.", "Кол-во единиц измерения" });
            // Second header row carries the column numbers 1 to 6.
            t.Header.Add(new[] { "1", "2", "3", "4", "5", "6" });

            int total = 0;
            var shapes = new Dictionary<string, int>();
            // One row per combination of number, size name and temporary flag, ordered by the
            // catalog sort key with ordinal comparison.
            foreach (var g in signs.GroupBy(s => (s.Number, s.Size, s.Temporary)).OrderBy(g => SignCatalog.SortKey(g.Key.Number), StringComparer.Ordinal))
            {
                var sign = SignCatalog.Find(g.Key.Number);
                // Falls back to the sign's first size when the size name is not found; for an
                // unknown sign number both are null and the shape cell stays empty.
                var size = sign?.Sizes.FirstOrDefault(z => z.Name == g.Key.Size) ?? sign?.Sizes.FirstOrDefault();
                // Row count is the peak per stage: 2 records at stage 1 and 3 at stage 2 give 3,
                // not 5.
                int n = BusiestStageCount(g, x => x.Stage);
                string name = sign?.Name ?? "";
                // The yellow-background note is added only for temporary signs whose number the
                // catalog allows on yellow.
                if (g.Key.Temporary && SignCatalog.YellowAllowed.Contains(g.Key.Number))
                    name += " (временный знак на желтом фоне)";
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { g.Key.Number, name, g.Key.Size,
                        sign == null ? "" : ShapeText(sign.Shape, size), "шт.", n.ToString(Ru) },
                });
                // The total adds the per-row counts, each already taken at its own busiest stage.
                total += n;
                if (sign != null)
                {
                    string shape = ShapeGroup(sign.Shape);
                    // Signs missing from the catalog add to the total but to no shape subtotal.
                    shapes[shape] = (shapes.TryGetValue(shape, out var c) ? c : 0) + n;
                }
            }
            t.Rows.Add(new TableData.Row
            {
                Cells = new[] { "Итого дорожных знаков, в том числе:", "", "", "", "шт.", total.ToString(Ru) },
                Total = true, Bold = true,
            });
            foreach (var k in shapes.OrderBy(k => k.Key))
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { "-" + k.Key, "", "", "", "шт.", k.Value.ToString(Ru) },
                    Total = true, Italic = true,
                });
            // The clamps row appears only when at least one sign is on a post or support.
            int clamps = Clamps(signs);
            if (clamps > 0)
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { "Хомуты для крепления знаков", "", "", "", "шт.", clamps.ToString(Ru) },
                    Total = true, Bold = true,
                });
            return t;
        }

        static int BusiestStageCount<T>(IEnumerable<T> items, Func<T, int> stage)
        {
            // DefaultIfEmpty(0) makes an empty input give 0 instead of Max throwing; stages {1, 1,
            // 2} give 2.
            return items.GroupBy(stage).Select(g => g.Count()).DefaultIfEmpty(0).Max();
        }

        /// <summary>Спецификация объемов работ по знакам.</summary>
        /// <remarks>Стойки с разбивкой по числу знаков, знаки по формам и по способу
        /// крепления, хомуты, для временных - передвижные фундаменты 0,3 x 0,3 x 0,7 м
        /// из бетона B15.</remarks>
        public static TableData SignWorks(IList<SignRecord> signs, IList<PostRecord> posts,
                                          bool temporary, string subtitle)
        {
            var t = new TableData
            {
                Title = "Спецификация объемов работ",
                Subtitle = subtitle,
                Widths = new double[] { 15, 110, 25, 27 },
            };
            t.Header.Add(new[] { "№ п/п", "Характеристика конструкций", "Единица измерения", "Количество" });
            // Suffix for temporary works, appended to the posts and signs row captions.
            string tail = temporary ? " с последующим демонтажем" : "";

            int i = 1;
            // Pairs each post with its stage and the number of signs whose Post equals the post's
            // Handle; posts without signs get 0.
            var placed = posts.Select(p => (p.Stage,
                                            Signs: signs.Count(s => s.Post == p.Handle))).ToList();
            if (placed.Count > 0)
            {
                int total = BusiestStageCount(placed, x => x.Stage);
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { $"{i++}.", "Стойки для крепления дорожных знаков" + tail + ", в том числе:", "шт.", total.ToString(Ru) },
                });
                // Breakdown by signs per post in ascending order, 0 gets its own "без знаков"
                // caption; each subgroup is again counted at its busiest stage.
                foreach (var g in placed.GroupBy(p => p.Signs).OrderBy(g => g.Key))
                    t.Rows.Add(new TableData.Row
                    {
                        Cells = new[] { "", g.Key == 0 ? "- стойка без знаков" : $"- стойка для {g.Key} {Plural(g.Key)}", "шт.", BusiestStageCount(g, x => x.Stage).ToString(Ru) },
                        Italic = true,
                    });
            }
            int signTotal = BusiestStageCount(signs, s => s.Stage);
            t.Rows.Add(new TableData.Row
            {
                Cells = new[] { $"{i++}.", "Дорожные знаки" + tail + ", в том числе:", "шт.", signTotal.ToString(Ru) },
            });
            // Signs missing from the catalog are grouped as rectangular through the RectH
            // fallback.
            foreach (var g in signs.GroupBy(s => ShapeGroup(SignCatalog.Find(s.Number)?.Shape ?? SignShape.RectH)).OrderBy(g => g.Key))
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { "", "-" + g.Key, "шт.", BusiestStageCount(g, x => x.Stage).ToString(Ru) },
                    Italic = true,
                });
            t.Rows.Add(new TableData.Row { Cells = new[] { "", "по способу крепления:", "", "" } });
            // A null Mount is grouped under the empty string, giving the label "- ".
            foreach (var g in signs.GroupBy(s => s.Mount ?? "").OrderBy(g => g.Key))
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { "", "- " + g.Key, "шт.", BusiestStageCount(g, x => x.Stage).ToString(Ru) },
                    Italic = true,
                });

            int clamps = Clamps(signs);
            if (clamps > 0)
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { $"{i++}.", "Хомуты для крепления знаков на стойку", "шт.", clamps.ToString(Ru) },
                });
            // Foundations only for temporary works with posts: 4 posts at the busiest stage give 4
            // × 0.063 = 0.252 m³.
            if (temporary && placed.Count > 0)
            {
                double n = BusiestStageCount(placed, x => x.Stage) * FoundationVolume;
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { $"{i++}.", "Передвижной фундамент стойки дорожного знака (0,3х0,3х0,7), бетон B15", "м³", n.ToString("0.000", Ru) },
                });
            }
            return t;
        }

        static string Plural(int n)
        {
            // Russian agreement after "для": 1, 21 and 101 take the singular "дорожного знака", 11
            // and every other number take "дорожных знаков".
            int m = n % 10, m2 = n % 100;
            return m == 1 && m2 != 11 ? "дорожного знака" : "дорожных знаков";
        }

        /// <summary>Характеристика линии разметки для ведомости.</summary>
        /// <remarks>Сплошная, прерывистая или их сочетание; ширина в сантиметрах, для
        /// прерывистой - длина штриха и расстояние между штрихами первой прерывистой линии.</remarks>
        public static string LinearCharacteristic(string number, IList<(double Width, double Dash, double Gap)> lines)
        {
            // Dashed means a positive gap, the same rule as DashPattern.Solid; lines must be
            // non-empty, since lines[0] is read when nothing is dashed.
            var dashed = lines.Where(l => l.Gap > 0).ToList();
            // Metres to whole centimetres: 0.15 gives "15".
            string W(double w) { return (w * 100).ToString("0", Ru); }
            if (dashed.Count == 0)
                return (lines.Count > 1 ? "Двойная сплошная линия" : "Сплошная линия") + " шириной " + W(lines[0].Width) + " см";
            var solid = lines.Where(l => l.Gap <= 0).ToList();
            if (solid.Count == 0)
                return (lines.Count > 1 ? "Двойная прерывистая линия" : "Прерывистая линия") + " шириной " + W(dashed[0].Width) + " см, " + DashText(dashed[0]);
            // Mixed lines take the first line's width whatever its kind, and the dash text of the
            // first dashed line.
            return "Сочетание сплошной и прерывистой линий шириной " + W(lines[0].Width) + " см, " + DashText(dashed[0]);
        }

        /// <summary>Ведомость объёмов разметки.</summary>
        /// <remarks>Строки по номеру, характеристике и единице измерения; итог по объекту,
        /// по цветам и по способам начертания (сплошные и прерывистые линии, элементы
        /// сложной конфигурации), и общий объём, приведённый к линии 1.1 шириной 10 см.</remarks>
        public static TableData MarkingWorks(IList<MarkRecord> marks, string title)
        {
            var t = new TableData
            {
                Title = title,
                Widths = new double[] { 30, 95, 12, 20, 20 },
            };
            t.Header.Add(new[] { "Номер разметки по ГОСТ Р 51256-2018", "Характеристика линии", "Ед. изм.", "Количество единиц измерения", "Площадь линий (элементов), м²" });
            t.Header.Add(new[] { "1", "2", "3", "4", "5" });
            // One row per number, characteristic and unit, ordered by the catalog sort key and
            // then by characteristic.
            foreach (var g in marks.GroupBy(m => (m.Number, m.Characteristic, m.Unit)).OrderBy(g => SignCatalog.SortKey(g.Key.Number), StringComparer.Ordinal).ThenBy(g => g.Key.Characteristic))
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { g.Key.Number, g.Key.Characteristic, g.Key.Unit,
                        g.Key.Unit == "шт." ? g.Count().ToString(Ru) : g.Sum(m => m.Quantity).ToString("0.0", Ru),
                        g.Sum(m => m.Area).ToString("0.000", Ru) },
                });
            double total = marks.Sum(m => m.Area);
            string A(double v) { return v.ToString("0.000", Ru); }
            t.Rows.Add(new TableData.Row
            {
                Cells = new[] { "Итого площадь горизонтальной разметки по объекту, м²", "", "", "", A(total) },
                Total = true, Bold = true,
            });
            // For each colour group: a subtotal row, then solid, dashed and complex parts.
            foreach (var g in marks.GroupBy(m => m.ColorGroup).OrderBy(g => g.Key))
            {
                t.Rows.Add(new TableData.Row
                {
                    Cells = new[] { g.Key + " разметка:", "", "", "", A(g.Sum(m => m.Area)) },
                    Total = true,
                });
                foreach (var part in new[] {
                        (MarkGroup.Solid, "- сплошные линии"),
                        (MarkGroup.Dashed, "- прерывистые линии"),
                        (MarkGroup.Complex, "- элементы сложной конфигурации") })
                {
                    double n = g.Where(m => m.Group == part.Item1).Sum(m => m.Area);
                    // Parts with zero area get no row.
                    if (n > 0)
                        t.Rows.Add(new TableData.Row
                        {
                            Cells = new[] { part.Item2, "", "", "", A(n) },
                            Total = true,
                        });
                }
            }
            t.Rows.Add(new TableData.Row
            {
                Cells = new[] { "Общий объём линий регулирования, приведенный к линии 1.1 шириной 10 см, п.м", "", "", "", (total / 0.1).ToString("0.000", Ru) },
                Total = true,
            });
            return t;
        }
    }
}
