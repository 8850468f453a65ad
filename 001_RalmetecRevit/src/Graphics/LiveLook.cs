using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// The look given to a 3D view under Live View: view templates brought in from a model embedded with the add-in,
    /// applied over the view while a copy of its own settings is kept to put back when Live View switches off.
    /// </summary>
    internal static class LiveLook
    {
        private const string LookName = "DalriBex Live View";

        // Used instead of the look when the view is not inside.
        private const string OutsideName = "DalriBex Live View outside";
        private const string Resource = "live-look.rvt";

        // The rows left uncontrolled in the templates we build or keep.
        private static readonly HashSet<long> Rows = new HashSet<long>
        {
            (long)BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, // Crop View
            (long)BuiltInParameter.VIEWER_MODEL_CLIP_BOX_ACTIVE,   // Section Box
            (long)BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE,  // Annotation Crop
            (long)BuiltInParameter.CAMERA_DRIVEN_BY,               // 3D
            (long)BuiltInParameter.VIEWER_SUN_PATH,                // Sun Path
            (long)BuiltInParameter.VIEWER_ATTR_DEPTH_CUE_COLOR,    // Depth Cue
            (long)BuiltInParameter.VIEWER_SHADOW_SHOW              // Shadow
        };

        // Looks asked for before the look was in the document. Settled once the document has no open transaction.
        private static readonly List<(Document Doc, ElementId View)> waiting = new List<(Document Doc, ElementId View)>();

        public static void Want(View3D view)
        {
            // Without the embedded model only the display style changes and no keep template is
            // made, so Restore later does nothing.
            if (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo(Resource) == null)
            {
                view.DisplayStyle = DisplayStyle.Realistic;
                return;
            }
            // Put changes the document, so this path needs a transaction already open. Otherwise
            // the request waits for Settle, because Bring starts transactions of its own.
            if (Find(view.Document, LookName) != null) { Put(view); }
            else { waiting.Add((view.Document, view.Id)); }
        }

        private static void Put(View3D view)
        {
            var doc = view.Document;
            // Inside, the outside template does not apply; the look does.
            var template = (LiveRender.Inside(view) ? null : Find(doc, OutsideName)) ?? Find(doc, LookName);
            // A copy of the view's own settings as a template, so Restore can put them back.
            var keep = view.CreateViewTemplate();
            // Settle and Restore find the kept settings by this name, one per view id.
            keep.Name = KeepName + view.Id;
            // Limit leaves the Rows non-controlled, so keep governs everything else and Restore puts
            // back the view's graphics without touching its crop or section box.
            Limit(keep);
            // Both callers check that the look exists first, so template is never null here. keep
            // must be made before this line so it holds the view's own settings.
            view.ApplyViewTemplateParameters(template);
            view.DisplayStyle = DisplayStyle.Realistic;
            LiveRender.UseDefaults(view);
        }

        public static void Settle(UIApplication app)
        {
            // Each call handles one entry. An entry whose document has a transaction open stays at
            // the head and holds back the rest.
            if (waiting.Count == 0) { return; }
            var (doc, viewId) = waiting[0];
            // Closed or read-only documents are dropped.
            if (!doc.IsValidObject || doc.IsReadOnly) { waiting.RemoveAt(0); return; }
            if (doc.IsModifiable) { return; } // a transaction is open; try again later
            // The entry is removed before the work, so one that throws is not retried.
            waiting.RemoveAt(0);
            try
            {
                // The view may be gone, Live View may have been switched off since, or the look may already be on it.
                if (doc.GetElement(viewId) is View3D v && LiveViewSwitch.IsOn(v) && Find(doc, KeepName + viewId) == null)
                {
                    // Expect is called before Bring, so opening the bundled model is covered too.
                    FirstDraw.Expect();
                    // Bring runs outside the transaction below because it commits its own.
                    if (Find(doc, LookName) == null) { Bring(app, doc); }
                    using (var tx = new Transaction(doc, "DalriBex Live View look"))
                    {
                        tx.Start();
                        // Bring can return without copying when the resource or both templates are
                        // missing.
                        if (Find(doc, LookName) != null) { Put(v); }
                        else { v.DisplayStyle = DisplayStyle.Realistic; } // no look to hold; the switch still did its part
                        tx.Commit();
                        Log.Info("live view: look applied to a 3D view");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("live view: look", ex);
            }
        }

        // Put back what was there before the look. Nothing kept: nothing to do.
        public static void Restore(View3D view)
        {
            var keep = Find(view.Document, KeepName + view.Id);
            if (keep == null) { return; }
            view.ApplyViewTemplateParameters(keep);
            // Deleting keep lets the next switch-on make a fresh one. Settle skips views whose
            // keep is still there.
            view.Document.Delete(keep.Id);
        }

        /// <summary>
        /// Returns the first template with this exact name. Views that are not templates never
        /// match.
        /// </summary>
        private static View Find(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.IsTemplate && v.Name == name);

        /// <summary>Leaves the fixed rows, and the Live View switch, uncontrolled in the given template.</summary>
        internal static void Limit(View template)
        {
            var own = SharedParameterElement.Lookup(template.Document, LiveViewSwitch.Id)?.Id;
            template.SetNonControlledTemplateParameterIds(template.GetTemplateParameterIds().Where(p => Rows.Contains(p.Value) || p == own).ToList());
        }

        /// <summary>Names the template that keeps a view's own settings until Live View switches off.</summary>
        private const string KeepName = "DalriBex Live View keep ";

        private static void Bring(UIApplication app, Document doc)
        {
            // A fresh name per call, so no earlier temp file is overwritten or reused.
            string temp = Path.Combine(Path.GetTempPath(), $"dalribex-{Guid.NewGuid():N}.rvt");
            Document side = null;
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
                {
                    if (stream == null) { return; }
                    // OpenDocumentFile takes a path, so the resource is written out first.
                    using (var file = File.Create(temp)) { stream.CopyTo(file); }
                }
                side = app.Application.OpenDocumentFile(temp);
                var picked = new[] { Find(side, LookName), Find(side, OutsideName) }
                    .Where(v => v != null)
                    .Select(v => v.Id)
                    .ToList();
                // With neither template in the bundled model nothing is copied, and the caller
                // falls back to Realistic.
                if (picked.Count == 0) { return; }
                using (var tx = new Transaction(doc, "DalriBex Live View look"))
                {
                    tx.Start();
                    // Both templates in one copy.
                    ElementTransformUtils.CopyElements(side, picked, doc, Transform.Identity, new CopyPasteOptions());
                    tx.Commit();
                }
            }
            finally
            {
                // The side model is closed without saving, before the delete, so the file is no
                // longer held open.
                side?.Close(false);
                // A file that cannot be deleted is left in the temp folder rather than failing the
                // look.
                try { File.Delete(temp); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }
}
