/*
 * Queues editable project documents as they open and, on an idle pass once one shows a view,
 * offers to rebuild the models in it whose families lack the texture lock parameter. Start hooks
 * DocumentOpened to stamp each document into a shared list, and hooks Idling to run Idle. Idle
 * drops closed or stale entries, takes the first document with an open view off the list, and
 * lists its models through Unlocked. After a yes, each model with converted files is rebuilt in
 * turn by ModelResizer at its recorded height, and any failures are logged, reported and named in
 * a closing dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Offers to update the models a project has from an earlier build, once the
    /// project has a view open.
    ///
    /// Nothing changes until someone answers yes. Models whose converted files
    /// are on this computer are rebuilt from them at their recorded sizes; the
    /// others are named so they can be imported again.
    /// </summary>
    internal static class LockUpgrade
    {
        /// <summary>Documents that opened this session, stamped when they did.
        /// One that shows no view within the wait is dropped.</summary>
        private static readonly List<(Document doc, DateTime opened)> opened = new List<(Document, DateTime)>();
        /// <summary>
        /// An entry is removed as stale only when this wait has passed and the document still shows
        /// no view.
        /// </summary>
        private static readonly TimeSpan ViewsWait = TimeSpan.FromMinutes(2);

        public static void Start(UIControlledApplication app)
        {
            app.ControlledApplication.DocumentOpened += (s, e) =>
            {
                var doc = e.Document;
                // Family, read-only and linked documents are never queued.
                if (doc != null && !doc.IsFamilyDocument && !doc.IsReadOnly && !doc.IsLinked)
                    opened.Add((doc, DateTime.UtcNow));
            };
            app.Idling += Idle;
        }

        /// <summary>Whether the document has a view open.</summary>
        private static bool InWindow(Document doc)
        {
            // A failure of the UI call counts as no view, so the document waits until it shows one
            // or goes stale.
            try { return new UIDocument(doc).GetOpenUIViews().Count > 0; }
            catch (Exception) { return false; }
        }

        /// <summary>One row per model the project uses that still has a family
        /// type outside the texture lock, with its height and whether its
        /// converted files are on this computer.</summary>
        private static List<(string model, double height, bool converted)> Unlocked(Document doc)
        {
            var sites = new Dictionary<string, (double height, bool unlocked, bool converted)>();
            foreach (Family family in new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                var read = Materials.FamilyLayers.Read(family);
                if (read?.Model == null) continue;
                // A family counts as outside the lock when none of its types has the
                // TextureLock.MappingId parameter.
                var unlocked = !family.GetFamilySymbolIds()
                    .Select(doc.GetElement).Any(s => s?.get_Parameter(TextureLock.MappingId) != null);
                var converted = read.BaseHeight > 0 && ConvertedModel.Cached(read.Source) != null;
                sites.TryGetValue(read.Model, out var old);
                var height = read.Height > 0 ? read.Height : read.BaseHeight;
                // Families sharing one model merge into one row: the first positive height is
                // kept, and the row counts as unlocked or converted when any family does. Height
                // itself falls back to BaseHeight when Height is not positive.
                sites[read.Model] = (old.height > 0 ? old.height : height, old.unlocked || unlocked, old.converted | converted);
            }
            return sites.Where(m => m.Value.unlocked).Select(m => (m.Key, m.Value.height, m.Value.converted)).ToList();
        }

        private static void Idle(object sender, IdlingEventArgs e)
        {
            if (opened.Count == 0) return;
            var now = DateTime.UtcNow;
            // && binds tighter than ||, so an entry goes when its document is closed, or when it
            // is over two minutes old with no view; one that is a minute old with no view stays.
            opened.RemoveAll(o => !o.doc.IsValidObject || now - o.opened > ViewsWait && !InWindow(o.doc));
            var idx = opened.FindIndex(o => InWindow(o.doc));
            if (idx < 0) return;
            var doc = opened[idx].doc;
            // The document leaves the list before the checks below, so each opening is considered
            // at most once; after Not now, the offer waits for the next opening.
            opened.RemoveAt(idx);
            if (doc.IsWorkshared) return;
            if (!Account.Session.Licensed) return;

            List<(string model, double height, bool converted)> models;
            try { models = Unlocked(doc); }
            catch (Exception ex) { Log.Error("texture lock upgrade: models not listed", ex); return; }
            if (models.Count == 0) return;

            var ready = models.Where(m => m.converted).ToList();
            var elsewhere = models.Where(m => !m.converted).Select(m => m.model).ToList();
            Log.Info("texture lock upgrade: '" + doc.Title + "' has " + models.Count + " model(s) from before the lock (" + elsewhere.Count + " without converted files)");

            var note = elsewhere.Count == 0 ? "" :
                "\n\n" + Count(elsewhere.Count) + " can't be updated on this computer because its converted files are gone: import " +
                (elsewhere.Count == 1 ? "it" : "them") + " again (" + string.Join(", ", elsewhere) + ").";
            // With nothing that can be rebuilt, the dialog only tells which models must be
            // imported again.
            if (ready.Count == 0)
            {
                TaskDialog.Show("DalriBex", Count(elsewhere.Count) + " in this project came from an earlier build of DalriBex for Revit." + note);
                return;
            }

            var offered = new TaskDialog("DalriBex");
            offered.MainInstruction = "Update " + Count(ready.Count) + " in this project";
            offered.MainContent = (ready.Count == 1 ? "It was" : "They were") +
                " imported with an earlier build of DalriBex for Revit. Updating rebuilds them from their converted files and keeps their materials, sizes and placed copies. It takes about " +
                Minutes(ready.Count) + ", and Revit is busy until it is done." + note;
            // There are no common buttons, so any way of closing other than Update now counts as
            // no.
            offered.CommonButtons = TaskDialogCommonButtons.None;
            offered.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Update now");
            offered.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Not now",
                "You'll be asked again the next time this project opens.");
            if (offered.Show() != TaskDialogResult.CommandLink1) return;

            var revit = ((UIApplication)sender).Application;
            var failed = new List<string>();
            var clock = Stopwatch.StartNew();
            using (var status = Busy.Show(ready.Count == 1
                    ? "Updating " + ready[0].model
                    : "Updating " + Count(ready.Count),
                "Revit is busy until it is done."))
            {
                var done = 0;
                foreach (var (model, height, _) in ready)
                {
                    // Progress names each model only when there are several; done is raised before
                    // it is shown, so the first reads 1 of 3.
                    if (ready.Count > 1) status.Say("Revit is busy until it is done: " + model + ", " + ++done + " of " + ready.Count + ".");
                    // A model that fails is logged, reported and listed, and the loop goes on with
                    // the next.
                    try
                    {
                        var report = Materials.SlotUpdater.Quietly(() => ModelResizer.Resize(revit, doc, model, height, status));
                        Log.Info("texture lock upgrade: " + report);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("texture lock upgrade: " + model + " not rebuilt", ex);
                        Account.Reports.Add("lock", "failed", "lock upgrade", Account.Reports.Clean(Log.Private(ex), new[] { model }));
                        failed.Add(model);
                    }
                }
            }
            Log.Info("texture lock upgrade: " + (ready.Count - failed.Count) + " of " + ready.Count + " model(s) in '" + doc.Title +
                "' rebuilt in " + clock.Elapsed.TotalSeconds.ToString("0") + "s");

            if (failed.Count > 0)
                TaskDialog.Show("DalriBex", Count(failed.Count) + " could not be updated: " + string.Join(", ", failed) +
                    ". Import " + (failed.Count == 1 ? "it" : "them") + " again.");
        }

        private static string Count(int n) { return n == 1 ? "1 DalriBex model" : n + " DalriBex models"; }

        private static string Minutes(int models)
        {
            // Estimates 40 seconds per model, rounded and at least one minute: one model gives
            // 40/60 rounded to 1, a minute; four give 160/60 = 2.67, so 3 minutes.
            var minutes = Math.Max(1, (int)Math.Round(models * 40 / 60.0));
            return minutes == 1 ? "a minute" : minutes + " minutes";
        }
    }
}
