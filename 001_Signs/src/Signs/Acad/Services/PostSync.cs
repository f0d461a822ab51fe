/*
 * Keeps sign block references following the post block references they are linked to through this
 * application's XData. When a post is first opened for modify, its block transform and shelf point
 * are stored in the document's State, and when it is modified it is marked as a moved post. At
 * command end, command cancel or idle, Flush works out how each marked post changed and applies
 * that change to its signs, leaving alone any sign the same command changed itself. During deep
 * cloning, copied signs are queued either to relink to their copied post or to drop a link to a
 * post that was not copied. Selecting objects draws temporary lines between signs and their posts.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Signs.Acad.Services;

/// <summary>
/// Синхронизация знаков со стойками.
/// Стойку двигают/поворачивают — каждый её знак разворачивается тем же преобразованием.
/// Знак, который эта же команда изменила сама, не трогается.
/// Знак, лишившийся родной стойки при копировании, отвязывается от неё, чтобы следующий проход
/// не перенёс его снова; скопированный вместе с ней — переписывается на новый её экземпляр,
/// чтобы остался копией, а не отцепился.
/// </summary>
internal static class PostSync
{
    /// <summary>
    /// Set only while Flush writes; while it is true the open and modify handlers ignore events, so
    /// the sign transforms Flush applies are not recorded as new edits, and a nested Flush returns
    /// at once.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// One State per open document, created in Attach and removed when the document is about to be
    /// destroyed.
    /// </summary>
    private static readonly Dictionary<Document, State> States = new();
    /// <summary>
    /// Ids of the post and support block definitions per database; a cached entry is reused only
    /// when both names were found, otherwise the block table is searched again.
    /// </summary>
    private static readonly Dictionary<Database, ObjectId[]> PostBlocks = new();

    private sealed class State
    {
        /// <summary>
        /// Post id mapped to its block transform and shelf point at the first open for modify in
        /// the current command; later opens in the same command keep this starting pose.
        /// </summary>
        public readonly Dictionary<ObjectId, (Matrix3d T, Point3d P)> Before = new();
        public readonly HashSet<ObjectId> ModifiedPosts = new();
        /// <summary>
        /// Referenced blocks carrying this application's XData that changed during the command;
        /// Flush does not move them, so a sign moved together with its post is not moved twice.
        /// </summary>
        public readonly HashSet<ObjectId> ModifiedSigns = new();
        public readonly List<ObjectId> UnlinkClones = new();                  // клоны без своей стойки — отвязать
        public readonly List<(ObjectId Clone, ObjectId Owner)> RelinkClones = new(); // клоны вместе со стойкой — перепривязать
    }

    public static void AttachAll()
    {
        foreach (Document doc in AcadApp.DocumentManager)
            Attach(doc);

        // Idle handles changes recorded outside any command, which no CommandEnded would flush; it
        // acts only on the active document and only when no command is running.
        AcadApp.Idle += (s, e) =>
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc is null || !States.TryGetValue(doc, out State st) || !string.IsNullOrEmpty(doc.CommandInProgress))
                return;
            // With nothing to apply, leftover captures of posts that were opened but never changed
            // are discarded, so they cannot leak into the next command.
            if (st.ModifiedPosts.Count == 0 && st.UnlinkClones.Count == 0 && st.RelinkClones.Count == 0)
            {
                if (st.Before.Count > 0 || st.ModifiedSigns.Count > 0) { st.Before.Clear(); st.ModifiedSigns.Clear(); }
                return;
            }
            Flush(doc, st, null);
        };

        AcadApp.DocumentManager.DocumentCreated += (s, e) => Attach(e.Document);
        AcadApp.DocumentManager.DocumentToBeDestroyed += (s, e) =>
        {
            States.Remove(e.Document);
            PostBlocks.Remove(e.Document.Database);
        };
    }

    public static void Attach(Document doc)
    {
        // A document is attached at most once; later calls for it do nothing.
        if (doc is null || States.ContainsKey(doc)) return;
        var st = new State();
        States[doc] = st;
        Database db = doc.Database;
        // A failed migration still leaves the document attached.
        // Migrate writes, so the document is locked for it.
        try { using (doc.LockDocument()) Migrate(db); } catch { }
        db.ObjectOpenedForModify += (s, e) => OnOpenedForModify(doc, st, e.DBObject);
        db.ObjectModified += (s, e) => OnModified(doc, st, e.DBObject);
        // Clone results are only queued here and written later in Flush, once the command is over.
        db.BeginDeepCloneTranslation += (s, e) => OnCloneTranslation(st, e.IdMapping);

        // End and cancel both flush; the global command name lets Flush drop everything after an
        // undo or redo.
        doc.CommandEnded += (s, e) => Flush(doc, st, e.GlobalCommandName);
        doc.CommandCancelled += (s, e) => Flush(doc, st, e.GlobalCommandName);

        doc.ImpliedSelectionChanged += (s, e) => ShowLinks(doc);                  // связи знак↔стойка
    }

    /// <summary>Перевод старых записей знака (описатель стойки строкой) в текущий вид связи;
    /// знак, чья стойка не найдена, отвязывается.</summary>
    public static int Migrate(Database db)
    {
        // Counts the signs whose XData was rewritten.
        int n = 0;
        using (Transaction tx = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord) tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != "INSERT") continue;
                DBObject o = tx.GetObject(id, OpenMode.ForRead);
                ResultBuffer xd = o.GetXDataForApplication(PostDrawer.App);
                if (xd is null) continue;
                TypedValue[] values = xd.AsArray();
                // Only entries whose second XData value is a string (group 1000) are rewritten;
                // any other layout is left as it is.
                if (values.Length < 2 || values[1].TypeCode != 1000) continue;
                ObjectId from = PostDrawer.Resolve(db, values[1].Value as string);
                o.UpgradeOpen();
                // A null id from Resolve means the post was not found, so the XData is cut down to
                // the bare application name, which is the unlinked form also used in Flush.
                o.XData = from.IsNull
                    ? new ResultBuffer(new TypedValue(1001, PostDrawer.App))
                    : PostDrawer.LinkData(from);
                n++;
            }
            tx.Commit();
        }
        return n;
    }

    private static void OnCloneTranslation(State st, IdMapping map)
    {
        try
        {
            foreach (IdPair pair in map)
            {
                // Only block references that were themselves cloned and are primary entries of the
                // mapping are considered.
                if (!pair.IsCloned || !pair.IsPrimary) continue;
                if (pair.Key.ObjectClass.DxfName != "INSERT") continue;
                ObjectId source = pair.Key;
                string hpost;
                using (var tx = source.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    hpost = PostDrawer.PostOf(tx, source);
                    tx.Commit();
                }
                if (hpost is null) continue;
                ObjectId owner = PostDrawer.Resolve(source.Database, hpost);
                // If the sign's post was not copied in the same operation, the copy would still
                // point at the original post, so it is queued for unlinking. If the post was
                // copied too, the copy is queued to point at the new post. Copying a sign alone
                // unlinks it; copying a sign with its post relinks it.
                if (owner.IsNull || !map.Contains(owner) || !map[owner].IsCloned)
                    st.UnlinkClones.Add(pair.Value);
                else
                    st.RelinkClones.Add((pair.Value, map[owner].Value));
            }
        }
        catch { }
    }

    /// <summary>
    /// Matches "U" exactly, or any command name containing UNDO or REDO in any case; Flush applies
    /// the same test to the ended command name.
    /// </summary>
    private static bool IsUndo(Document doc)
    {
        string cmd = (doc.CommandInProgress ?? "").ToUpperInvariant();
        return cmd == "U" || cmd.Contains("UNDO") || cmd.Contains("REDO");
    }

    private static ObjectId[] PostBlock(Database db)
    {
        if (PostBlocks.TryGetValue(db, out ObjectId[] ids) && ids.Length == 2)
            return ids;
        var found = new List<ObjectId>();
        using (var tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (BlockTable) tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (string name in new[] { PostDrawer.PostName, PostDrawer.SupportName })
                if (bt.Has(name))
                    found.Add(bt[name]);
            tx.Commit();
        }
        ids = found.ToArray();
        PostBlocks[db] = ids;
        return ids;
    }

    private static bool IsPostRef(BlockReference br)
    {
        // With neither definition present, no reference counts as a post.
        ObjectId[] ids = PostBlock(br.Database);
        if (ids.Length == 0) return false;
        // A dynamic block reference points at an anonymous definition, so its dynamic definition
        // is compared instead; any exception counts as not a post.
        try { return ids.Contains(br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord); }
        catch { return false; }
    }

    private static void OnOpenedForModify(Document doc, State st, DBObject o)
    {
        if (_busy || o is not BlockReference br || br.IsErased || IsUndo(doc)) return;
        try
        {
            if (st.Before.ContainsKey(br.ObjectId) || !IsPostRef(br)) return;
            // The shelf point is stored alongside the transform so Flush can correct the sign
            // movement for that point.
            st.Before[br.ObjectId] = (br.BlockTransform, PostDrawer.ShelfPoint(br));
        }
        catch { }
    }

    private static void OnModified(Document doc, State st, DBObject o)
    {
        if (_busy || o is not BlockReference br) return;
        // Posts are recognised by having a Before entry; any other reference with this
        // application's XData counts as a sign.
        if (st.Before.ContainsKey(br.ObjectId))
            st.ModifiedPosts.Add(br.ObjectId);
        else if (br.XData is not null && br.GetXDataForApplication(PostDrawer.App) != null)
            st.ModifiedSigns.Add(br.ObjectId);
    }

    private static void Flush(Document doc, State st, string command)
    {
        if (_busy) return;
        bool undo = command != null && (command.Equals("U", StringComparison.OrdinalIgnoreCase)
            || command.IndexOf("UNDO", StringComparison.OrdinalIgnoreCase) >= 0
            || command.IndexOf("REDO", StringComparison.OrdinalIgnoreCase) >= 0);

        // State is copied and cleared before any return or write, so nothing from this command
        // carries over, and after an undo or redo everything recorded is dropped.
        var before = st.Before.ToList();
        var posts = new HashSet<ObjectId>(st.ModifiedPosts);
        var signs = new HashSet<ObjectId>(st.ModifiedSigns);
        var cloneUnlinks = st.UnlinkClones.ToList();
        var cloneRelinks = st.RelinkClones.ToList();
        st.Before.Clear(); st.ModifiedPosts.Clear(); st.ModifiedSigns.Clear();
        st.UnlinkClones.Clear(); st.RelinkClones.Clear();
        if (undo || (posts.Count == 0 && cloneUnlinks.Count == 0 && cloneRelinks.Count == 0)) return;

        _busy = true;
        try
        {
            using (doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    int unlinked = 0;
                    foreach (ObjectId id in cloneUnlinks)
                    {
                        if (id.IsErased || !id.IsValid) continue;
                        // Unlinking replaces the XData with only the application name.
                        tx.GetObject(id, OpenMode.ForWrite).XData = new ResultBuffer(new TypedValue(1001, PostDrawer.App));
                        unlinked++;
                    }
                    foreach (var (clone, owner) in cloneRelinks)
                    {
                        if (!clone.IsErased && clone.IsValid && !owner.IsErased && owner.IsValid)
                            tx.GetObject(clone, OpenMode.ForWrite).XData = PostDrawer.LinkData(owner);
                    }

                    // Only posts that were both captured and actually modified, and are not
                    // erased, move their signs.
                    foreach (var (post, (ro, rp)) in before)
                    {
                        if (!posts.Contains(post) || post.IsErased) continue;
                        var br = (BlockReference) tx.GetObject(post, OpenMode.ForRead);
                        // The change since capture: current transform times the inverse of the
                        // stored one. A post moved by (10,0,0) without rotation gives a
                        // displacement of (10,0,0).
                        Matrix3d tr = br.BlockTransform * ro.Inverse();
                        // Adds the gap between the current shelf point and where tr alone would
                        // carry the stored one. If the shelf point moves rigidly with the block
                        // the gap is zero and move equals tr; a shelf point at (5,0) moved by 10
                        // lands at (15,0) either way.
                        Matrix3d move = Matrix3d.Displacement(PostDrawer.ShelfPoint(br) - rp.TransformBy(tr)) * tr;
                        // A post opened and saved without any real change leaves its signs
                        // untouched.
                        if (move.IsEqualTo(Matrix3d.Identity, new Tolerance(1e-9, 1e-9))) continue;
                        foreach (ObjectId id in PostDrawer.SignsOn(tx, doc.Database, post))
                        {
                            if (signs.Contains(id)) continue;   // знак сам изменён этой командой
                            ((Entity) tx.GetObject(id, OpenMode.ForWrite)).TransformBy(move);
                        }
                    }
                    tx.Commit();
                    // The message reports only the unlinked copies; relinks are silent.
                    if (unlinked > 0)
                        doc.Editor.WriteMessage($"\nЗнаки и разметка: скопировано знаков без своей стойки — {unlinked}, их связь со стойкой снята. Связать: ZR_LINK.");
                }
            }
        }
        catch (Exception ex)
        {
            // On error the transaction is disposed without Commit, so none of the unlinks, relinks
            // or moves from this pass are kept.
            doc.Editor.WriteMessage("\nЗнаки и разметка: перенос знаков со стойкой — " + ex.Message);
        }
        finally { _busy = false; }
    }

    // ---- Подсказка: линии от выбранного к привязанному знаку ---------------
    private static readonly List<Drawable> Shown = new();

    private static Point3d Center(BlockReference br)
    {
        // Midpoint of the extents, or the insertion point when the extents cannot be computed.
        try { Extents3d e = br.GeometricExtents; return e.MinPoint + (e.MaxPoint - e.MinPoint) / 2; }
        catch { return br.Position; }
    }

    private static void ClearLinks()
    {
        var transient = TransientManager.CurrentTransientManager;
        foreach (Drawable d in Shown)
        {
            // An erase failure is ignored, and the drawable is still disposed.
            try { transient.EraseTransient(d, new IntegerCollection()); } catch { }
            d.Dispose();
        }
        Shown.Clear();
    }

    private static void ShowLinks(Document doc)
    {
        try
        {
            // Old lines go on every selection change, so clearing the selection also removes them.
            ClearLinks();
            PromptSelectionResult psr = doc.Editor.SelectImplied();
            if (psr.Status != PromptStatus.OK || psr.Value is null) return;
            ObjectId[] sel = psr.Value.GetObjectIds();
            // Nothing is drawn for an empty selection or for more than 500 objects.
            if (sel.Length == 0 || sel.Length > 500) return;
            Database db = doc.Database;

            var pairs = new List<(Point3d From, Point3d To)>();
            using (var tx = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in sel)
                {
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    var br = (BlockReference) tx.GetObject(id, OpenMode.ForRead);
                    string hpost = PostDrawer.PostOf(tx, id);
                    // A reference with a post link is treated as a sign first; only references
                    // without one are checked as posts.
                    if (hpost is not null)
                    {
                        ObjectId post = PostDrawer.Resolve(db, hpost);     // знак → его стойка
                        if (!post.IsNull) pairs.Add((Center(br), ((BlockReference) tx.GetObject(post, OpenMode.ForRead)).Position));
                    }
                    else if (IsPostRef(br))
                    {
                        foreach (ObjectId sid in PostDrawer.SignsOn(tx, db, id))   // стойка → её знаки
                            pairs.Add((Center((BlockReference) tx.GetObject(sid, OpenMode.ForRead)), br.Position));
                    }
                }
                tx.Commit();
            }

            var transient = TransientManager.CurrentTransientManager;
            // Distinct drops the duplicate pair that appears when a sign and its post are both
            // selected.
            foreach (var (a, b) in pairs.Distinct())
            {
                // Zero-length lines are skipped.
                if (a.DistanceTo(b) < 1e-6) continue;
                var ln = new Line(a, b) { Color = Color.FromColorIndex(ColorMethod.ByAci, 4), LineWeight = LineWeight.LineWeight000 };
                transient.AddTransient(ln, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                Shown.Add(ln);
            }
        }
        catch { }
    }
}
