using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Materials
{
    /// <summary>
    /// Keeps the layer materials of imported models in step.  It applies
    /// them when a model instance changes, follows edits to a layer
    /// material or to a render appearance, and resizes a model when one of
    /// its types is given a new height.
    ///
    /// Applying a change makes other changes, so changes that arrive while
    /// this add-in's own passes are running are ignored.
    /// </summary>
    internal sealed class SlotUpdater : IUpdater
    {
        /// <summary>
        /// Ties this updater's registration and triggers together; the Guid must stay the same
        /// between runs.
        /// </summary>
        private readonly UpdaterId id;
        private readonly ExternalEvent paintEvent;
        private readonly ExternalEvent followEvent;
        private readonly ExternalEvent resizeEvent;
        /// <summary>
        /// Static so that Quietly, Restore and every handler share one flag. Execute drops all
        /// changes while it is set.
        /// </summary>
        static bool painting;

        public SlotUpdater(AddInId addIn)
        {
            id = new UpdaterId(addIn, new Guid("8E1A3D52-7C0B-4F6A-A2D9-5B4C1E7F9036"));
            // The handlers are created with their fields before the constructor body runs, so they
            // already exist here.
            paintEvent = ExternalEvent.Create(painter);
            followEvent = ExternalEvent.Create(follower);
            resizeEvent = ExternalEvent.Create(resizer);
        }

        readonly Painter painter = new Painter();
        readonly TextureFollower follower = new TextureFollower();
        readonly Resizer resizer = new Resizer();

        public void Register()
        {
            // The second argument marks the updater as optional.
            UpdaterRegistry.RegisterUpdater(this, true);
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(Material)), Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(AppearanceAssetElement)), Element.GetChangeTypeAny());
            // A model's size is a type's height, so changing it is a change
            // to a type here, and everything the model needs to keep its
            // size comes from that one event.
            UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(FamilySymbol)), Element.GetChangeTypeAny());
        }

        // Which models are ours is worked out and remembered per document,
        // because asking the model's view of the family is a round trip
        // made for every modified element in the project.  A family's layer
        // structure does not change, and the cache goes when the document does.
        readonly ConditionalWeakTable<Document, Dictionary<ElementId, bool>> known =
            new ConditionalWeakTable<Document, Dictionary<ElementId, bool>>();

        /// <summary>Runs work with this add-in's writes treated as its own.</summary>
        internal static T Quietly<T>(Func<T> work)
        {
            // Set before the work and cleared in finally, so a throwing pass cannot leave later
            // edits ignored.
            painting = true;
            try { return work(); }
            finally { painting = false; }
        }

        // Changes that arrive while this add-in's own repainting, following
        // or resizing is running come from that work and are ignored.
        public void Execute(UpdaterData data)
        {
            // Returning here drops the whole batch. None of its elements are looked at, whatever
            // else changed with them.
            if (painting) return;

            Document doc = data.GetDocument();
            var added = new HashSet<ElementId>();
            var textured = new HashSet<ElementId>();
            foreach (ElementId changed in data.GetModifiedElementIds())
            {
                Element element = doc.GetElement(changed);
                // Only a material with no slot record of its own counts as an edit to follow. Slot
                // materials are skipped here.
                if (element is Material material && SlotInfo.Read(material) is null) added.Add(changed);
                if (element is AppearanceAssetElement) textured.Add(changed);
                // A changed type is checked for a new height before the instance test below, which
                // it always fails.
                if (element is FamilySymbol type) Resized(doc, type);
                // Only instances of families with managed layers go on to be synced.
                if (!(element is FamilyInstance instance) || !IsModel(doc, instance)) continue;
                try
                {
                    // Taken before Apply so the log can show the layers as they were.
                    string before = SlotSync.Describe(instance);
                    string message;
                    SlotSync.Outcome outcome = SlotSync.Apply(instance, out message);
                    if (outcome != SlotSync.Outcome.Unchanged)
                        Log.Info($"updater {instance.Id} '{instance.Symbol.Family.Name}': {outcome}: {message} | "
                            + $"before [{before}] after [{SlotSync.Describe(instance)}]");
                    // When the family itself must change, the work cannot be done inside the
                    // updater. It is queued, and the external event runs it later on Revit's
                    // thread.
                    if (outcome == SlotSync.Outcome.NeedsFamily)
                    {
                        painter.Queue.Enqueue((doc, instance.Id));
                        paintEvent.Raise();
                    }
                }
                catch (Exception ex) { Log.Error($"layer sync failed for {instance.Id}", ex); }
            }

            // With no material or appearance edits there is nothing to follow.
            if (added.Count == 0 && textured.Count == 0) return;
            try
            {
                var detail = new List<string>();
                List<ElementId> edited = SlotSync.Follow(doc, added, textured, detail);
                if (detail.Count > 0) Log.Info("material edit followed: " + string.Join("; ", detail));
                // Changing another material's render appearance is a change
                // to it which writes nothing, so a following that spread
                // would not finish inside this pass.  It runs outside one.
                if (edited.Count > 0)
                {
                    // The document goes with the job because the event may run after another
                    // document has become active.
                    follower.Queue.Enqueue((doc, edited));
                    followEvent.Raise();
                }
            }
            catch (Exception ex) { Log.Error("following a material edit failed", ex); }
        }

        sealed class TextureFollower : IExternalEventHandler
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<(Document doc, List<ElementId> slots)> Queue
                = new System.Collections.Concurrent.ConcurrentQueue<(Document, List<ElementId>)>();

            /// <summary>
            /// Revit shows this name for the external event.
            /// </summary>
            public string GetName() => "DalriBex layer material edit";

            public void Execute(UIApplication app)
            {
                while (Queue.TryDequeue(out var job))
                {
                    try
                    {
                        // The document may have been closed between the raise and this run.
                        if (!job.doc.IsValidObject) continue;
                        using (var tx = new Transaction(job.doc, "Update layer materials"))
                        {
                            // External events run outside any transaction, so the handler opens
                            // its own.
                            tx.Start();
                            SlotSync.FollowLater(job.doc, job.slots);
                            tx.Commit();
                            Log.Info($"textured material edit followed on {job.slots.Count} slots");
                        }
                    }
                    catch (Exception ex) { Log.Error("following a textured material edit failed", ex); }
                }
            }
        }

        sealed class Resizer : IExternalEventHandler
        {
            public readonly ConcurrentQueue<(Document doc, string model, double height)> Queue
                = new ConcurrentQueue<(Document, string, double)>();

            public string GetName() => "DalriBex model size";

            public void Execute(UIApplication app)
            {
                // Several size changes to one model may be queued before this
                // runs; only the last height given for each model is used.
                var last = new Dictionary<(Document, string), double>();
                while (Queue.TryDequeue(out var job)) last[(job.doc, job.model)] = job.height;
                // Each distinct document and model pair is resized once, whatever order they were
                // queued in.
                foreach (var ((doc, model), height) in last)
                {
                    // A document closed since queuing is skipped, along with its last height.
                    if (!doc.IsValidObject) continue;
                    var watch = Stopwatch.StartNew();
                    // The new heights stand: this pass writes each type's
                    // height and the layers, and both come straight back as
                    // changes, which would otherwise be handled again.
                    painting = true;
                    try
                    {
                        // Heights are in feet, as Revit keeps lengths internally.
                        string message = Import.ModelResizer.Resize(app.Application, doc, model, height);
                        Log.Info($"{message} in {watch.Elapsed.TotalSeconds:0.0}s");
                        Account.Reports.Add("resize", "ok", elapsed: watch.Elapsed);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"resizing {model} failed", ex);
                        Account.Reports.Add("resize", "failed",
                            error: Account.Reports.Clean(Log.Private(ex), model),
                            elapsed: watch.Elapsed);
                        // Still inside the loop, so one failed model shows a dialog and the rest
                        // still run.
                        TaskDialog.Show("DalriBex",
                            Import.ImportFailure.Say(ex, $"{model} could not be resized."));
                        // A failed pass leaves the model at a height it is
                        // not.  Put it back as it was.
                        Restore(doc, model);
                    }
                    finally { painting = false; }
                }
            }
        }

        /// <summary>
        /// Puts a model's height back to what its layer structure records,
        /// on every type of each of its families.
        /// </summary>
        static void Restore(Document doc, string model)
        {
            try
            {
                // Its own transaction, because the resize pass that failed has already ended.
                using (var tx = new Transaction(doc, "Keep " + model + " size"))
                {
                    tx.Start();
                    foreach (Family family in Materials.SlotSync.ModelFamilies(doc, model))
                    {
                        Materials.FamilyLayers f = Materials.FamilyLayers.Read(family);
                        // A family with no layer record, or no positive recorded height, is left
                        // as it is.
                        if (f is null || f.Height <= 0) continue;
                        foreach (ElementId typeId in family.GetFamilySymbolIds())
                            doc.GetElement(typeId)?.LookupParameter("Height")?.Set(f.Height);
                    }
                    // Only the commit runs quietly. The writes above would otherwise come straight
                    // back as type changes and queue another resize.
                    Quietly(() => tx.Commit());
                }
            }
            catch (Exception ex) { Log.Error("restoring " + model + " height failed", ex); }
        }

        /// <summary>
        /// When a type's Height no longer matches the height its model's layer
        /// structure records, queues the model to be resized to the new height.
        /// A height of zero or less is left alone.
        /// </summary>
        void Resized(Document doc, FamilySymbol type)
        {
            // This family's own layer structure says whether it is one of
            // this add-in's models.
            try
            {
                // A family with no layer structure is not this add-in's model, and nothing
                // happens.
                FamilyLayers own = FamilyLayers.Read(type.Family);
                if (own is null || own.Height <= 0) return;
                Parameter parameter;
                parameter = type.LookupParameter("Height");
                if (parameter is null) return;
                double current = parameter.AsDouble();
                // The tolerance, a millionth of a foot, stops rounding noise from starting a
                // resize.
                if (Math.Abs(current - own.Height) < 0.000001) return;
                if (current <= 0) return;
                // Heights are kept in feet and logged in inches, so 0.75 ft shows as 9 in.
                Log.Info($"'{type.Family.Name}' Height {own.Height * 12:0.##} in -> {current * 12:0.##} in: resizing {own.Model}");
                // The model name from the layer record is queued, not the type, so every family of
                // the model is resized together.
                resizer.Queue.Enqueue((doc, own.Model, current));
                resizeEvent.Raise();
            }
            catch (Exception ex) { Log.Error("reading a model's height failed", ex); }
        }

        /// <summary>
        /// Whether the instance's family has layers this add-in manages.
        /// This is asked of every modified element, so the answer is kept
        /// per family for each document.
        /// </summary>
        bool IsModel(Document doc, FamilyInstance instance)
        {
            // Entries are keyed by family id. A document's entry goes away when the document is
            // collected.
            Dictionary<ElementId, bool> cache = known.GetOrCreateValue(doc);
            ElementId family = instance.Symbol.Family.Id;
            if (!cache.TryGetValue(family, out bool answer))
                cache[family] = answer = SlotSync.Layers(instance).Count > 0;
            return answer;
        }

        public UpdaterId GetUpdaterId() => id;
        /// <summary>
        /// Sets when this updater runs relative to others during a regeneration.
        /// </summary>
        public ChangePriority GetChangePriority() => ChangePriority.Views;
        public string GetUpdaterName() => "DalriBex layer materials";
        public string GetAdditionalInformation() => "Applies the layer Material parameters of imported models.";

        sealed class Painter : IExternalEventHandler
        {
            public readonly ConcurrentQueue<(Document doc, ElementId instance)> Queue = new ConcurrentQueue<(Document, ElementId)>();
            public string GetName() => "DalriBex layer materials";
            public void Execute(UIApplication app)
            {
                while (Queue.TryDequeue(out var job))
                {
                    try
                    {
                        // The instance may have been deleted or replaced before this job runs.
                        if (!job.doc.IsValidObject || !(job.doc.GetElement(job.instance) is FamilyInstance instance)) continue;
                        string before = SlotSync.Describe(instance);
                        string message;
                        painting = true;
                        // Painting writes the family and its layers, so its own changes are
                        // ignored while it runs. Variant families are written under the temp
                        // folder.
                        try { message = SlotSync.Paint(job.doc, instance, Path.Combine(Path.GetTempPath(), "DALRIBEX", "variants")); }
                        finally { painting = false; }
                        // Read again because painting can replace the element, and the old object
                        // may no longer be valid.
                        instance = job.doc.GetElement(job.instance) as FamilyInstance;
                        Log.Info($"layer materials for {job.instance}: {message} | before [{before}] after [{(instance is null ? "" : SlotSync.Describe(instance))}]");
                    }
                    catch (Exception ex) { Log.Error("painting layer materials failed", ex); TaskDialog.Show("DalriBex", "The layer material could not be applied to this copy."); }
                }
            }
        }
    }
}
