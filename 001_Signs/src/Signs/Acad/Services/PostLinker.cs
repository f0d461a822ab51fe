/*
 * Runs an interactive AutoCAD loop that links sign blocks to a post or support block, or removes
 * that link, and returns how many signs it changed. For each picked sign, a transaction reads its
 * number and mount attributes, and the mount decides whether a support or a post is expected. An
 * inner loop then asks for that block or the unlink keyword and writes the change inside a locked
 * document. A wrong block repeats the inner prompt, while any result other than a pick or the
 * keyword, at either prompt, ends the command with the count so far.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Signs.Acad.Services;

/// <summary>Связь знака со стойкой или опорой (команда ZR_LINK): знак, затем его стойка/опора или «Отвязать».</summary>
internal static class PostLinker
{
    /// <summary>Возвращает число изменённых связей.</summary>
    public static int Run(Document doc)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        int n = 0;
        while (true)
        {
            var so = new PromptEntityOptions("\nУкажите знак (Enter — завершить): ") { AllowNone = true };
            so.SetRejectMessage("\nНужен блок знака.");
            so.AddAllowedClass(typeof(BlockReference), true);
            var sr = ed.GetEntity(so);
            if (sr.Status != PromptStatus.OK) return n;
            string number = "", mount = "";
            bool isSign;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(sr.ObjectId, OpenMode.ForRead);
                // A block is recognised as a sign by its name alone: any block whose name, as
                // returned by PostDrawer.EffectiveName, contains this fragment passes.
                isSign = PostDrawer.EffectiveName(tr, br).Contains("Знак_");
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                    if (ar.Tag == SignDrawer.TagNumber) number = ar.TextString;
                    else if (ar.Tag == SignDrawer.TagMount) mount = ar.TextString;
                }
                tr.Commit();
            }
            if (!isSign) { ed.WriteMessage("\nЭто не знак — выберите блок знака."); continue; }
            // Any mount text other than the support name, including an empty one when the
            // attribute is missing, makes the command expect a post.
            bool onSupport = mount == SignDrawer.MountName(SignMount.Support);
            string what = onSupport ? "опору" : "стойку", expected = onSupport ? PostDrawer.SupportName : PostDrawer.PostName;
            while (true)
            {
                var po = new PromptEntityOptions($"\nЗнак {number}: укажите {what} или [Отвязать]: ");
                po.Keywords.Add("Отвязать");
                po.SetRejectMessage($"\nНужен блок «{expected}».");
                po.AddAllowedClass(typeof(BlockReference), true);
                var pr = ed.GetEntity(po);
                if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.Keyword) return n;
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        // A sign without a link has nothing to remove and is not counted.
                        if (PostDrawer.PostOf(tr, sr.ObjectId) is null) { ed.WriteMessage($"\nЗнак {number} не связан."); break; }
                        // Unlinking keeps only the application name, as PostSync does for copies.
                        tr.GetObject(sr.ObjectId, OpenMode.ForWrite).XData = new ResultBuffer(
                            new TypedValue((int)DxfCode.ExtendedDataRegAppName, PostDrawer.App));
                        ed.WriteMessage($"\nЗнак {number}: связь снята.");
                    }
                    else if (onSupport ? PostDrawer.IsSupport(tr, pr.ObjectId) : PostDrawer.IsPost(tr, pr.ObjectId))
                    {
                        PostDrawer.Link(tr, db, sr.ObjectId, pr.ObjectId);
                        ed.WriteMessage($"\nЗнак {number} связан {(onSupport ? "с опорой" : "со стойкой")}.");
                    }
                    else
                    {
                        ed.WriteMessage($"\nЭто не {(onSupport ? "опора" : "стойка")} — выберите блок «{expected}».");
                        // continue restarts the inner prompt. The transaction is disposed without
                        // Commit, so nothing is written and the count stays the same.
                        continue;
                    }
                    tr.Commit();
                }
                // This is reached only after a commit, so each link or unlink that is written adds
                // exactly one to the count.
                n++;
                break;
            }
        }
    }
}
