/*
 * Keeps the layer materials of imported models in step with Revit edits through a dynamic updater
 * triggered by family instances, materials, appearance assets and family types. Execute sorts each
 * modified element: instances of families judged to be models are synced at once, or queued to a
 * painting external event when the palette grid is in use or the sync needs a family change;
 * material and appearance edits go to SlotSync.Follow, whose leftovers are queued to a second
 * event; a type whose Height differs from its recorded height queues a resize to a third. The
 * static painting flag makes Execute ignore the plugin's own transactions, and a per-document
 * cache remembers which families are models.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Materials
{
    /// <summary>
    ///   Applies the layer material parameters of imported models when they change,
    ///   follows edits of the materials they use, and resizes a model whose type
    ///   Height is changed.
    /// </summary>
    internal sealed class SlotUpdater : IUpdater
    {
        private readonly UpdaterId id;
        private readonly ExternalEvent paintEvent;
        private readonly ExternalEvent followEvent;
        private readonly ExternalEvent resizeEvent;
        private readonly Painter painter = new Painter();
        private readonly TextureFollower follower = new TextureFollower();
        private readonly Resizer resizer = new Resizer();
        /// <summary>
        /// Static, so it is shared by Execute, Quietly, Restore and all three handlers; while it is
        /// true every updater call returns at once.
        /// </summary>
        private static bool painting;
        /// <summary>
        /// One cache per open document mapping a family id to whether it is a model; documents are
        /// matched with Equals and dropped once they are no longer valid.
        /// </summary>
        private readonly List<(Document Doc, Dictionary<ElementId, bool> Models)> known
          = new List<(Document, Dictionary<ElementId, bool>)>();

        /// <summary>
        /// Closed documents are pruned on every call before the lookup; with make false a missing
        /// document yields null instead of a new empty cache.
        /// </summary>
        private Dictionary<ElementId, bool> Known(Document doc, bool make)
        {
            known.RemoveAll(k => !k.Doc.IsValidObject);
            foreach (var k in known) if (k.Doc.Equals(doc)) return k.Models;
            if (!make) return null;
            var models = new Dictionary<ElementId, bool>();
            known.Add((doc, models));
            return models;
        }

        public SlotUpdater(AddInId addIn)
        {
            id = new UpdaterId(addIn, new Guid("8E1A3D52-7C0B-4F6A-A2D9-5B4C1E7F9036"));
            paintEvent = ExternalEvent.Create(painter);
            // The painter re-raises its own event through this callback, which lets its timer ask
            // for another run later.
            painter.Again = () => paintEvent.Raise();
            followEvent = ExternalEvent.Create(follower);
            resizeEvent = ExternalEvent.Create(resizer);
        }

        public void Register()
        {
            // The second argument marks the updater optional.
            UpdaterRegistry.RegisterUpdater(this, true);
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(Material)), Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(AppearanceAssetElement)), Element.GetChangeTypeAny());
            // A change to a type's Height resizes the model.
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(FamilySymbol)), Element.GetChangeTypeAny());
        }

        /// <summary>
        /// Runs work with the painting flag set and clears it in finally even when work throws, so
        /// edits made inside it, including those applied at a commit, are not handled again.
        /// </summary>
        internal static T Quietly<T>(Func<T> work)
        {
            painting = true;
            try { return work(); } finally { painting = false; }
        }

        public void Execute(UpdaterData data)
        {
            // The plugin's own edits come back through here.
            if (painting) return;
            var doc = data.GetDocument();
            var slots = new HashSet<ElementId>();
            var textures = new HashSet<ElementId>();
            foreach (var modified in data.GetModifiedElementIds())
            {
                var edited = doc.GetElement(modified);
                // Only materials without an applied record count as slot edits; a material that
                // has one matches no branch here and is then skipped.
                if (edited is Material m
                    && string.IsNullOrEmpty(SlotInfo.Read(m)?.Applied)) slots.Add(modified);
                else if (edited is AppearanceAssetElement) textures.Add(modified);
                else if (edited is FamilySymbol rs) { Resized(doc, rs); Forget(doc, rs.Family); }
                // Everything that is not an instance of a model family stops here.
                if (!(edited is FamilyInstance model) || !IsModel(doc, model)) continue;
                try
                {
                    // While the palette's grid is in use, the paint is left to the external event.
                    if (PaletteInUse())
                    {
                        painter.Queue.Enqueue((doc, model.Id));
                        paintEvent.Raise();
                        continue;
                    }
                    var before = SlotSync.Describe(model);
                    // With needVariant false nothing that would change the family is done;
                    // NeedsFamily hands the copy to the painter, which can do that work.
                    var outcome = SlotSync.Apply(model, out var detail, needVariant: false);
                    if (outcome != SlotSync.Outcome.Unchanged)
                        Log.Info($"updater {model.Id} '{model.Symbol.Family.Name}': {outcome}: {detail} | before [{before}] after [{SlotSync.Describe(model)}]");
                    if (outcome == SlotSync.Outcome.NeedsFamily)
                    { painter.Queue.Enqueue((doc, model.Id)); paintEvent.Raise(); }
                }
                catch (Exception e) { Log.Error($"layer sync failed for {model.Id}", e); }
            }
            // With no material or appearance edit to follow there is nothing left to do.
            if (slots.Count == 0 && textures.Count == 0) return;
            try
            {
                var follow = new List<string>();
                // Follow fills the list with descriptions for the log and returns the slots that
                // must be finished in a transaction of their own.
                var refollow = SlotSync.Follow(doc, slots, textures, follow);
                if (follow.Count > 0)
                    Log.Info("material edit followed: " + string.Join("; ", follow));
                if (refollow.Count > 0)
                {
                    follower.Queue.Enqueue((doc, refollow));
                    followEvent.Raise();
                }
            }
            catch (Exception e) { Log.Error("following a material edit failed", e); }
        }

        /// <summary>
        ///   Queues a resize when a type's Height differs from the height recorded
        ///   for its model. The resize itself runs in the external-event handler below.
        /// </summary>
        private void Resized(Document doc, FamilySymbol type)
        {
            try
            {
                var was = FamilyLayers.Read(type.Family);
                // A family with no record, or a recorded height of zero or less, was not imported
                // with a known size and is left alone.
                if (was == null || was.Height <= 0) return;
                var height = type.LookupParameter("Height");
                if (height == null) return;
                // Heights are in Revit's internal feet; the log multiplies by 12, so 0.5 is shown
                // as 6 in.
                double now = height.AsDouble();
                // Either direction: making a model smaller is as valid as the
                // larger size it was imported at.
                if (Math.Abs(now - was.Height) < 1e-6 || now <= 0) return;
                Log.Info($"'{type.Family.Name}' Height {was.Height * 12:0.##} in -> {now * 12:0.##} in: resizing {was.Model}");
                // The model name comes from the family's record, so the resize covers the model
                // named there rather than only this type.
                resizer.Queue.Enqueue((doc, was.Model, now));
                resizeEvent.Raise();
            }
            catch (Exception e) { Log.Error("reading a model's height failed", e); }
        }

        /// <summary>
        ///   Drops what was remembered about a family, so that it is judged again.
        /// </summary>
        private void Forget(Document doc, Family family)
        {
            if (family == null) return;
            // make is false so that forgetting never creates a cache for a document that has none.
            Known(doc, false)?.Remove(family.Id);
        }

        /// <summary>
        ///   Whether a family is an imported model, judged by its layer parameters
        ///   and remembered per family and document.
        /// </summary>
        private bool IsModel(Document doc, FamilyInstance instance)
        {
            var models = Known(doc, true);
            var family = instance.Symbol.Family.Id;
            if (!models.TryGetValue(family, out var known))
                models[family] = known = SlotSync.Layers(instance).Count > 0;
            return known;
        }

        public UpdaterId GetUpdaterId() => id;
        public ChangePriority GetChangePriority() => ChangePriority.DoorsOpeningsWindows;
        public string GetUpdaterName() => "DalriBex layer materials";
        public string GetAdditionalInformation() => "Applies the layer Material parameters of imported models.";

        /// <summary>
        ///   Puts back the recorded height after a resize was cancelled or failed,
        ///   so the model keeps the size its files say.
        /// </summary>
        private static void Restore(Document doc, string model)
        {
            // Any failure here is only logged, so a model whose restore fails keeps whatever
            // height it was left with.
            try
            {
                using (var tx = new Transaction(doc, $"Keep {model} size"))
                {
                    tx.Start();
                    // Every family of the model with a recorded height gets that height back on
                    // all of its types.
                    foreach (var family in SlotSync.ModelFamilies(doc, model))
                    {
                        var was = FamilyLayers.Read(family);
                        if (was == null || was.Height <= 0) continue;
                        foreach (ElementId id in family.GetFamilySymbolIds())
                            doc.GetElement(id)?.LookupParameter("Height")?.Set(was.Height);
                    }
                    // The commit runs inside Quietly because updaters run at commit time, and
                    // these Height changes would otherwise queue another resize.
                    Quietly(() => tx.Commit());
                }
            }
            catch (Exception e) { Log.Error($"restoring {model} height failed", e); }
        }

        /// <summary>
        ///   Whether the focused window, or the one under the cursor, lies within
        ///   the palette's grid.
        /// </summary>
        private static bool PaletteInUse()
        {
            // The focused window is checked first; only when it is outside the grid does the
            // window under the cursor decide.
            if (InGrid(GetFocus())) return true;
            if (!GetCursorPos(out Point at)) return false;
            return InGrid(WindowFromPoint(at));
        }

        private static bool InGrid(IntPtr window)
        {
            var name = new StringBuilder(16);
            // Walks from the window up through its parents to the top, so a child control of the
            // grid counts as the grid.
            for (; window != IntPtr.Zero; window = GetParent(window))
            {
                name.Clear();
                // GetClassName fills at most the buffer's capacity, which is enough for the
                // five-character class name compared below.
                GetClassName(window, name, name.Capacity);
                if (name.ToString() == "GXWND") return true;
            }
            return false;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetFocus();
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);
        /// <summary>
        /// Sequential layout of two ints matches the Win32 POINT that GetCursorPos and
        /// WindowFromPoint use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }

        /// <summary>Follows textured material edits in a transaction of their own.</summary>
        private sealed class TextureFollower : IExternalEventHandler
        {
            /// <summary>
            /// Filled by the updater's Execute and drained entirely by this handler's Execute.
            /// </summary>
            public readonly ConcurrentQueue<(Document Doc, List<ElementId> Slots)> Queue
              = new ConcurrentQueue<(Document, List<ElementId>)>();

            public string GetName() => "DalriBex layer material edit";

            public void Execute(UIApplication app)
            {
                while (Queue.TryDequeue(out var work))
                {
                    try
                    {
                        // Work for a document closed since it was queued is dropped.
                        if (!work.Doc.IsValidObject) continue;
                        using (var tx = new Transaction(work.Doc, "Update layer materials"))
                        {
                            tx.Start();
                            SlotSync.FollowLater(work.Doc, work.Slots);
                            tx.Commit();
                            Log.Info($"textured material edit followed on {work.Slots.Count} slots");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("following a textured material edit failed", e);
                    }
                }
            }
        }
        /// <summary>Carries out the resizes that changed type heights asked for.</summary>
        private sealed class Resizer : IExternalEventHandler
        {
            public readonly ConcurrentQueue<(Document Doc, string Model, double Height)> Queue
              = new ConcurrentQueue<(Document, string, double)>();

            public string GetName() => "DalriBex model size";

            public void Execute(UIApplication app)
            {
                // One resize per model, at its last requested height.
                var wanted = new Dictionary<(Document, string), double>();
                while (Queue.TryDequeue(out var work)) wanted[(work.Doc, work.Model)] = work.Height;
                foreach (var ((doc, model), height) in wanted)
                {
                    if (!doc.IsValidObject) continue;
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // The resize's own changes must not come back through the updater.
                    painting = true;
                    try
                    {
                        string message = Import.ModelResizer.Resize(app.Application, doc, model, height);
                        Log.Info($"{message} in {clock.Elapsed.TotalSeconds:0.0}s");
                        Account.Reports.Add("resize", "ok", took: clock.Elapsed);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info("resizing " + model + " cancelled");
                        Account.Reports.Add("resize", "cancelled", took: clock.Elapsed);
                        // A cancelled resize puts the recorded height back on the types, undoing
                        // the Height edit that asked for it.
                        Restore(doc, model);
                    }
                    catch (Exception e)
                    {
                        Log.Error("resizing " + model + " failed", e);
                        // The report carries the private text of the exception cleaned against the
                        // model name, together with the time taken.
                        Account.Reports.Add("resize", "failed", null, Account.Reports.Clean(Log.Private(e), model), took: clock.Elapsed);
                        TaskDialog.Show("DalriBex", Import.ImportFailure.Say(e, $"{model} could not be resized."));
                        Restore(doc, model);
                    }
                    finally { painting = false; }
                }
            }
        }

        /// <summary>Paints the layer materials of queued copies.</summary>
        private sealed class Painter : IExternalEventHandler
        {
            public readonly ConcurrentQueue<(Document Doc, ElementId Id)> Queue
              = new ConcurrentQueue<(Document, ElementId)>();
            /// <summary>
            /// Set by SlotUpdater to raise this handler's own event again.
            /// </summary>
            public Action Again;
            /// <summary>
            /// Created on the first deferred run and reused afterwards; it only ever fires once per
            /// Change call.
            /// </summary>
            private Timer wait;

            public string GetName() => "DalriBex layer materials";

            public void Execute(UIApplication app)
            {
                // Nothing is written while the palette's grid is in use; come back
                // once the user has left it.
                if (PaletteInUse())
                {
                    if (wait == null) wait = new Timer(_ => Again(), null, Timeout.Infinite, Timeout.Infinite);
                    // Each deferred run restarts a single 300 ms countdown, after which Again
                    // raises the event; the queue is kept untouched until then.
                    wait.Change(300, Timeout.Infinite);
                    return;
                }
                // The same copy queued several times in one drain is painted once.
                var seen = new HashSet<(Document, ElementId)>();
                // Makes the group dialog appear at most once per run, however many grouped copies
                // fail.
                bool noted = false;
                while (Queue.TryDequeue(out var work))
                {
                    if (!seen.Add(work)) continue;
                    try
                    {
                        // Copies that were deleted, or whose document was closed, since they were
                        // queued are skipped.
                        if (!work.Doc.IsValidObject || !(work.Doc.GetElement(work.Id) is FamilyInstance model)) continue;
                        string before = SlotSync.Describe(model);
                        using (Import.Busy.Show("Changing materials", "Revit is busy until the copy shows its materials."))
                        {
                            string did;
                            painting = true;
                            // Paint is given a variants folder under the system temp directory.
                            try { did = SlotSync.Paint(work.Doc, model, Path.Combine(Path.GetTempPath(), "DALRIBEX", "variants")); }
                            finally { painting = false; }
                            // The copy is looked up again after painting.
                            model = work.Doc.GetElement(work.Id) as FamilyInstance;
                            // If the copy no longer exists after painting, its after description
                            // is logged as empty.
                            Log.Info($"layer materials for {work.Id}: {did} | before [{before}] after [{(model == null ? "" : SlotSync.Describe(model))}]");
                        }
                    }
                    catch (SlotSync.GroupedException e)
                    {
                        Log.Info($"layer materials for {work.Id}: {e.Message}");
                        if (!noted) TaskDialog.Show("DalriBex", "This copy is in a group, so it keeps its materials until every copy of its family asks for the same ones.");
                        noted = true;
                    }
                    catch (Exception e)
                    {
                        Log.Error("painting layer materials failed", e);
                        // Unlike the group notice, this dialog appears once for each copy that
                        // fails.
                        TaskDialog.Show("DalriBex", "The layer material could not be applied to this copy.");
                    }
                }
            }
        }
    }
}
