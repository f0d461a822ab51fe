/*
 * Exercises the link between posts and signs in a live drawing. It covers inserting posts and
 * supports, stacking signs on a post, linking and unlinking from the command line, and keeping
 * signs with their post through MOVE, ROTATE and COPY. Signs are placed in two steps: the next
 * point is taken from the post in a committed transaction, then the sign is inserted with the
 * post's id, so both the stacking and the link come from the drawers. PostOf reads the link back
 * as the post's handle string, or null when there is none.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Signs.Acad.Services;
using Xunit;
using static Signs.Tests.SignTests;

namespace Signs.Tests;

public class PostTests : AcadTest
{
    private Transaction Start() => Doc.Database.TransactionManager.StartTransaction();

    // As the palette does: the sign's point comes from the post, then the sign is linked to it.
    private ObjectId OnPost(ObjectId post)
    {
        Point3d p;
        // The point is read and the transaction committed before SignDrawer.Insert runs.
        using (var t = Start()) { p = PostDrawer.NextSignPoint(t, post); t.Commit(); }
        // Rotation 0, project status and stage 1; the last argument is the post id that links the
        // sign.
        return SignDrawer.Insert(Doc, D, S, SignMount.Post, p, 0, SignStatus.Project, 1, post);
    }

    private (ObjectId Post, ObjectId Sign) PostWithSign(double x)
    {
        // False asks for a post rather than a support, as the IsSupport checks below confirm.
        var post = PostDrawer.Insert(Doc, new Point3d(x, 0, 0), SignStatus.Project, 1, false);
        return (post, OnPost(post));
    }

    private string? PostOf(ObjectId sign) { using var t = Start(); return PostDrawer.PostOf(t, sign); }

    private static Point3d Pos(ObjectId id) => Get<BlockReference>(id).Position;

    [Fact]
    public void SignsOnPostAreLinkedAndStackUpward()
    {
        var post = PostDrawer.Insert(Doc, new Point3d(2, 3, 0), SignStatus.Project, 1, false);
        Assert.Equal("Стойки", Get<BlockReference>(post).Layer);
        var (a, b) = (OnPost(post), OnPost(post));
        // The post is 1 × 5 high; the first 0.7 × 5 sign stands on it, the second on that one.
        Near(new Point3d(2, 8, 0), Pos(a));
        // The second sign sits 3.5 higher, the 0.7 × 5 height of the first.
        Near(new Point3d(2, 11.5, 0), Pos(b));
        // True makes a support. Temporary status with stage 2 gives it a layer prefixed with that
        // stage.
        var sup = PostDrawer.Insert(Doc, Point3d.Origin, SignStatus.Temporary, 2, true);
        Assert.Equal("Захват2_Времен_Опоры", Get<BlockReference>(sup).Layer);
        using var t = Start();
        Assert.Equal(post.Handle.ToString(), PostDrawer.PostOf(t, b));
        // SignsOn is expected to list the linked signs in insertion order.
        Assert.Equal([a, b], PostDrawer.SignsOn(t, Doc.Database, post));
        // One tuple compares all five checks at once; a sign is neither a post nor a support.
        Assert.Equal((true, false, true, false, false), (PostDrawer.IsPost(t, post), PostDrawer.IsSupport(t, post),
            PostDrawer.IsSupport(t, sup), PostDrawer.IsPost(t, sup), PostDrawer.IsPost(t, a)));
    }

    [Fact]
    public void LinkerLinksRefusesWrongBlocksAndUnlinks()
    {
        var post = PostDrawer.Insert(Doc, Point3d.Origin, SignStatus.Project, 1, false);
        var sup = PostDrawer.Insert(Doc, new Point3d(5, 0, 0), SignStatus.Project, 1, true);
        var sign = SignDrawer.Insert(Doc, D, S, SignMount.Post, new Point3d(0, 10, 0), 0);
        string h = sign.Handle.ToString();
        // A support for a post-mounted sign, then the post; unlink twice (the second finds no link);
        // a post offered as a sign; Enter ends.
        Type(h, sup.Handle.ToString(), post.Handle.ToString(), h, "Отвязать", h, "отв", post.Handle.ToString(), "");
        int n = 0;
        var output = Output(() => n = PostLinker.Run(Doc));
        // A count of 2 matches the one link and the one unlink that found a link. The refusals and
        // the "not linked" case leave it unchanged.
        Assert.Equal(2, n);
        foreach (var m in new[] { "Это не стойка — выберите блок «Стойка».", "Знак 3.24 связан со стойкой.",
            "Знак 3.24: связь снята.", "Знак 3.24 не связан.", "Это не знак — выберите блок знака." })
            Assert.Contains(m, output);
        Assert.Null(PostOf(sign));
    }

    /// <summary>
    /// Runs edit under Host.RunCommand with the given command name and model space open for write,
    /// so whatever reacts to MOVE, ROTATE or COPY runs as it would for a user.
    /// </summary>
    private void Command(string name, Action<Transaction, BlockTableRecord> edit) => Host.RunCommand(name, () =>
    {
        using var t = Start();
        edit(t, (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite));
        t.Commit();
    });

    [Fact]
    public void MovingPostMovesItsSignsOnceAlsoWhenSelectedWithIt()
    {
        var (p1, s1) = PostWithSign(0);
        var (p2, s2) = PostWithSign(20);
        var (a, b) = (Pos(s1), Pos(s2));
        var d = new Vector3d(3, 4, 0);
        Command("MOVE", (t, _) =>
        {
            // s2 is moved directly along with its post p2; it must still end up moved by d once,
            // not twice.
            foreach (var id in new[] { p1, p2, s2 }) ((Entity)t.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(d));
        });
        // s1 was never transformed itself, so its move can only come through its post.
        Near(a + d, Pos(s1));
        Near(b + d, Pos(s2));
    }

    [Fact]
    public void TurnedPostTurnsItsSignAndStacksTheNextAlongItself()
    {
        var post = PostDrawer.Insert(Doc, new Point3d(2, 3, 0), SignStatus.Project, 1, false);
        var a = OnPost(post);
        // A quarter turn about the post's base at (2, 3).
        Command("ROTATE", (t, _) => ((Entity)t.GetObject(post, OpenMode.ForWrite)).TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, new Point3d(2, 3, 0))));
        // The post now points along −X: the shelf is 5 left of its base and the sign's top 3.5 further.
        Near(new Point3d(-3, 3, 0), Pos(a));
        // The sign takes the post's rotation of π/2.
        Assert.Equal(Math.PI / 2, Get<BlockReference>(a).Rotation, 9);
        // A new sign stacks along the turned post, 3.5 further in −X than the first.
        Near(new Point3d(-6.5, 3, 0), Pos(OnPost(post)));
    }

    [Fact]
    public void CopiedSignIsUnlinkedAloneAndRelinkedWithItsPost()
    {
        var (post, sign) = PostWithSign(0);
        var (alone, both) = (new IdMapping(), new IdMapping());
        // Copying the sign alone leaves the copy unlinked and reports one such sign in the output.
        var output = Output(() => Command("COPY", (t, ms) => Doc.Database.DeepCloneObjects(new ObjectIdCollection([sign]), ms.ObjectId, alone, false)));
        // Copying post and sign together links the copied sign to the copied post, both found
        // through the IdMapping.
        Command("COPY", (t, ms) => Doc.Database.DeepCloneObjects(new ObjectIdCollection([post, sign]), ms.ObjectId, both, false));
        Assert.Contains("скопировано знаков без своей стойки — 1", output);
        Assert.Null(PostOf(alone[sign].Value));
        Assert.Equal(both[post].Value.Handle.ToString(), PostOf(both[sign].Value));
        // The original sign keeps its link to the original post.
        Assert.Equal(post.Handle.ToString(), PostOf(sign));
    }

    [Fact]
    public void MigrateConvertsStringLinkAndUnlinksWhenPostIsGone()
    {
        var (p1, s1) = PostWithSign(0);
        var (p2, s2) = PostWithSign(20);
        using (var t = Start())
        {
            foreach (var (s, p) in new[] { (s1, p1), (s2, p2) })
                t.GetObject(s, OpenMode.ForWrite).XData = new ResultBuffer(new TypedValue(1001, PostDrawer.App), new TypedValue(1000, p.Handle.ToString()));
            // p2 is erased, so the handle stored on s2 points to nothing.
            t.GetObject(p2, OpenMode.ForWrite).Erase();
            t.Commit();
        }
        // Both signs count as changed: one converted, one unlinked.
        Assert.Equal(2, PostSync.Migrate(Doc.Database));
        var v = Get<BlockReference>(s1).GetXDataForApplication(PostDrawer.App)!.AsArray();
        // Entry 0 is the app name; entry 1 must now be a 1005 database handle to p1.
        Assert.Equal(((short)1005, p1.Handle.ToString()), (v[1].TypeCode, v[1].Value));
        Assert.Null(Get<BlockReference>(s2).GetXDataForApplication(PostDrawer.App));
    }

    [Fact]
    public void SelectionShowsOneLineFromEachSignToItsPost()
    {
        var (post, a) = PostWithSign(0);
        OnPost(post);
        // Keeps the live transient list so it can be re-read after each selection change.
        var shown = TransientManager.CurrentTransientManager.Transients;
        // Sign a is selected with its post, yet gets one line.
        Doc.Editor.SetImpliedSelection([post, a]);
        // Two signs on the post give two lines, although a itself is in the selection.
        Assert.Equal(2, shown.OfType<Line>().Count());
        // Every line ends at the post's insertion point.
        Assert.All(shown.OfType<Line>(), l => Near(Pos(post), l.EndPoint));
        Doc.Editor.SetImpliedSelection([]);
        // Clearing the selection removes the lines.
        Assert.Empty(shown.OfType<Line>());
    }
}
