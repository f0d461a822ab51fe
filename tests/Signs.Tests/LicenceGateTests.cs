using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Signs.Acad;
using Signs.Acad.Services;
using Signs.Core.Signs;
using Xunit;

namespace Signs.Tests;

public class LicenceGateTests : AcadTest
{
    [Fact]
    public void CommandsPrintDenyReasonAndChangeNothing()
    {
        var d = SignCatalog.Find("3.24");
        var sign = SignDrawer.Insert(Doc, d, d.Sizes[0], SignMount.Post, Point3d.Origin, 0);
        var c = new Commands();
        // Answers every prompt would take if the commands went past the check.
        Type("Проектируемые", "0,0", sign.Handle.ToString(), "Отвязать", "");
        foreach (var (name, run) in new (string, Action)[] { ("ZR_SPEC", c.Specification), ("ZR_SPECUPDATE", c.UpdateSpecification), ("ZR_LINK", c.LinkSign) })
            Assert.Equal("\n" + SignsService.License.DenyReason(), Output(() => Host.RunCommand(name, run)));
        Assert.Equal([sign], SignTests.ModelSpace(Doc));
        Assert.Equal("Проектируемые", Host.Input.ReadLine());
    }
}
