/*
 * Holds the fixed catalog of linear markings and turns a chosen marking with its options into
 * offset lines, whose painted area it then measures. Lines checks width and spacing against the
 * entry's limits and lays the lines out for the entry's layout. PaintedLength works out how much
 * of a length a repeating dash-gap pattern covers. Area multiplies each line's painted length by
 * its width and sums the results.
 */
namespace Signs.Core.Markings;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Каталог линейной разметки.</summary>
public static class MarkingCatalog
{
    /// <summary>
    /// Speed notes attached to dash patterns through the note argument of P.
    /// </summary>
    const string Low = "60 км/ч или менее";
    const string High = "более 60 км/ч";

    /// <summary>
    /// Entries are found by Number. Spacing limits are set only on Double and Pair entries, and
    /// 1.15 gives a minimum without a maximum, so its allowed spacing has no upper end in Lines.
    /// </summary>
    public static readonly IReadOnlyList<LinearMarking> Linear = new[]
    {
        new LinearMarking
        {
            // Widths and Patterns list the allowed choices; Lines itself does not check that the
            // chosen width is one of them.
            Number = "1.1", Name = "Сплошная одиночная линия",
            Description = "Сплошная одиночная линия (за исключением линий вдоль края проезжей части)",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15 },
            Patterns = new[] { DashPattern.SolidLine },
        },
        new LinearMarking
        {
            Number = "1.2", Name = "Край проезжей части", Layout = LineLayout.Single,
            Description = "Сплошная одиночная линия, расположенная вдоль края проезжей части",
            Colors = new[] { MarkingColor.White },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { DashPattern.SolidLine },
        },
        new LinearMarking
        {
            Number = "1.3", Name = "Сплошная двойная линия", Description = "Сплошная двойная линия",
            Layout = LineLayout.Double,
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { DashPattern.SolidLine },
            SpacingMin = 0.10, SpacingMax = 0.18, SpacingDefault = 0.10, SpacingName = "Расстояние между линиями c",
        },
        new LinearMarking
        {
            Number = "1.4", Name = "Жёлтая вдоль края", Layout = LineLayout.Single,
            Description = "Сплошная одиночная линия, расположенная вдоль края проезжей части",
            Colors = new[] { MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { DashPattern.SolidLine },
        },
        new LinearMarking
        {
            Number = "1.5", Name = "Прерывистая 1 : 3", Description = "Прерывистая одиночная линия с соотношением длины штриха к длине разрыва 1 : 3",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15 },
            Patterns = new[] { P(1, 3, Low), P(2, 6, Low), P(3, 9, Low), P(4, 12, High) },
        },
        new LinearMarking
        {
            Number = "1.6", Name = "Линия приближения 3 : 1", Description = "Прерывистая одиночная линия с соотношением длины штриха к длине разрыва 3 : 1",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15 },
            Patterns = new[] { P(3, 1, Low), P(6, 2, Low), P(9, 3, High) },
        },
        new LinearMarking
        {
            Number = "1.7", Name = "Прерывистая 1 : 1 (0,5 м)", Description = "Прерывистая одиночная линия с соотношением штриха к расстоянию между ними 1 : 1",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.White, MarkingColor.Blue },
            Widths = new[] { 0.1, 0.15 },
            Patterns = new[] { P(0.5, 0.5) },
        },
        new LinearMarking
        {
            Number = "1.8", Name = "Широкая прерывистая 1 : 3", Description = "Широкая прерывистая одиночная линия с соотношением длины штриха к расстоянию между штрихами 1 : 3",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.White },
            Widths = new[] { 0.2, 0.4 },
            Patterns = new[] { P(1, 3) },
        },
        new LinearMarking
        {
            Number = "1.9", Name = "Прерывистая двойная 3 : 1", Description = "Прерывистая двойная линия с соотношением длины штриха к расстоянию между штрихами 3 : 1",
            Layout = LineLayout.Double,
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { P(3, 1, Low), P(6, 2, Low), P(9, 3, High) },
            SpacingMin = 0.10, SpacingMax = 0.18, SpacingDefault = 0.10, SpacingName = "Расстояние между линиями c",
        },
        new LinearMarking
        {
            Number = "1.10", Name = "Жёлтая прерывистая 1 : 1", Description = "Прерывистая одиночная линия с соотношением длины штриха к расстоянию между штрихами 1 : 1",
            Layout = LineLayout.Single,
            Colors = new[] { MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { P(1, 1) },
        },
        new LinearMarking
        {
            Number = "1.11", Name = "Сплошная и прерывистая", Layout = LineLayout.Double,
            SolidAndDashed = true,
            Description = "Сочетание сплошной одиночной линии и прерывистой одиночной линии с соотношением длины штриха к расстоянию между штрихами 3 : 1",
            Colors = new[] { MarkingColor.White, MarkingColor.Yellow },
            Widths = new[] { 0.1, 0.15, 0.2 },
            Patterns = new[] { P(3, 1, Low), P(6, 2, Low), P(9, 3, High), P(0.9, 0.3, "места разворота, въезда и выезда") },
            SpacingMin = 0.10, SpacingMax = 0.18, SpacingDefault = 0.10, SpacingName = "Расстояние между линиями c",
        },
        new LinearMarking
        {
            Number = "1.12", Name = "Стоп-линия", Layout = LineLayout.Single,
            Description = "Сплошная одиночная линия",
            Colors = new[] { MarkingColor.White }, Widths = new[] { 0.4 },
            Patterns = new[] { DashPattern.SolidLine },
        },
        new LinearMarking
        {
            Number = "1.14.3", Name = "Границы пешеходного перехода", Layout = LineLayout.Pair,
            Description = "Две прерывистые линии, расположенные по границам пешеходного перехода",
            Colors = new[] { MarkingColor.White }, Widths = new[] { 0.2 },
            Patterns = new[] { P(0.4, 0.6) },
            SpacingMin = 4, SpacingMax = 6, SpacingDefault = 4, SpacingName = "Ширина пешеходного перехода P",
        },
        new LinearMarking
        {
            Number = "1.15", Name = "Границы велосипедной дорожки", Layout = LineLayout.Pair,
            Description = "Две прерывистые линии из квадратов, расположенные по границам велосипедной дорожки",
            Colors = new[] { MarkingColor.White }, Widths = new[] { 0.4 },
            Patterns = new[] { P(0.4, 0.4) },
            SpacingMin = 1.80, SpacingDefault = 1.80, SpacingName = "Ширина велосипедной дорожки P",
        },
        new LinearMarking
        {
            Number = "1.25", Name = "Полоса из квадратов в шахматном порядке",
            Description = "Полоса из квадратов, расположенных в шахматном порядке",
            Layout = LineLayout.Checker,
            Colors = new[] { MarkingColor.White }, Widths = new[] { 0.4 },
            Patterns = new[] { P(0.4, 0.4) },
        },
    };

    /// <summary>
    /// Builds a dash pattern from dash and gap lengths in metres, with an optional note; P(1, 3)
    /// gives a 4 m period with 1 m painted.
    /// </summary>
    static DashPattern P(double dash, double gap, string note = null) => new DashPattern { Dash = dash, Gap = gap, Note = note };

    /// <summary>
    /// Matches the number string exactly and returns the first matching entry, or null when no
    /// entry has that number.
    /// </summary>
    public static LinearMarking Find(string number) => Linear.FirstOrDefault(m => m.Number == number);

    /// <summary>Линии, которыми строится разметка данного вида.</summary>
    public static List<MarkingLine> Lines(MarkingOptions o)
    {
        var m = o.Marking ?? throw new ArgumentException("Не выбран вид разметки.");
        var width = o.Width;
        // An unset spacing falls back to the entry default and then to 0; when the entry has no
        // limits, 0 passes the check below.
        var spacing = o.Spacing ?? m.SpacingDefault ?? 0;

        if (width <= 0) throw new ArgumentException("Ширина линии должна быть больше нуля.");
        // && binds tighter than ||, so this reads as below-minimum or above-maximum, each side
        // applying only when its limit exists. The 1e-9 tolerance lets a value equal to a limit
        // pass despite rounding. The message shows the range, or the minimum with an open upper
        // end when no maximum is set.
        if (m.SpacingMin is { } min && spacing < min - 1e-9 || m.SpacingMax is { } max && spacing > max + 1e-9)
            throw new ArgumentException(m.SpacingName + ": допускается " + DashPattern.F(m.SpacingMin ?? 0) +
                (m.SpacingMax is { } mx ? "–" + DashPattern.F(mx) : " и более") + " м (таблица А.1).");

        switch (m.Layout)
        {
            // One line on the axis, with no offset set.
            case LineLayout.Single:
                return new List<MarkingLine> { new MarkingLine { Width = width, Pattern = o.Pattern } };

            case LineLayout.Double:
                {
                    // Centres sit half a width plus half a spacing from the axis, so the clear gap
                    // between the two lines equals the spacing: width 0.15 and spacing 0.10 give s
                    // = 0.125, so each line spans 0.05 to 0.2 from the axis.
                    var s = (width + spacing) / 2;
                    var left = new MarkingLine { Offset = s, Width = width, Pattern = o.Pattern };
                    var right = new MarkingLine { Offset = -s, Width = width, Pattern = o.Pattern };
                    // For entries flagged SolidAndDashed (1.11 here), one line is forced solid:
                    // the positive-offset one when SolidOnLeft is set, otherwise the negative one.
                    // The other line keeps the chosen dashes.
                    if (m.SolidAndDashed) (o.SolidOnLeft ? left : right).Pattern = DashPattern.SolidLine;
                    return new List<MarkingLine> { left, right };
                }

            case LineLayout.Pair:
                {
                    // Here spacing is the outer width of the pair, so the centres sit half a width
                    // inside it: 1.14.3 with width 0.2 and spacing 4 gives s = 1.9, so each line
                    // spans 1.8 to 2.0 from the axis.
                    var s = (spacing - width) / 2;
                    return new List<MarkingLine>
                    {
                        new MarkingLine { Offset = s, Width = width, Pattern = o.Pattern },
                        new MarkingLine { Offset = -s, Width = width, Pattern = o.Pattern },
                    };
                }

            // The two lines meet at the axis and each is one full width wide, so the strip is
            // twice the width; a null pattern gives a shift of 0.
            case LineLayout.Checker:
                // Половины квадратов слева и справа, смещённые на длину штриха.
                return new List<MarkingLine>
                {
                    new MarkingLine { Offset = width / 2, Width = width, Pattern = o.Pattern },
                    new MarkingLine { Offset = -width / 2, Width = width, Pattern = o.Pattern, Shift = o.Pattern?.Dash ?? 0 },
                };

            // Any layout value outside the four handled cases is rejected.
            default:
                throw new ArgumentException("Неизвестная схема линии.");
        }
    }

    /// <summary>Длина окрашенной части отрезка длиной length при данном чередовании.</summary>
    public static double PaintedLength(double length, DashPattern p, bool startWithGap = false)
    {
        // Zero or negative lengths paint nothing; a null or solid pattern paints the whole length.
        if (length <= 0) return 0;
        if (p == null || p.Solid) return length;

        double period = p.Dash + p.Gap;
        // Covered(x) is the painted length from the start of a dash up to x: each full period adds
        // one dash, and the remainder adds at most one dash. With dash 3 and gap 1, Covered(10) =
        // 2·3 + min(2, 3) = 8.
        double Covered(double x)
        {
            double n = Math.Floor(x / period), r = x - n * period;
            return n * p.Dash + Math.Min(r, p.Dash);
        }
        // Starting with a gap moves the window so it begins at the end of the first dash, and the
        // answer is the difference of two running totals. With dash 3, gap 1 and length 10:
        // Covered(13) − Covered(3) = 10 − 3 = 7.
        double start = startWithGap ? p.Dash : 0;
        return Covered(start + length) - Covered(start);
    }

    /// <summary>
    /// Each line's painted length times its width, summed over the lines; for 1.3 at width 0.15
    /// over 10 m, two solid lines give 3 square metres.
    /// </summary>
    public static double Area(double length, IEnumerable<MarkingLine> lines) =>
        lines.Sum(l => PaintedLength(length, l.Pattern, l.StartWithGap) * l.Width);

    /// <summary>
    /// Any colour other than blue or yellow gets the name for white.
    /// </summary>
    public static string ColorName(MarkingColor c) => c == MarkingColor.Blue ? "синий" : c == MarkingColor.Yellow ? "жёлтый" : "белый";
}
