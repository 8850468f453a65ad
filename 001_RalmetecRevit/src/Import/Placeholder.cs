using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Ralmetec.Revit.Import;

/// <summary>Builds placeholder geometry in a family document from a native plan: forms, 2D linework
/// in the plan and elevation views, masking regions and reference planes.</summary>
static class Placeholder
{
    /// <summary>
    /// Returns the ids of every element built for all parts. A part whose build throws adds
    /// nothing, gets a note with its layer, kind, triangle count and message, and is tallied as
    /// "failed", so the summary reads like "3 extrusion, 2 3 views, 1 failed".
    /// </summary>
    public static List<ElementId> Add(Document fam, NativePlan plan, Transform toOrigin, List<string> notes)
    {
        var form = new List<ElementId>();
        var skipped = new Dictionary<string, int>();
        foreach (var part in plan.Parts)
        {
            string kind;
            // No material is passed, so free-form solids are created with an invalid material id.
            try { form.AddRange(BuildPart(fam, part, toOrigin, ElementId.InvalidElementId, out kind).Select(e => e.Id)); }
            catch (Exception e) { kind = "failed"; notes.Add($"{part.Layer} ({part.Kind}, {part.Triangles} tris): {e.Message}"); }
            skipped[kind] = skipped.TryGetValue(kind, out var count) ? count + 1 : 1;
        }
        notes.Add("placeholder: " + string.Join(", ", skipped.Select(m => $"{m.Value} {m.Key}")));
        return form;
    }

    /// <summary>Exports the hidden-line view of the forms in each drawing view, deletes the forms and
    /// redraws the exported lines as symbolic curves.</summary>
    public static void Linework(Document fam, ICollection<ElementId> forms, NativePlan native, Transform toOrigin, List<string> notes)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // one hidden-line export per view, annotation objects excluded
        var exported = new List<(View View, XYZ Normal, List<List<XYZ>> Polylines)>();
        // A set gives constant-time lookups, since the export context checks every element it
        // enters.
        var wanted = new HashSet<ElementId>(forms);
        foreach (var (view, normal) in DrawingViews(fam))
        {
            // A fresh context per view keeps each view's polylines separate.
            var visible = new VisibleLines(wanted);
            using (var ce = new CustomExporter(fam, visible) { IncludeGeometricObjects = true, ShouldStopOnError = false,
                Export2DIncludingAnnotationObjects = false, Export2DForceDisplayStyle = DisplayStyle.HLR })
                ce.Export(view);
            // Only coordinates are kept, so the forms can be deleted afterwards; exporting needs
            // them to still exist, which is why export comes before the transaction.
            exported.Add((view, normal, visible.Polylines));
        }
        notes.Add($"hidden line export {sw.Elapsed.TotalSeconds:0.0}s");
        // The dump is written before the transaction, so it exists even if drawing later fails.
        WriteDebug(exported);
        sw.Restart();

        using var tx = new Transaction(fam, "Placeholder linework");
        tx.Start();
        var fho = tx.GetFailureHandlingOptions();
        // Without this preprocessor, warnings raised by the many new curves could interrupt the
        // commit.
        fho.SetFailuresPreprocessor(new QuietWarnings());
        tx.SetFailureHandlingOptions(fho);
        // Deleting inside the same transaction as the new lines means an exception before Commit
        // disposes the transaction uncommitted and the forms stay.
        fam.Delete(forms);
        foreach (var (view, normal, lines) in exported)
            Draw(fam, view, normal, lines, native, toOrigin, notes);
        notes.Add($"line creation {sw.Elapsed.TotalSeconds:0.0}s");
        sw.Restart();
        tx.Commit();
        notes.Add($"commit {sw.Elapsed.TotalSeconds:0.0}s");
    }

    /// <summary>Draws the plan's own 2D drawing, per view axis, into the drawing views; false when
    /// the plan has none.</summary>
    public static bool Drawing(Document fam, NativePlan native, Transform toOrigin, List<string> notes, Action stopHere = null)
    {
        // False tells the caller the plan carries no drawing of its own.
        if (native.Drawing == null || native.Drawing.Count == 0) return false;
        foreach (var (view, normal) in DrawingViews(fam))
        {
            // Called once before each view when given.
            if (stopHere != null) stopHere();
            // Views whose axis key ("Z", "Y" or "X") has no drawing are skipped.
            if (!native.Drawing.TryGetValue(Axis(normal), out var drawing)) continue;
            // Plan points go through toOrigin like the forms, so they share the space Draw
            // projects from.
            Draw(fam, view, normal, drawing.Select(l => l.Select(p => toOrigin.OfPoint(Point(p))).ToList()).ToList(), native, toOrigin, notes);
        }
        return true;
    }

    /// <summary>
    /// Pairs the first non-template floor plan with Z, the first elevation facing -Y with Y and the
    /// first facing -X with X; a missing view is left out, so the list holds zero to three entries.
    /// The paired axis is the projection normal, not the view direction.
    /// </summary>
    private static List<(View View, XYZ Normal)> DrawingViews(Document fam)
    {
        var list = new List<(View View, XYZ Normal)>();
        // the top view looks down -Z to the XY rectangle; the Front elevation looks along +Y (seen from -Y), Left along +X
        var plan = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
        if (plan != null) list.Add((plan, XYZ.BasisZ));
        var sections = new FilteredElementCollector(fam).OfClass(typeof(ViewSection)).Cast<View>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation).ToList();
        var front = sections.FirstOrDefault(v => v.ViewDirection.Y < -0.9);
        var left = sections.FirstOrDefault(v => v.ViewDirection.X < -0.9);
        if (front != null) list.Add((front, XYZ.BasisY));
        if (left != null) list.Add((left, XYZ.BasisX));
        return list;
    }

    /// <summary>
    /// Any normal that is neither Z nor Y is treated as X.
    /// </summary>
    private static string Axis(XYZ normal) => normal.IsAlmostEqualTo(XYZ.BasisZ) ? "Z" : normal.IsAlmostEqualTo(XYZ.BasisY) ? "Y" : "X";

    private static void Draw(Document fam, View view, XYZ normal, List<List<XYZ>> lines, NativePlan native, Transform toOrigin, List<string> notes)
    {
        // The in-plane axes: Z gives (X, Y), Y gives (X, Z), X gives (Y, Z). A point (2, 5, 7) in
        // the front view becomes (2, 7) and At maps it back to (2, 0, 7).
        var u = normal.IsAlmostEqualTo(XYZ.BasisX) ? XYZ.BasisY : XYZ.BasisX;
        var v = normal.IsAlmostEqualTo(XYZ.BasisZ) ? XYZ.BasisY : XYZ.BasisZ;
        XYZ At(CleanLines.Point p) => u * p.X + v * p.Y;
        // All strokes go on one sketch plane through the origin, so the depth coordinate along the
        // normal is dropped.
        var sketch = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(normal, XYZ.Zero));
        // project into the view plane and clean the strokes
        var ex = lines.Select(l => l.Select(p => new CleanLines.Point(p.DotProduct(u), p.DotProduct(v))).ToList()).ToList();
        // Strokes come back in view-plane coordinates with ends A and B, plus a point M on the arc
        // when IsArc is set.
        var strokes = CleanLines.Clean(ex);
        // The mask is built before the strokes; its status string ends up in this view's note.
        var mask = Mask(fam, sketch, native, toOrigin, normal);
        // only straight lines of some length become dimension references; arcs do not
        int drawn = 0, arcs = 0, picked = 0;
        foreach (var s in strokes)
        {
            Curve curve;
            try
            {
                curve = s.IsArc
                    ? Arc.Create(At(s.A), At(s.B), At(s.M))
                    : Line.CreateBound(At(s.A), At(s.B));
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }    // degenerate: too short, or three collinear points
            var l = fam.FamilyCreate.NewSymbolicCurve(curve, sketch);
            l.IsDrawnInForeground = true;
            drawn++;
            if (s.IsArc) arcs++;
            else if (curve.Length >= 0.25) { l.ReferenceType = ReferenceType.LINEAR; picked++; }
        }
        notes.Add($"{view.Name}: {lines.Count} lines drawn as {drawn} strokes ({arcs} arcs, {picked} dimensionable lines), {mask}");
    }

    /// <summary>The plan's mask loops for the view axis, projected into the view plane and drawn as a
    /// masking region with the first valid line style of the matching category.</summary>
    private static string Mask(Document fam, SketchPlane sketch, NativePlan native, Transform toOrigin, XYZ normal)
    {
        // With normal Z, (1, 2, 3) becomes (1, 2, 0).
        XYZ P(double[] p) { var w = toOrigin.OfPoint(Point(p)); return w - normal * w.DotProduct(normal); }  // onto the plane, lengths unchanged
        // A missing mask map, a missing axis key or an empty loop list all give "no mask".
        if (native.Masks == null || !native.Masks.TryGetValue(Axis(normal), out var loops) || loops.Count == 0) return "no mask";
        try
        {
            var arr = new List<CurveLoop>();
            foreach (var loop in loops)
            {
                var crv = new CurveLoop();
                foreach (var c in loop.Curves)
                    crv.Append(c.Kind == "arc" ? Arc.Create(P(c.Points[0]), P(c.Points[2]), P(c.Points[1])) : Line.CreateBound(P(c.Points[0]), P(c.Points[c.Points.Length - 1])));
                arr.Add(crv);
            }
            // Any failure here, such as an open loop or a degenerate curve, is caught and reported
            // with only the first sentence of its message.
            var region = FilledRegion.CreateMaskingRegion(fam, sketch, arr);
            var style = FilledRegion.GetValidLineStyleIdsForFilledRegion(fam).FirstOrDefault(id => fam.GetElement(id) is GraphicsStyle gs && gs.GraphicsStyleCategory?.Id.Value == -2000064);
            // FirstOrDefault yields null when no style matches, hence the null check; the region
            // then keeps its default line style.
            if (style != null && style != ElementId.InvalidElementId) region.SetLineStyleId(style);
            return $"mask of {arr.Count} loops";
        }
        catch (Exception ex) { return "no mask (" + ex.Message.Split('.')[0] + ")"; }
    }

    /// <summary>Dumps the raw exported polylines per view as JSON for debugging.</summary>
    private static void WriteDebug(List<(View View, XYZ Normal, List<List<XYZ>> Polylines)> drawn)
    {
        // Returns without writing when given null.
        if (drawn == null) return;
        try
        {
            // Points are rounded to five decimals; duplicate view names would make ToDictionary
            // throw, which is only logged.
            var json = drawn.ToDictionary(d => d.View.Name, d => d.Polylines.Select(l => l.Select(p => new[] { Math.Round(p.X, 5), Math.Round(p.Y, 5), Math.Round(p.Z, 5) }).ToList()).ToList());
            // The file is overwritten on each run.
            File.WriteAllText(Path.Combine(Log.Dir, "last-linework.json"), JsonSerializer.Serialize(json));
        }
        catch (Exception e) { Log.Error("linework debug dump failed", e); }
    }

    /// <summary>Collects the 2D line segments the exporter emits for the wanted elements; linked
    /// models are skipped.</summary>
    private sealed class VisibleLines : IExportContext2D
    {
        private readonly HashSet<ElementId> wanted;
        /// <summary>
        /// Set on entering an element and cleared on leaving it, so segments are recorded only
        /// inside wanted elements.
        /// </summary>
        private bool active; // inside one of the wanted elements

        public readonly List<List<XYZ>> Polylines = new List<List<XYZ>>();

        public VisibleLines(HashSet<ElementId> wanted) { this.wanted = wanted; }
        /// <summary>
        /// Unwanted elements are skipped entirely, so the exporter produces no segments for them.
        /// </summary>
        public RenderNodeAction OnElementBegin2D(ElementNode node) { active = wanted.Contains(node.ElementId); return active ? RenderNodeAction.Proceed : RenderNodeAction.Skip; }
        public void OnElementEnd2D(ElementNode node) { active = false; }
        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) { return RenderNodeAction.Proceed; }
        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) { return RenderNodeAction.Proceed; }
        public RenderNodeAction OnCurve(CurveNode node) { return RenderNodeAction.Proceed; }
        public RenderNodeAction OnPolyline(PolylineNode node) { return RenderNodeAction.Proceed; }
        /// <summary>
        /// Each single segment becomes its own two-point polyline.
        /// </summary>
        public void OnLineSegment(LineSegment segment) { if (active) Polylines.Add(new List<XYZ> { segment.StartPoint, segment.EndPoint }); }
        public void OnPolylineSegments(PolylineSegments segments) { if (active) Polylines.Add(segments.GetVertices().ToList()); }
        public void OnText(TextNode node) { }
        public bool Start() { return true; }
        public void Finish() { }
        public bool IsCanceled() { return false; }
        public RenderNodeAction OnViewBegin(ViewNode node) { return RenderNodeAction.Proceed; }
        public void OnViewEnd(ElementId elementId) { }
        public RenderNodeAction OnElementBegin(ElementId elementId) { return RenderNodeAction.Proceed; }
        public void OnElementEnd(ElementId elementId) { }
        public RenderNodeAction OnInstanceBegin(InstanceNode node) { return RenderNodeAction.Proceed; }
        public void OnInstanceEnd(InstanceNode node) { }
        /// <summary>
        /// Linked models are never traversed.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node) { return RenderNodeAction.Skip; }
        public void OnLinkEnd(LinkNode node) { }
        public RenderNodeAction OnFaceBegin(FaceNode node) { return RenderNodeAction.Proceed; }
        public void OnFaceEnd(FaceNode node) { }
        public void OnRPC(RPCNode node) { }
        public void OnLight(LightNode node) { }
        public void OnMaterial(MaterialNode node) { }
        public void OnPolymesh(PolymeshTopology node) { }
    }

    /// <summary>
    /// Deletes every warning; errors that offer a resolution are resolved and ProceedWithCommit
    /// makes Revit run failure processing again, while errors without one are left to default
    /// handling via Continue.
    /// </summary>
    public sealed class QuietWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool resolved = false;
            foreach (var fail in accessor.GetFailureMessages())
            {
                if (fail.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(fail);
                else if (fail.HasResolutions()) { accessor.ResolveFailure(fail); resolved = true; }
            }
            return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }

    /// <summary>A placeholder form per mesh part: a single solid becomes a family extrusion where
    /// possible; otherwise each view's extrusion is intersected into one free-form element.</summary>
    private static List<Element> BuildPart(Document fam, NativePart part, Transform t, ElementId material, out string kind)
    {
        // A part with no solids yields "none" and no elements.
        if (part.Solids.Count == 0) { kind = "none"; return new List<Element>(); }
        // A single solid is tried as a native family extrusion first, falling back to the
        // free-form path when that fails.
        if (part.Solids.Count == 1)
        {
            var ex = TryExtrusion(fam, part.Solids[0], t);
            if (ex != null) { kind = "extrusion"; return new List<Element> { ex }; }
        }
        // Solids get the given material and no graphics style.
        var options = new SolidOptions(material, ElementId.InvalidElementId);
        Solid result = null; int built = 0; string stop = null;
        foreach (var solid in part.Solids)
        {
            // Extrude throws when both attempts fail; that is not caught here, so Add reports the
            // whole part as failed.
            var next = Extrude(solid, t, options);
            // The first solid seeds the intersection.
            if (result == null) { result = next; built = 1; continue; }
            // coincident faces can make the boolean fail or come out empty: retry with the piece
            // scaled slightly about its own centroid
            foreach (var scale in new[] { 1.0, 1.02, 1.05 })
                try
                {
                    var c = next.ComputeCentroid();
                    var t0 = Transform.CreateTranslation(c);
                    var ts = Transform.Identity; ts = ts.ScaleBasis(scale);
                    var t2 = Transform.CreateTranslation(c * -1.0);
                    // The product translates by -c, scales, then translates back: with centroid
                    // (1, 0, 0) and scale 1.02, the point (2, 0, 0) moves to (2.02, 0, 0).
                    var m = scale == 1.0 ? next : SolidUtils.CreateTransformed(next, t0.Multiply(ts).Multiply(t2));
                    var fused = BooleanOperationsUtils.ExecuteBooleanOperation(result, m, BooleanOperationsType.Intersect);
                    // A result of 1e-9 cubic feet or less counts as empty and the next scale is
                    // tried.
                    if (fused != null && fused.Volume > 1e-9) { result = fused; built++; stop = null; break; }
                    stop = "empty intersection";
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e) { stop = e.Message.Split('.')[0]; }
        }
        // views that could not be intersected are left out and reported in the kind
        kind = built == part.Solids.Count ? $"{built} views" : $"{built} of {part.Solids.Count} views ({stop})";
        // With three solids of which two intersected, kind reads "2 of 3 views (empty
        // intersection)".
        return new List<Element> { FreeFormElement.Create(fam, result) };
    }

    private static Extrusion TryExtrusion(Document fam, NativeSolid solid, Transform t)
    {
        // The extrusion runs along the solid's own direction, which is also the sketch plane
        // normal.
        var dir = new XYZ(solid.Direction[0], solid.Direction[1], solid.Direction[2]);
        // try the loops as given, then with closed splines split in halves
        foreach (var halves in new[] { false, true })
        {
            try
            {
                var loops = new CurveArrArray();
                foreach (var loop in solid.Loops)
                {
                    var arr = new CurveArray();
                    foreach (var c in Curves(loop, t, halves)) arr.Append(c);
                    loops.Append(arr);
                }
                // The sketch plane passes through the first point of the first loop, so the depth
                // is measured from there along dir.
                var first = t.OfPoint(Point(solid.Loops[0].Curves[0].Points[0]));
                var plane = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(dir, first));
                // The first argument makes it a solid extrusion rather than a void.
                return fam.FamilyCreate.NewExtrusion(true, loops, plane, solid.Depth);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            catch (ArgumentException) { }
        }
        // Null only after both attempts throw a Revit ApplicationException or an
        // ArgumentException; other exceptions propagate.
        return null;
    }

    private static Solid Extrude(NativeSolid part, Transform t, SolidOptions options)
    {
        var dir = new XYZ(part.Direction[0], part.Direction[1], part.Direction[2]);
        Exception last = null;
        // Both loop forms are tried; the last exception's message is carried into the thrown one.
        foreach (var halves in new[] { false, true }) try
        {
            var loops = part.Loops.Select(l => CurveLoop.Create(Curves(l, t, halves))).ToList();
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, dir, part.Depth, options);
        }
        catch (Exception e) { last = e; }
        throw new InvalidOperationException("extrusion failed: " + (last?.Message));
    }

    /// <summary>Builds the Revit curves of a native loop; closed splines are split in two halves
    /// when <paramref name="halves"/> is set.</summary>
    private static List<Curve> Curves(NativeLoop loop, Transform t, bool halves)
    {
        var curves = new List<Curve>();
        foreach (var c in loop.Curves)
        {
            var p = c.Points.Select(q => t.OfPoint(Point(q))).ToList();
            switch (c.Kind)
            {
                // Only the first two points are used.
                case "line": curves.Add(Line.CreateBound(p[0], p[1])); break;
                case "arc": curves.Add(Arc.Create(p[0], p[2], p[1])); break;  // points are start, middle, end
                case "spline":
                    // two points make a line
                    curves.Add(p.Count == 2 ? Line.CreateBound(p[0], p[1]) : HermiteSpline.Create(p, false));
                    break;
                default:
                    // Any other kind is a closed spline through all points. Split in halves, six
                    // points give mid 3, a first half through points 0 to 3 and a second through
                    // 3, 4, 5 and back to 0, so the halves share their ends and the loop stays
                    // closed.
                    if (!halves) { curves.Add(HermiteSpline.Create(p, true)); break; }
                    var mid = p.Count / 2;
                    curves.Add(HermiteSpline.Create(p.Take(mid + 1).ToList(), false));
                    curves.Add(HermiteSpline.Create(p.Skip(mid).Concat(new[] { p[0] }).ToList(), false));
                    break;
            }
        }
        return curves;
    }

    /// <summary>
    /// Reads the first three entries as X, Y, Z.
    /// </summary>
    private static XYZ Point(double[] p) { return new XYZ(p[0], p[1], p[2]); }
    #region filtered placeholders
    public static void ReferencePlanes(Document fam, XYZ min, XYZ max, List<string> notes)
    {
        // one reference plane per side of the bounding box, extended by a margin and tagged with
        // its family reference type
        var plan = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
        // Prefers a section view named "Front", otherwise the first non-template one.
        var front = new FilteredElementCollector(fam).OfClass(typeof(ViewSection)).Cast<View>().Where(v => !v.IsTemplate)
            .OrderBy(v => v.Name == "Front" ? 0 : 1).FirstOrDefault();
        // The margin is 15% of the box diagonal but at least 0.5 ft: a 10 ft diagonal gives 1.5, a
        // 2 ft diagonal gives 0.5.
        double gap = Math.Max(0.5, (max - min).GetLength() * 0.15);
        var made = new List<string>();
        if (plan != null)
        {
            // Plan planes are vertical, cut along Z; each runs from its bubble end to its free end
            // across the margin-extended box.
            Plane("Left", new XYZ(min.X, max.Y + gap, 0), new XYZ(min.X, min.Y - gap, 0), XYZ.BasisZ, plan, FamilyInstanceReferenceType.Left);
            Plane("Right", new XYZ(max.X, min.Y - gap, 0), new XYZ(max.X, max.Y + gap, 0), XYZ.BasisZ, plan, FamilyInstanceReferenceType.Right);
            Plane("Front", new XYZ(min.X - gap, min.Y, 0), new XYZ(max.X + gap, min.Y, 0), XYZ.BasisZ, plan, FamilyInstanceReferenceType.Front);
            Plane("Back", new XYZ(max.X + gap, max.Y, 0), new XYZ(min.X - gap, max.Y, 0), XYZ.BasisZ, plan, FamilyInstanceReferenceType.Back);
        }
        if (front != null)
        {
            // Top and bottom are horizontal planes drawn in the front view, cut along Y.
            Plane("Top", new XYZ(min.X - gap, 0, max.Z), new XYZ(max.X + gap, 0, max.Z), XYZ.BasisY, front, FamilyInstanceReferenceType.Top);
            Plane("Bottom", new XYZ(min.X - gap, 0, min.Z), new XYZ(max.X + gap, 0, min.Z), XYZ.BasisY, front, FamilyInstanceReferenceType.Bottom);
        }
        // Lists only planes that were made; each failure has already been noted on its own.
        notes.Add("reference planes: " + string.Join(", ", made));

        void Plane(string name, XYZ bubble, XYZ free, XYZ cut, View view, FamilyInstanceReferenceType type)
        {
            try
            {
                var rp = fam.FamilyCreate.NewReferencePlane(bubble, free, cut, view);
                // A rejected name is retried with " (model)" appended; if that also throws, the
                // outer catch notes it.
                try { rp.Name = name; } catch (Autodesk.Revit.Exceptions.ArgumentException) { rp.Name = name + " (model)"; }
                // Sets the plane's family reference type from the enum's integer value, when the
                // parameter exists.
                rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME)?.Set((int)type);
                made.Add(name);
            }
            catch (Exception e) { notes.Add($"reference plane {name}: {e.Message}"); }
        }
    }
    #endregion
}
