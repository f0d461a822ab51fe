/*
 * Builds the report tables inside a drawing and checks their cells. It covers which tables appear
 * for a status, the sign and post counts, marking areas, and rebuilding in place. Build takes a
 * status and an insertion point and returns how many tables it drew; Update rebuilds the tables
 * already present. Fixtures come from the same drawers the palette uses, so the quantities depend
 * on the links and marking data those drawers store.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Acad.Services;
using Signs.Core.Markings;
using Signs.Core.Signs;
using Xunit;
using static Signs.Tests.MarkingTests;

namespace Signs.Tests;

public class ReportTests : AcadTest
{
    /// <summary>
    /// Insertion point for the first table; Update is expected to put rebuilt tables back here.
    /// </summary>
    private static readonly Point3d At = new(100, 0, 0);

    // A post with signs stacked on it, as the palette's InsertSign places them.
    private void Post(double x, SignStatus s, int stage, params string[] signs)
    {
        var post = PostDrawer.Insert(Doc, new Point3d(x, 0, 0), s, stage, false);
        foreach (var n in signs)
        {
            var d = SignCatalog.Find(n);
            Point3d p;
            // Each sign takes the post's next point, so the signs stack and link as the palette's
            // do.
            using (var t = Doc.Database.TransactionManager.StartTransaction()) { p = PostDrawer.NextSignPoint(t, post); t.Commit(); }
            // Reference size and rotation 0, with the post id passed to create the link.
            SignDrawer.Insert(Doc, d, SignCatalog.Reference(d.Sizes), SignMount.Post, p, 0, s, stage, post);
        }
    }

    // Cell texts without the bold and italic codes.
    private static string[][] Cells(Table t) => Enumerable.Range(0, t.Rows.Count).Select(r => Enumerable.Range(0, t.Columns.Count)
        .Select(c => Regex.Replace(t.Cells[r, c].TextString, @"^\{\\fArial\|b\d\|i\d;(.*)\}$", "$1")).ToArray()).ToArray();

    private static string[] R(params string[] c) => c;

    [Fact]
    public void TablesForTheAskedStatus()
    {
        Post(0, SignStatus.Project, 1, "2.4", "2.1");
        Post(20, SignStatus.Temporary, 1, "1.16");
        MarkingDrawer.Draw(Doc, O("1.9", 0.15), new Point3d(0, -5, 0), new Point3d(10, -5, 0));
        MarkingDrawer.Draw(Doc, O("1.9", 0.15, MarkStatus.Temporary), new Point3d(0, -8, 0), new Point3d(10, -8, 0));
        // The 1.18 arrow is given no status argument, yet it is counted in the project marking
        // table below.
        NonLinearDrawer.InsertSymbol(Doc, NonLinearTests.O("1.18"), new Point3d(5, -10, 0), Math.PI / 2);
        // Nothing in the drawing has Existing status, so no tables are drawn.
        Assert.Equal(0, ReportBuilder.Build(Doc, SignStatus.Existing, At));
        // Three tables for Project: the sign specification, the sign works and the marking. The
        // temporary post and line are left out.
        Assert.Equal(3, ReportBuilder.Build(Doc, SignStatus.Project, At));
        // The indexes below rely on the order in which All returns the tables.
        var t = All<Table>(Doc).Select(Cells).ToList();
        Assert.Equal("Установка дорожных знаков", t[0][1][0]);
        // by number; 2 clamps a sign on a post
        Assert.Equal(new[]
        {
            R("2.1", "Главная дорога", "II", "Знак в форме ромба со стороной 700 мм", "шт.", "1"),
            R("2.4", "Уступите дорогу", "II", "Треугольный знак с длиной стороны 900 мм", "шт.", "1"),
            R("Итого дорожных знаков, в том числе:", "", "", "", "шт.", "2"),
            R("-ромбовидной формы", "", "", "", "шт.", "1"), R("-треугольной формы", "", "", "", "шт.", "1"),
            R("Хомуты для крепления знаков", "", "", "", "шт.", "4"),
        }, t[0][4..]);
        Assert.Equal(new[]
        {
            R("1.", "Стойки для крепления дорожных знаков, в том числе:", "шт.", "1"), R("", "- стойка для 2 дорожных знаков", "шт.", "1"),
            R("2.", "Дорожные знаки, в том числе:", "шт.", "2"), R("", "-ромбовидной формы", "шт.", "1"), R("", "-треугольной формы", "шт.", "1"),
            R("", "по способу крепления:", "", ""), R("", "- на стойке", "шт.", "2"), R("3.", "Хомуты для крепления знаков на стойку", "шт.", "4"),
        }, t[1][3..]);
        // 2 · 8 m · 0.15 of the double line, one arrow of 0.15 · 2.95 + 0.75 · 2.05 / 2 = 1.21125 m²
        Assert.Equal("Спецификация объемов работ по нанесению дорожной разметки", t[2][0][0]);
        // Ten metres of 3 m strokes with 1 m gaps paint 8 m per line. 2.4 + 1.21125 rounds to
        // 3,611.
        Assert.Equal(new[]
        {
            R("1.9", "Двойная прерывистая линия шириной 15 см, длина штриха - 3,0 м, расстояние между штрихами - 1,0 м", "п.м", "10,0", "2,400"),
            R("1.18", "Направления движения по полосам (прямо), разрешённая скорость 60 км/ч и менее", "шт.", "1", "1,211"),
            R("Итого площадь горизонтальной разметки по объекту, м²", "", "", "", "3,611"), R("Белая разметка:", "", "", "", "3,611"),
            R("- прерывистые линии", "", "", "", "2,400"), R("- элементы сложной конфигурации", "", "", "", "1,211"),
        }, t[2][3..^1]);
        // Parsed with the ru-RU culture because the cells use comma decimals.
        Assert.InRange(double.Parse(t[2][^1][4], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), 36.112, 36.113);
    }

    [Fact]
    public void CopiedLineAddsItsLengthAndParallelLinesCountOnce()
    {
        MarkingDrawer.Draw(Doc, O("1.1"), Point3d.Origin, new Point3d(10, 0, 0));
        MarkingDrawer.Draw(Doc, O("1.3", 0.15), new Point3d(0, -5, 0), new Point3d(10, -5, 0));
        // COPY keeps the copy's marking data
        var line = new ObjectIdCollection([All<Polyline>(Doc)[0].ObjectId]);
        // The clone keeps the polyline's marking data, so it counts as a second 10 m of 1.1.
        Doc.Database.DeepCloneObjects(line, SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), new IdMapping(), false);
        // Only the marking table is built, because there are no project signs.
        Assert.Equal(1, ReportBuilder.Build(Doc, SignStatus.Project, At));
        // 1.1 sums both pieces to 20 m × 0.1 = 2. The two lines of 1.3 count their 10 m once, with
        // an area of 2 × 10 × 0.15 = 3.
        Assert.Equal(new[]
        {
            R("1.1", "Сплошная линия шириной 10 см", "п.м", "20,0", "2,000"),
            R("1.3", "Двойная сплошная линия шириной 15 см", "п.м", "10,0", "3,000"),
        }, Cells(Assert.Single(All<Table>(Doc)))[3..5]);
    }

    [Fact]
    public void TemporaryTablesCountTheBusiestStage()
    {
        Post(0, SignStatus.Temporary, 1, "1.16");
        Post(10, SignStatus.Temporary, 2, "1.16", "2.1");
        Post(20, SignStatus.Project, 1, "2.1");
        MarkingDrawer.Draw(Doc, O("1.9", 0.15, MarkStatus.Temporary), Point3d.Origin, new Point3d(10, 0, 0));
        // Three temporary tables; the project post at x = 20 is ignored.
        Assert.Equal(3, ReportBuilder.Build(Doc, SignStatus.Temporary, At));
        var t = All<Table>(Doc).Select(Cells).ToList();
        Assert.Equal("Установка временных дорожных знаков (захваток: 2, количество — с учётом переноса знаков и стоек)", t[0][1][0]);
        // 1.16 stands at both stages: one sign, carried over
        Assert.Equal(("Неровная дорога (временный знак на желтом фоне)", "1", "4"), (t[0][4][1], t[0][4][5], t[0][^1][5]));
        // a post at each stage: 1 post and 0.063 m³ of foundation
        Assert.Equal(new[]
        {
            R("1.", "Стойки для крепления дорожных знаков с последующим демонтажем, в том числе:", "шт.", "1"),
            R("", "- стойка для 1 дорожного знака", "шт.", "1"), R("", "- стойка для 2 дорожных знаков", "шт.", "1"),
            R("2.", "Дорожные знаки с последующим демонтажем, в том числе:", "шт.", "2"),
        }, t[1][3..7]);
        // 0,063 is 0.3 × 0.3 × 0.7 for the single post counted at the busiest stage.
        Assert.Equal(R("4.", "Передвижной фундамент стойки дорожного знака (0,3х0,3х0,7), бетон B15", "м³", "0,063"), t[1][^1]);
        // Temporary marking is totalled under its own colour row.
        Assert.Equal(R("Оранжевая разметка:", "", "", "", "2,400"), t[2][^3]);
    }

    [Fact]
    public void UpdateRebuildsTheTablesWhereTheyStood()
    {
        Post(0, SignStatus.Project, 1, "2.1");
        // One project sign gives only the two sign tables, with no marking table.
        Assert.Equal(2, ReportBuilder.Build(Doc, SignStatus.Project, At));
        var old = All<Table>(Doc);
        Post(10, SignStatus.Project, 1, "2.4");
        // Update returns 1 here while the next lines find two redrawn tables.
        Assert.Equal(1, ReportBuilder.Update(Doc));
        // The old tables are erased, not edited in place.
        Assert.All(old, x => Assert.True(x.IsErased));
        var t = All<Table>(Doc);
        Assert.Equal(2, t.Count);
        // The first rebuilt table returns to the original point.
        Near(100, 0, t[0].Position);
        // stacked downwards 12 · 0.5 apart at 1:500
        Assert.Equal(-t[0].Height - 6, t[1].Position.Y, 9);
        // The rebuilt table includes the sign added after the first build.
        Assert.Contains(R("Итого дорожных знаков, в том числе:", "", "", "", "шт.", "2"), Cells(t[0]));
    }
}
