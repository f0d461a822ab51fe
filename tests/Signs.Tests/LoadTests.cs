using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

namespace Signs.Tests;

public class LoadTests : AcadTest
{
    [Fact]
    public void InitializePrintsBannerAndReportsRibbonWithoutStopping()
    {
        Assert.Contains("Дорожные знаки и разметка 1.0.0 загружены", LoadOutput);
        // The ribbon needs WPF, which cannot load here: reported, and loading went on.
        Assert.Contains("PrilaRel: кнопки на ленте недоступны", LoadOutput);
        Assert.DoesNotContain("недоступен", LoadOutput);
        Assert.DoesNotContain("связь знаков со стойками —", LoadOutput);
        Assert.Same(Doc, Application.DocumentManager.MdiActiveDocument);
    }
}
