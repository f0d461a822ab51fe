/*
 * Checks the report builders that turn sign, post and marking records into table rows, without a
 * drawing. Tests read whole columns with Col and compare them as string lists. Row order, totals
 * rows and comma-decimal number formatting are therefore all pinned.
 */
using Signs.Core.Reports;
using Xunit;

namespace Signs.Tests;

public class QuantitiesTests
{
    /// <summary>
    /// Post holds a post handle; Temporary marks a temporary sign.
    /// </summary>
    static SignRecord S(string n, string size, string mount, int stage, string? post = null, bool temporary = false) =>
        new() { Number = n, Size = size, Mount = mount, Stage = stage, Post = post, Temporary = temporary };

    /// <summary>
    /// A negative index counts from the row's end, so −1 reads the last cell whatever the row's
    /// width.
    /// </summary>
    static IEnumerable<string> Col(TableData t, int i) => t.Rows.Select(r => r.Cells[i < 0 ? r.Cells.Length + i : i]);

    [Fact]
    public void SignSpecificationCountsBusiestStage()
    {
        var signs = new List<SignRecord> { S("3.24", "II", "на стойке", 1), S("3.24", "II", "на стойке", 1),
            S("3.24", "II", "на стойке", 2), S("3.24", "II", "на стойке", 2), S("3.24", "II", "на стойке", 2),
            S("5.16", "I", "на тросе", 1), S("1.20.1", "II", "на опоре", 1, temporary: true) };
        var t = Quantities.SignSpecification(signs, "");
        // Number rows come sorted with the temporary 1.20.1 first, followed by the total, the
        // shape subtotals and the clamps.
        Assert.Equal(["1.20.1", "3.24", "5.16", "Итого дорожных знаков, в том числе:", "-круглой формы",
            "-прямоугольной формы", "-треугольной формы", "Хомуты для крепления знаков"], Col(t, 0));
        // clamps: 2 per sign on a post or support at the busiest stage (3 at stage 1 and at stage 2)
        Assert.Equal(["1", "3", "1", "5", "3", "1", "1", "6"], Col(t, -1));
        // Only the temporary sign's name carries the yellow-background suffix.
        Assert.EndsWith("(временный знак на желтом фоне)", t.Rows[0].Cells[1]);
        Assert.Equal("Круглый знак диаметром 700 мм", t.Rows[1].Cells[3]);
        Assert.Equal("Прямоугольный знак размерами (ширина х высота) - 600 х 900 мм", t.Rows[2].Cells[3]);
    }

    [Fact]
    public void SignWorksPostsAndFoundations()
    {
        var signs = new List<SignRecord> { S("3.24", "II", "на стойке", 1, "A"), S("3.24", "II", "на стойке", 1, "A"), S("5.16", "I", "на стойке", 1, "B") };
        var posts = new List<PostRecord> { new() { Handle = "A", Stage = 1 }, new() { Handle = "B", Stage = 1 }, new() { Handle = "C", Stage = 2 } };
        var t = Quantities.SignWorks(signs, posts, true, "");
        Assert.Equal(["Стойки для крепления дорожных знаков с последующим демонтажем, в том числе:", "- стойка без знаков",
            "- стойка для 1 дорожного знака", "- стойка для 2 дорожных знаков"], Col(t, 1).Take(4));
        // Posts count at the busiest stage: A and B at stage 1 give 2, and C has no signs. 0,126
        // is 2 × 0.3 × 0.3 × 0.7.
        Assert.Equal(["2", "1", "1", "1", "3", "2", "1", "", "3", "6", "0,126"], Col(t, -1));
        // With the third argument false, no row starting with the movable-foundation text appears.
        Assert.DoesNotContain(Quantities.SignWorks(signs, posts, false, "").Rows, r => r.Cells[1].StartsWith("Передвижной"));
    }

    [Fact]
    public void MarkingWorksTotalsByColourAndGroup()
    {
        MarkRecord M(string n, string unit, double q, double area, MarkGroup g, string colour) =>
            new() { Number = n, Characteristic = "", Unit = unit, Quantity = q, Area = area, Group = g, ColorGroup = colour };
        // The two 1.18 records are expected to merge into one row with quantity 2.
        var t = Quantities.MarkingWorks([M("1.5", "п.м", 40, 1, MarkGroup.Dashed, "Белая"), M("1.1", "п.м", 100, 10, MarkGroup.Solid, "Белая"),
            M("1.18", "шт.", 1, 1.2, MarkGroup.Complex, "Белая"), M("1.18", "шт.", 1, 1.2, MarkGroup.Complex, "Белая"),
            M("1.4", "п.м", 20, 2, MarkGroup.Solid, "Жёлтая")], "");
        Assert.Equal(["1.1", "1.4", "1.5", "1.18"], Col(t, 0).Take(4));
        // Metre quantities print with one decimal, piece counts as integers.
        Assert.Equal(["100,0", "20,0", "40,0", "2"], Col(t, 3).Take(4));
        // From the total row: overall 15.4, then white 13.4 split into solid 10, dashed 1 and
        // complex 2.4, then yellow 2 with its solid 2.
        Assert.Equal(["15,400", "13,400", "10,000", "1,000", "2,400", "2,000", "2,000", "154,000"], Col(t, -1).Skip(4));
        Assert.Equal(["Белая разметка:", "- сплошные линии", "- прерывистые линии", "- элементы сложной конфигурации",
            "Жёлтая разметка:", "- сплошные линии"], Col(t, 0).Skip(5).SkipLast(1));
    }

    [Fact]
    public void LinearCharacteristicByLines()
    {
        // Each tuple is (width, stroke, gap). A zero stroke reads as a solid line, and the width
        // prints in centimetres.
        Assert.Equal("Сплошная линия шириной 10 см", Quantities.LinearCharacteristic("1.1", [(0.1, 0, 0)]));
        Assert.Equal("Двойная сплошная линия шириной 15 см", Quantities.LinearCharacteristic("1.3", [(0.15, 0, 0), (0.15, 0, 0)]));
        const string dash = "длина штриха - 3,0 м, расстояние между штрихами - 1,0 м";
        Assert.Equal("Прерывистая линия шириной 10 см, " + dash, Quantities.LinearCharacteristic("1.6", [(0.1, 3, 1)]));
        // A solid and a dashed tuple together give the combined wording, followed by the dash
        // lengths.
        Assert.Equal("Сочетание сплошной и прерывистой линий шириной 10 см, " + dash, Quantities.LinearCharacteristic("1.11", [(0.1, 0, 0), (0.1, 3, 1)]));
    }
}
