using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// Live View, on a 3D view by a ticked parameter: when it is on, the view shows in Revit's Realistic style with its
    /// crop, CAD imports and model lines off; when it is off, the view is put back as it was.
    /// </summary>
    internal static class LiveViewSwitch
    {
        public const string Name = "DalriBex Live View";
        /// <summary>The Live View switch's own shared parameter.</summary>
        public static readonly Guid Id = new Guid("d6a0b4c2-7e31-4f58-9a1b-3c5e7d9f0a22");
        /// <summary>What Live View remembers on a 3D view: its display style, its crop, its template, the camera and
        /// the zoom window.</summary>
        static readonly Guid MemoryId = new Guid("a4c5e1f3-8b2d-41ad-9e6f-2b4c8d0e7f31");
        /// <summary>The render settings a 3D view had before Live View, so switching it off puts them back.</summary>
        static readonly Guid RenderMemoryId = new Guid("9f2e8a4d-6c1b-4e70-8fd2-3a5b9c7e1f04");
        /// <summary>The categories Live View hid or took the lines off in a 3D view, so switching it off shows them again.</summary>
        static readonly Guid CadMemoryId = new Guid("c2b8e4a6-5d30-4f92-8a17-3e5c9b7f1d24");
        const string NoLinesName = "DalriBex Live View no lines";
        /// <summary>The external event that adds the parameter: only Revit's API context may add a shared parameter.</summary>
        static ExternalEvent raise;
        static readonly Handler handler = new Handler();
        static NewViewsOff newViews;
        static Ticked ticked;
        /// <summary>Documents Live View has already been prepared for.</summary>
        static readonly HashSet<string> prepared = new HashSet<string>();
        /// <summary>Documents whose parameter the ticked updater already watches.</summary>
        static readonly HashSet<string> watched = new HashSet<string>();
        /// <summary>The 3D view to turn on when the external event runs next.</summary>
        static ElementId toTurnOn;
        /// <summary>The 3D view whose saved zoom window is waiting to be put back.</summary>
        static ElementId toZoom;
        static XYZ zoomLow;
        static XYZ zoomHigh;
        /// <summary>The document being saved as another project, between its two events.</summary>
        static string savingAs;
        /// <summary>The view being caught up, and how often: the catch-ups stop after a few.</summary>
        static string catchingUp;
        static int catchUps;
        /// <summary>The line categories hidden in a view along with the CAD imports.</summary>
        static readonly BuiltInCategory[] Linework = { BuiltInCategory.OST_Lines };

        /// <summary>A document's key: the path of a project Revit has saved, the title of one it never has.</summary>
        static string Key(Document doc) { return string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName; }

        /// <summary>Starts the switch's external event, which adds the parameter where it is missing.</summary>
        public static void Start(UIControlledApplication app)
        {
            if (raise == null) raise = ExternalEvent.Create(handler);
            app.ControlledApplication.DocumentSavingAs += (sender, e) =>
            {
                // The key is taken before the save, while the document still has its old path or
                // title.
                try { savingAs = e.Document == null ? null : Key(e.Document); } catch (Exception) { savingAs = null; }
            };
            app.ControlledApplication.DocumentSavedAs += (sender, e) =>
            {
                // The document now goes by its new key: what was prepared and watched under the old one moves with it.
                try
                {
                    // Without a key from DocumentSavingAs there is nothing to move.
                    if (e.Document == null || savingAs == null) return;
                    string to = Key(e.Document);
                    // Only a key that was there under the old name is carried over to the new one.
                    if (prepared.Remove(savingAs)) prepared.Add(to);
                    if (watched.Remove(savingAs)) watched.Add(to);
                }
                catch (Exception x) { Log.Error("live view switch: saved as", x); }
                finally { savingAs = null; }
            };
            app.ControlledApplication.DocumentClosing += (sender, e) =>
            {
                try
                {
                    if (e.Document == null) return;
                    // Closing forgets the document, so opening it again prepares and watches it
                    // afresh.
                    prepared.Remove(Key(e.Document));
                    watched.Remove(Key(e.Document));
                }
                catch (Exception x) { Log.Error("live view switch: closing", x); }
            };
        }

        /// <summary>Registers the two updaters.</summary>
        public static void Register(AddInId addIn)
        {
            newViews = new NewViewsOff(addIn);
            // The updaters are registered as optional.
            UpdaterRegistry.RegisterUpdater(newViews, true);
            UpdaterRegistry.AddTrigger(newViews.GetUpdaterId(),
                new ElementClassFilter(typeof(View3D)), Element.GetChangeTypeElementAddition());
            ticked = new Ticked(addIn);
            UpdaterRegistry.RegisterUpdater(ticked, true);
        }

        /// <summary>Unregisters the two updaters.</summary>
        public static void Unregister()
        {
            if (newViews != null) UpdaterRegistry.UnregisterUpdater(newViews.GetUpdaterId());
            if (ticked != null) UpdaterRegistry.UnregisterUpdater(ticked.GetUpdaterId());
        }

        /// <summary>
        /// Only a writable parameter on a non-template view that has never had a value counts as
        /// unset; the handler sets these to 0.
        /// </summary>
        static bool Unset(View3D view, out Parameter p)
        {
            p = view.IsTemplate ? null : view.get_Parameter(Id);
            return p != null && !p.IsReadOnly && !p.HasValue;
        }
        /// <summary>Is Live View on in a view? Off also when the view is gone or has no parameter.</summary>
        public static bool IsOn(View view)
        {
            // Only the value 1 counts as on; a missing parameter or any error counts as off.
            try { Parameter param = view != null && view.IsValidObject ? view.get_Parameter(Id) : null; return param != null && param.AsInteger() == 1; }
            catch (Exception) { return false; }
        }

        public static bool Enabled { get { return Settings.LiveView; } }

        /// <summary>The Live View button on the ribbon: turns the switching of 3D views on or off.</summary>
        public static void SetEnabled(bool on)
        {
            Settings.LiveView = on;
            Log.Info("live view: " + (on ? "on" : "off") + " (ribbon)");
            // Clearing this lets every open document be prepared again on its next Prepare once
            // the switch is on.
            if (on) prepared.Clear();
            LiveNavigation.SwitchChanged();
        }

        public static bool IsBound(Document doc)
        {
            SharedParameterElement sp = SharedParameterElement.Lookup(doc, Id);
            // The parameter counts as bound only when its definition has a binding in this
            // document.
            return sp != null && doc.ParameterBindings[sp.GetDefinition()] != null;
        }

        /// <summary>Is there a 3D view whose parameter has never been given a value at all?</summary>
        static bool AnyUnset(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Any(delegate(View3D v) { return Unset(v, out _); });
        }

        /// <summary>Every view template that controls the parameter, so each view on it would take the template's
        /// setting instead of its own.</summary>
        static List<View> Holding(Document doc)
        {
            SharedParameterElement parameter = SharedParameterElement.Lookup(doc, Id);
            return parameter == null ? new List<View>()
                : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(delegate(View v)
                    {
                        // A template controls the parameter when the parameter is among its ids
                        // and not among the ones it leaves uncontrolled.
                        return v.IsTemplate && v.GetTemplateParameterIds().Contains(parameter.Id)
                            && !v.GetNonControlledTemplateParameterIds().Contains(parameter.Id);
                    }).ToList();
        }

        /// <summary>Is there still something to do to the document?</summary>
        static bool NeedsWork(Document doc)
        {
            // Work remains while the parameter is unbound, a template still controls it, or a 3D
            // view is unset.
            return !IsBound(doc) || Holding(doc).Count > 0 || AnyUnset(doc);
        }

        /// <summary>Watches the document's parameter and, once per document, raises the external event when the
        /// parameter, a template or a view still needs setting up, or the old line filter is still there.</summary>
        public static void Prepare(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly) return;
            Watch(doc);
            // Add returns false for a document already in the set, so the check below runs once
            // per key; a document with nothing to do stays marked too.
            if (!prepared.Add(Key(doc)) || (!NeedsWork(doc) && NoLinesFilter(doc) == null)) return;
            if (raise != null) raise.Raise();
        }

        /// <summary>Turns on a ticked 3D view that Live View does not remember yet, through the external event; a view
        /// that keeps needing it is given up after a few tries.</summary>
        public static void CatchUp(View3D view)
        {
            // A view that is already remembered needs no catch-up, and it resets the count when it
            // is the view being counted.
            if (Remembers(view))
            {
                if (view.UniqueId == catchingUp) catchUps = 0;
                return;
            }
            if (view.UniqueId != catchingUp)
            {
                catchingUp = view.UniqueId;
                catchUps = 0;
            }
            // The counter runs per view: a different view starts again at 0, and the same
            // unremembered view raises the event at most five times, so the sixth call does
            // nothing.
            if (++catchUps > 5) return;
            toTurnOn = view.Id;
            if (raise != null) raise.Raise();
        }

        /// <summary>The zoom window saved for a view, taken once, when it is the view waiting for it.</summary>
        public static bool TakeZoom(View view, out XYZ low, out XYZ high)
        {
            // The out values are always set, even when false comes back; only the view waiting for
            // them gets true, and only once.
            low = zoomLow;
            high = zoomHigh;
            if (toZoom == null || view.Id != toZoom) return false;
            toZoom = null;
            return true;
        }

        /// <summary>Watches ticked 3D views for a change of their switch, once per document that has the parameter.</summary>
        static void Watch(Document doc)
        {
            SharedParameterElement parameter;
            // The trigger needs the parameter's id, so a document without the parameter is not
            // marked, and Watch runs again after the handler adds it.
            if (watched.Contains(Key(doc)) || (parameter = SharedParameterElement.Lookup(doc, Id)) == null) return;
            UpdaterRegistry.AddTrigger(ticked.GetUpdaterId(),
                doc, new ElementClassFilter(typeof(View3D)), Element.GetChangeTypeParameter(parameter.Id));
            watched.Add(Key(doc));
        }

        // The memories are the entity schemas for storing extra data on views.
        static Schema Memory
        {
            get
            {
                // The schema is looked up first, because a schema with this GUID can be built only
                // once per session.
                Schema existing = Schema.Lookup(MemoryId);
                if (existing != null) return existing;
                SchemaBuilder b = new SchemaBuilder(MemoryId);
                b.SetSchemaName("DalriBexLiveView");
                b.SetReadAccessLevel(AccessLevel.Public);
                b.SetWriteAccessLevel(AccessLevel.Public);
                b.AddSimpleField("Style", typeof(int));
                b.AddSimpleField("CropOn", typeof(bool));
                b.AddSimpleField("CropShown", typeof(bool));
                b.AddSimpleField("Template", typeof(ElementId));
                b.AddSimpleField("Camera", typeof(string));
                b.AddSimpleField("Zoom", typeof(string));
                return b.Finish();
            }
        }

        static Schema RenderMemory
        {
            get
            {
                Schema existing = Schema.Lookup(RenderMemoryId);
                if (existing != null) return existing;
                SchemaBuilder b = new SchemaBuilder(RenderMemoryId);
                b.SetSchemaName("DalriBexLiveViewRender");
                b.SetReadAccessLevel(AccessLevel.Public);
                b.SetWriteAccessLevel(AccessLevel.Public);
                b.AddSimpleField("Settings", typeof(string));
                return b.Finish();
            }
        }

        static Schema CadMemory
        {
            get
            {
                Schema existing = Schema.Lookup(CadMemoryId);
                if (existing != null) return existing;
                SchemaBuilder b = new SchemaBuilder(CadMemoryId);
                b.SetSchemaName("DalriBexLiveViewCad");
                b.SetReadAccessLevel(AccessLevel.Public);
                b.SetWriteAccessLevel(AccessLevel.Public);
                b.AddSimpleField("Categories", typeof(string));
                return b.Finish();
            }
        }

        /// <summary>
        /// A valid Memory entity means Live View is on for the view.
        /// </summary>
        static bool Remembers(View3D view) { return view.GetEntity(Memory).IsValid(); }

        /// <summary>Hides every CAD import's category and the line categories in a view, and takes the lines off the
        /// model categories. What was changed is remembered, so switching back puts exactly that back.</summary>
        static void HideCad(View3D view)
        {
            Document doc = view.Document;
            // Imports without a category are dropped, and Distinct keeps a category shared by
            // several imports from being hidden and listed twice.
            var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<Element>()
                .Select(delegate(Element i) { return i.Category == null ? null : i.Category.Id; })
                .Concat(Linework.Select(delegate(BuiltInCategory c) { Category category = Category.GetCategory(doc, c); return category == null ? null : category.Id; }))
                .Where(delegate(ElementId id) { return id != null; })
                .Distinct().ToList();
            View template = doc.GetElement(view.ViewTemplateId) as View;
            if (template != null)
            {
                // A template that controls the view's import or model visibility would undo the changes: the view is taken off it.
                ICollection<ElementId> kept = template.GetNonControlledTemplateParameterIds();
                // The view stays on its template only when the template leaves both import and
                // model visibility uncontrolled.
                if (!kept.Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_IMPORT))
                    || !kept.Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_MODEL)))
                    view.ViewTemplateId = ElementId.InvalidElementId;
            }
            var hidden = new List<string>();
            // The "o" entries for line overrides go into the same list as the hidden categories,
            // so one string remembers both.
            Keep(() => HideFamilyLines(view, hidden));
            foreach (ElementId category in imports.Where(delegate(ElementId id) { return !view.GetCategoryHidden(id) && view.CanCategoryBeHidden(id); }))
            {
                ElementId c = category;
                Keep(() => { view.SetCategoryHidden(c, true); hidden.Add(c.Value.ToString(CultureInfo.InvariantCulture)); });
            }
            // When nothing changed, no CAD memory is written, and ShowCad later returns early.
            if (hidden.Count == 0) return;
            Entity entity = new Entity(CadMemory);
            entity.Set("Categories", string.Join(" ", hidden));
            view.SetEntity(entity);
            // Entries starting with "o" are line overrides, so they are left out of the count: for
            // "o12 o34 56" the log says 1.
            Log.Info("live view: " + hidden.Count(delegate(string h) { return !h.StartsWith("o"); }) + " CAD and line categories hidden in a 3D view");
        }

        /// <summary>Gives every model category without a projection line pattern override the all-gaps pattern, so
        /// its lines disappear; each one changed is listed as "o" and its id.</summary>
        static void HideFamilyLines(View3D view, List<string> hidden)
        {
            Document doc = view.Document;
            ElementId gaps = AllGaps(doc);
            int count = 0;
            foreach (Category category in doc.Settings.Categories)
            {
                // Only model categories whose graphics this view can override are touched.
                if (category.CategoryType != CategoryType.Model || !view.IsCategoryOverridable(category.Id)) continue;
                OverrideGraphicSettings settings = view.GetCategoryOverrides(category.Id);
                // A category that already has its own projection line pattern is left as it is, so
                // switching back clears only what was set here.
                if (settings.ProjectionLinePatternId != ElementId.InvalidElementId) continue;
                Keep(delegate
                {
                    settings.SetProjectionLinePatternId(gaps);
                    view.SetCategoryOverrides(category.Id, settings);
                    hidden.Add("o" + category.Id.Value.ToString(CultureInfo.InvariantCulture));
                    count++;
                });
            }
            Log.Info("live view: lines of " + count + " model categories hidden in a 3D view");
        }

        /// <summary>Removes the old line filter from every 3D view and the project; a view that is on gets its lines
        /// hidden the current way instead, added to what it remembers.</summary>
        static void DropNoLinesFilter(Document doc)
        {
            ParameterFilterElement filter = NoLinesFilter(doc);
            if (filter == null) return;
            int count = 0;
            foreach (View3D view in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(delegate(View3D v) { return !v.IsTemplate && v.IsFilterApplied(filter.Id); }))
            {
                view.RemoveFilter(filter.Id);
                count++;
                if (IsOn(view))
                {
                    var lines = new List<string>();
                    HideFamilyLines(view, lines);
                    Entity entity = view.GetEntity(CadMemory);
                    // The earlier list is kept and the new "o" entries are added after it.
                    string was = entity.IsValid() ? entity.Get<string>("Categories") : "";
                    entity = new Entity(CadMemory);
                    entity.Set("Categories", string.Join(" ", new string[] { was }.Concat(lines)
                        .Where(delegate(string s) { return !string.IsNullOrEmpty(s); })));
                    view.SetEntity(entity);
                }
            }
            // The filter is deleted only after every view has it removed.
            doc.Delete(filter.Id);
            Log.Info("live view: the line filter left the project (" + count + " views had it)");
        }

        static ParameterFilterElement NoLinesFilter(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .FirstOrDefault(delegate(ParameterFilterElement f) { return f.Name == NoLinesName; });
        }

        /// <summary>The line pattern that is all gaps, made when the project has none.</summary>
        static Autodesk.Revit.DB.ElementId AllGaps(Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.DB.LinePatternElement lp = Autodesk.Revit.DB.LinePatternElement.GetLinePatternElementByName(doc, NoLinesName);
            if (lp != null) return lp.Id;
            System.Exception last = null;
            // Gaps are tried from the largest; an ArgumentException moves on to the next smaller
            // one.
            foreach (double gap in new double[] { 10.0, 1.0, 0.25 }) // feet
            {
                try
                {
                    Autodesk.Revit.DB.LinePattern pattern = new Autodesk.Revit.DB.LinePattern(NoLinesName);
                    pattern.SetSegments(new System.Collections.Generic.List<Autodesk.Revit.DB.LinePatternSegment>
                    {
                        new Autodesk.Revit.DB.LinePatternSegment(Autodesk.Revit.DB.LinePatternSegmentType.Dot, 0.0),
                        new Autodesk.Revit.DB.LinePatternSegment(Autodesk.Revit.DB.LinePatternSegmentType.Space, gap)
                    });
                    Autodesk.Revit.DB.ElementId id = Autodesk.Revit.DB.LinePatternElement.Create(doc, pattern).Id;
                    Log.Info("live view: line pattern with a gap of " + gap + " ft");
                    return id;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException e) { last = e; } // gap too big for this Revit: a smaller one
            }
            // When every gap is refused, the last error goes up; HideCad runs this inside Keep, so
            // the categories are still hidden.
            throw last;
        }

        /// <summary>Puts back what <see cref="HideCad"/> changed in a view.</summary>
        static void ShowCad(View3D view)
        {
            // A view that still carries the old line filter loses it here as well.
            ParameterFilterElement noLines = NoLinesFilter(view.Document);
            if (noLines != null && view.IsFilterApplied(noLines.Id))
                Keep(delegate { view.RemoveFilter(noLines.Id); });

            Entity entity = view.GetEntity(CadMemory);
            if (!entity.IsValid()) return;
            string names = entity.Get<string>("Categories");
            // The memory is deleted before the categories are restored, so a failure partway does
            // not restore them a second time.
            view.DeleteEntity(CadMemory);
            LinePatternElement pattern = LinePatternElement.GetLinePatternElementByName(view.Document, NoLinesName);
            ElementId gaps = pattern == null ? null : pattern.Id;
            foreach (string part in names.Split(' '))
                if (part.StartsWith("o"))
                {
                    ElementId category = new ElementId(long.Parse(part.Substring(1), CultureInfo.InvariantCulture));
                    // A part is skipped when the pattern or the category no longer exists in the
                    // project.
                    if (gaps == null || Category.GetCategory(view.Document, category) == null) continue;
                    OverrideGraphicSettings settings = view.GetCategoryOverrides(category);
                    // A line override is cleared only when it is still the all-gaps pattern, so a
                    // later change of the override is kept.
                    if (settings.ProjectionLinePatternId != gaps) continue;
                    settings.SetProjectionLinePatternId(ElementId.InvalidElementId);
                    Keep(delegate { view.SetCategoryOverrides(category, settings); });
                }
                else
                {
                    ElementId hidden = new ElementId(long.Parse(part, CultureInfo.InvariantCulture));
                    if (Category.GetCategory(view.Document, hidden) != null)
                        Keep(delegate { view.SetCategoryHidden(hidden, false); });
                }
        }

        /// <summary>Points as text: each coordinate round-trippable, separated by spaces.</summary>
        static string Numbers(IEnumerable<XYZ> points)
        {
            // Each point gives three numbers, written with "R" in the invariant culture: (1.5, 0,
            // -2) becomes "1.5 0 -2".
            return string.Join(" ", points.SelectMany(delegate(XYZ p) { return new double[] { p.X, p.Y, p.Z }; })
                .Select(delegate(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }));
        }

        static List<XYZ> Points(string text)
        {
            double[] v = (text ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(delegate(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }).ToArray();
            var points = new List<XYZ>();
            // Numbers left over after the last full group of three are ignored: seven numbers make
            // two points.
            for (int i = 0; i + 2 < v.Length; i += 3) points.Add(new XYZ(v[i], v[i + 1], v[i + 2]));
            return points;
        }

        /// <summary>A view's zoom corners (empty when no open UIView reports them).</summary>
        static IList<XYZ> Corners(View3D view)
        {
            try
            {
                // Only a view open in a window has zoom corners, so a closed view saves an empty
                // zoom and gets none back.
                UIView ui = new UIDocument(view.Document).GetOpenUIViews().FirstOrDefault(delegate(UIView u) { return u.ViewId == view.Id; });
                return ui == null ? new List<XYZ>() : ui.GetZoomCorners().ToList();
            }
            catch (Exception e) { Log.Error("live view: reading the zoom", e); return new List<XYZ>(); }
        }

        static void TurnOn(View3D view)
        {
            // The memory entity is what marks a view as on, so an on view is skipped here; saving
            // again would overwrite the state from before Live View with Live View's own.
            if (Remembers(view)) return; // already on

            // Everything is saved before anything changes, including the template, which may be
            // taken off below.
            Entity entity = new Entity(Memory);
            entity.Set("Style", (int)view.DisplayStyle);
            entity.Set("CropOn", view.CropBoxActive);
            entity.Set("CropShown", view.CropBoxVisible);
            entity.Set("Template", view.ViewTemplateId);
            ViewOrientation3D o = view.GetOrientation();
            entity.Set("Camera", Numbers(new XYZ[] { o.EyePosition, o.UpDirection, o.ForwardDirection }));
            entity.Set("Zoom", Numbers(Corners(view)));
            view.SetEntity(entity);

            Entity rendering = new Entity(RenderMemory);
            rendering.Set("Settings", LiveRender.Remember(view));
            view.SetEntity(rendering);

            // A template that governs the display style would keep the view from changing it: the view is taken off it.
            if (!view.CanModifyDisplayStyle()) view.ViewTemplateId = ElementId.InvalidElementId;
            Keep(delegate { view.CropBoxActive = false; });
            Keep(delegate { view.CropBoxVisible = false; });
            Keep(delegate { HideCad(view); });
            Keep(delegate { LiveRender.UseDefaults(view); });
            // If LiveLook.Want throws, asked stays false and the style is set to Realistic
            // directly.
            bool asked = false;
            Keep(delegate { LiveLook.Want(view); asked = true; });
            if (!asked) Keep(delegate { view.DisplayStyle = DisplayStyle.Realistic; });
            FirstDraw.Expect(null);
            LiveNavigation.HideControlsNow();
            Log.Info("live view: a 3D view turned on");
        }

        static void TurnOff(View3D view)
        {
            LiveWait.Show(view.Id, true);
            Entity entity = view.GetEntity(Memory);
            if (!entity.IsValid()) return;
            DisplayStyle style = (DisplayStyle)entity.Get<int>("Style");
            bool cropOn = entity.Get<bool>("CropOn");
            bool cropShown = entity.Get<bool>("CropShown");
            ElementId template = entity.Get<ElementId>("Template");
            List<XYZ> camera = Points(entity.Get<string>("Camera"));
            List<XYZ> zoom = Points(entity.Get<string>("Zoom"));
            // The memory goes before anything is put back, so a later TurnOn saves the view afresh
            // even when some restore step fails.
            view.DeleteEntity(Memory);

            Keep(delegate { LiveLook.Restore(view); });
            Keep(delegate { ShowCad(view); });
            Entity rendering = view.GetEntity(RenderMemory);
            if (rendering.IsValid())
            {
                string kept = rendering.Get<string>("Settings");
                view.DeleteEntity(RenderMemory);
                Keep(delegate { LiveRender.Restore(view, kept); });
            }
            // A camera needs exactly three points: eye, up and forward, in the order TurnOn saved
            // them.
            if (camera.Count == 3) Keep(delegate { view.SetOrientation(new ViewOrientation3D(camera[0], camera[1], camera[2])); });
            // The zoom window is kept only for a parallel view with two saved corners, and it is
            // handed out once through TakeZoom.
            if (zoom.Count == 2 && !view.IsPerspective) { toZoom = view.Id; zoomLow = zoom[0]; zoomHigh = zoom[1]; }
            // Style, crop and the template go back after camera, CAD and render settings; the
            // template comes last, once the view's own settings are in place.
            Keep(delegate { view.DisplayStyle = style; });
            Keep(delegate { view.CropBoxActive = cropOn; });
            Keep(delegate { view.CropBoxVisible = cropShown; });
            // The old template is put back only while it still exists in the project.
            if (template != ElementId.InvalidElementId && view.Document.GetElement(template) != null)
                Keep(delegate { view.ViewTemplateId = template; });
            FirstDraw.Expect("Restoring this view");
            Log.Info("live view: a 3D view turned off");
        }

        /// <summary>One view setting, on its own, so the ones after it still run when it fails.</summary>
        static void Keep(Action put)
        {
            // A failing setting is logged, and the steps after it still run.
            try { put(); }
            catch (Exception e) { Log.Error("live view: a view setting", e); }
        }

        /// <summary>Adds the shared parameter where it is missing, through a throwaway shared parameter file.</summary>
        static void Ensure(Autodesk.Revit.ApplicationServices.Application app, Document doc)
        {
            SharedParameterElement existing = SharedParameterElement.Lookup(doc, Id);
            // An existing parameter that is already bound needs nothing done.
            if (existing != null && doc.ParameterBindings[existing.GetDefinition()] != null) return;

            // The application's shared parameter file is swapped for a new empty one and put back
            // in the finally block below.
            string previous = app.SharedParametersFilename;
            string folder = Path.Combine(Path.GetTempPath(), "DALRIBEX");
            // A new GUID in the name gives every call its own file.
            string path = Path.Combine(folder, string.Format("shared-parameters-{0:N}.txt", Guid.NewGuid()));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, string.Empty);
            try
            {
                app.SharedParametersFilename = path;
                ExternalDefinitionCreationOptions options = new ExternalDefinitionCreationOptions(Name, SpecTypeId.Boolean.YesNo);
                // The definition takes the fixed Id, so SharedParameterElement.Lookup finds it
                // later.
                options.GUID = Id;
                options.Visible = true;
                options.Description = "Shows this 3D view in Revit's Realistic style, and you walk through it.";
                ExternalDefinition definition = (ExternalDefinition)app.OpenSharedParameterFile().Groups.Create("DalriBex")
                    .Definitions.Create(options);

                CategorySet categories = app.Create.NewCategorySet();
                // The parameter is bound as an instance parameter on the Views category, so every
                // view gets its own value.
                categories.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Views));
                doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories),
                    GroupTypeId.Graphics);
                Log.Info("live view switch: the parameter added to a project");
            }
            finally
            {
                // The parameter now lives in the project, so the throwaway file goes once the previous file is back.
                try { app.SharedParametersFilename = previous ?? ""; } finally
                {
                    try { File.Delete(path); } catch (Exception x) { Log.Info("live view switch: shared parameter file not removed: " + Log.Private(x)); }
                }
            }
        }

        /// <summary>
        /// Sets the active document up: adds and binds the parameter, frees it from the templates that control it,
        /// sets every unset 3D view off, drops the old line filter, and turns on a view waiting for it.
        /// </summary>
        sealed class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                try
                {
                    Document doc = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
                    if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly) return;
                    // The waiting view is taken and cleared first, so a CatchUp during this run
                    // can queue a view again.
                    ElementId wanted = toTurnOn; toTurnOn = null;
                    bool setup = NeedsWork(doc), noLines = NoLinesFilter(doc) != null;
                    // With nothing to do, no transaction is started.
                    if (!setup && !noLines && wanted == null) return;
                    using (Transaction t = new Transaction(doc, "DalriBex Live View setting"))
                    {
                        t.Start();
                        if (setup)
                        {
                            Ensure(app.Application, doc);
                            // After Ensure the parameter exists, so the lookup here gives a value.
                            ElementId bound = SharedParameterElement.Lookup(doc, Id).Id;
                            // A template that controls the parameter would give every view on it the template's setting.
                            foreach (View template in Holding(doc))
                            {
                                ICollection<ElementId> kept = template.GetNonControlledTemplateParameterIds();
                                // Adding the parameter to the uncontrolled ids lets each view keep
                                // its own value.
                                kept.Add(bound); template.SetNonControlledTemplateParameterIds(kept);
                            }
                            int unset = 0;
                            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                            {
                                // Setting 0 gives an unset view an explicit off.
                                if (Unset((View3D)e, out Parameter p)) { p.Set(0); unset++; }
                            }
                            Log.Info("live view switch: the setting added (" + unset + " 3D views off)");
                        }
                        if (noLines) Keep(delegate { DropNoLinesFilter(doc); });
                        if (wanted != null)
                        {
                            View3D turned = doc.GetElement(wanted) as View3D;
                            // The view is turned on only when it still exists and is still ticked.
                            if (turned != null && IsOn(turned)) TurnOn(turned);
                        }
                        t.Commit();
                    }
                    // Watch runs after the commit, once the parameter exists.
                    Watch(doc);
                    LiveNavigation.SwitchChanged();
                }
                catch (Exception e) { Log.Error("live view switch", e); }
            }

            public string GetName() { return "DalriBex Live View switch"; }
        }

        /// <summary>A 3D view's ticked setting turned some way: Realistic and the crop off, or as it was.</summary>
        sealed class Ticked : IUpdater
        {
            readonly UpdaterId id;

            /// <summary>
            /// The updater's GUID is fixed, so its id is the same in every session.
            /// </summary>
            public Ticked(AddInId addIn) { id = new UpdaterId(addIn, new Guid("8e2c47d1-93a6-4b0f-a1d5-7c6e0f2b9a34")); }

            public void Execute(UpdaterData data)
            {
                try
                {
                    Document doc = data.GetDocument();
                    foreach (ElementId eid in data.GetModifiedElementIds())
                    {
                        View3D view = doc.GetElement(eid) as View3D;
                        if (view == null || view.IsTemplate) continue;
                        // Off is always applied, but a view is turned on only while the ribbon
                        // switch is enabled.
                        if (!IsOn(view)) TurnOff(view);
                        else if (Enabled) TurnOn(view);
                    }
                    LiveNavigation.SwitchChanged();
                }
                catch (Exception e) { Log.Error("live view switch: tick", e); }
            }

            public UpdaterId GetUpdaterId() { return id; }
            public ChangePriority GetChangePriority() { return ChangePriority.Views; }
            public string GetUpdaterName() { return "DalriBex Live View tick"; }
            public string GetAdditionalInformation()
            {
                return "Shows a 3D view Realistic when its DalriBex Live View setting is ticked.";
            }
        }

        /// <summary>A new 3D view starts with Live View off: it drops any memory a duplicate carried over, and its
        /// parameter is laid false.</summary>
        sealed class NewViewsOff : IUpdater
        {
            readonly UpdaterId id;

            public NewViewsOff(AddInId addIn) { id = new UpdaterId(addIn, new Guid("3f6b2a91-0d4e-4c8a-9b57-e1c2d4a6f803")); }

            public void Execute(UpdaterData data)
            {
                try
                {
                    Document doc = data.GetDocument();
                    foreach (ElementId eid in data.GetAddedElementIds())
                    {
                        View3D view = doc.GetElement(eid) as View3D;
                        if (view == null || view.IsTemplate) continue;
                        // A duplicated view can carry all three memory entities from its source,
                        // so each one is deleted and the copy starts off.
                        if (Remembers(view)) view.DeleteEntity(Memory);
                        if (view.GetEntity(RenderMemory).IsValid()) view.DeleteEntity(RenderMemory);
                        if (view.GetEntity(CadMemory).IsValid()) view.DeleteEntity(CadMemory);
                        Parameter p = view.get_Parameter(Id);
                        // The parameter is set to 0 when it is unset or holds anything other than
                        // 0.
                        if (p != null && !p.IsReadOnly && (!p.HasValue || p.AsInteger() != 0)) p.Set(0);
                    }
                }
                catch (Exception e) { Log.Error("live view switch: new view", e); }
            }

            public UpdaterId GetUpdaterId() { return id; }
            public ChangePriority GetChangePriority() { return ChangePriority.Views; }
            public string GetUpdaterName() { return "DalriBex Live View for new views"; }
            public string GetAdditionalInformation()
            {
                return "New 3D views start with DalriBex Live View off.";
            }
        }
    }
}
