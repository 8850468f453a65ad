using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Writes the model family: the mesh through Revit's own OBJ importer, each layer a material with a
    /// prism appearance and its texture, a material parameter per layer, size parameters, and the plans
    /// drawn or placeholders added where a plan is given.
    /// </summary>
    static class ModelFamilyBuilder
    {
        /// <summary>The " (n)" suffix of a copied name, which must not read as a new name.</summary>
        static readonly Regex copySuffix = new Regex(@"\s\(\d+\)$");

        // ---------------------------------------------------------------------------------------

        /// <summary>What the builder saw and made, for the job's own record.</summary>
        public sealed class Result
        {
            /// <summary>
            /// Layer names, in the order their materials were first met in the mesh.
            /// </summary>
            public List<string> Layers { get; set; } = new List<string>();
            /// <summary>
            /// Layer name to the material name it was given.
            /// </summary>
            public Dictionary<string, string> Materials { get; set; } = new Dictionary<string, string>();
            public List<string> Notes { get; set; } = new List<string>();
            /// <summary>
            /// Keyed by the final material name.
            /// </summary>
            public Dictionary<string, Look> Looks { get; set; } = new Dictionary<string, Look>();
            public string FamilyPath { get; set; }
            public string ModelName { get; set; }
            public double Height { get; set; }

        }

        /// <summary>
        /// The finish a material was given, kept so the job's record can name it and a test can read it
        /// back without opening Revit's appearance editor.
        /// </summary>
        public sealed class Look
        {
            /// <summary>
            /// The copied texture in textureDir. Null where the layer has none, or where the copy
            /// failed and no earlier copy was there.
            /// </summary>
            public string Texture { get; set; }
            /// <summary>The cutout image, where the layer has one.</summary>
            public string Cutout { get; set; }
            /// <summary>The layer's diffuse colour.</summary>
            public float[] Diffuse { get; set; }
            /// <summary>The layer's roughness, where it names one.</summary>
            public float? Roughness { get; set; }
            /// <summary>The texture repeat in inches, twelve where the layer names none.</summary>
            public double TileU { get; set; }
            /// <summary>
            /// TileU and TileV hold the repeat actually given to the appearance, so they are twelve
            /// whenever the UVs are not in feet.
            /// </summary>
            public double TileV { get; set; }
            /// <summary>The slot information written onto the material.</summary>
            public SlotInfo Slot { get; set; }
        }



        // ---------------------------------------------------------------------------------------

        public static Result Build(Autodesk.Revit.ApplicationServices.Application app, ConvertedModel model,
            NativePlan plan, string modelName, string template, string familyPath, string textureDir,
            Action<double, double, string> progress = null, Action stopHere = null)
        {
            // Building needs a licence or the free trial.
            if (!Account.Session.Licensed)
                throw new ImportFailure("Sign in to DalriBex with a licence or the free trial first.");

            var result = new Result { FamilyPath = familyPath, ModelName = modelName };
            string objDir = Path.GetDirectoryName(model.Obj);
            // Materials with no triangles are dropped first, so layerNames and layerOf index this
            // filtered list, not model.Materials.
            var materials = model.Materials.Where(m => m.Triangles > 0).ToList();
            var layerNames = Naming.LayerNames(materials.Select(l => l.Name).ToList());
            var layerOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Keyed by the OBJ material name, case-insensitively. If two materials share a name,
            // the later index wins.
            for (int i = 0; i < materials.Count; i++) layerOf[materials[i].ObjName] = i;
            var placeholders = new List<ElementId>();
            Transform toModel = Transform.Identity;
            Directory.CreateDirectory(textureDir);

            var phases = new List<string>();
            var clock = Stopwatch.StartNew();
            // Each phase records the time since the previous one and restarts the clock. Example:
            // "template 1.2s".
            void phase(string name) { phases.Add($"{name} {clock.Elapsed.TotalSeconds:0.0}s"); clock.Restart(); }
            var fam = app.NewFamilyDocument(template);
            phase("template");
            if (progress != null) progress(0.05, 0.45, "Reading the mesh into Revit.");
            try
            {
                using (var trans = new Transaction(fam, "Build model family"))
                {
                    trans.Start();
                    // Warnings raised while building are kept quiet.
                    var fh = trans.GetFailureHandlingOptions();
                    fh.SetFailuresPreprocessor(new Placeholder.QuietWarnings());
                    trans.SetFailureHandlingOptions(fh);
                    var options = new OBJImportOptions { Placement = ImportPlacement.Origin, ThisViewOnly = false };
                    options.SetDefaultLengthUnit(UnitTypeId.Feet);
                    // Imports go into the first non-template plan view. First throws if the
                    // template has none.
                    var planView = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>()
                        .First(v => !v.IsTemplate);
                    // The mesh split into parts where it can be; otherwise the whole file is imported.
                    var parts = LayerParts.Split(model.Obj, materials, layerNames);
                    // Split returns null when the mesh cannot be split. The whole OBJ is then
                    // imported, and no Show list goes to AddSwitch.
                    var objs = parts?.Select(p => p.Obj).ToList() ?? new List<string> { model.Obj };
                    var imports = objs.Select(file => (ImportInstance)fam.GetElement(fam.Import(file, options, planView)))
                        .ToList();
                    // Unpinned ahead of the move that centres them below.
                    foreach (var import in imports) import.Pinned = false;
                    var meshes = imports.SelectMany(import => import.get_Geometry(new Options())
                        .OfType<GeometryInstance>()).SelectMany(g => g.GetSymbolGeometry()).OfType<Mesh>().ToList();
                    // Checked here so the extents below never take Min or Max of an empty list.
                    if (meshes.Count == 0)
                        throw new System.IO.InvalidDataException("Revit's translator returned no mesh geometry");
                    phase("obj import");

                    if (progress != null) progress(0.45, 0.7, "Building the family.");
                    var plain = objs.Select(file => TextureLock.ImportPlain(app, fam, template, file, options)).ToList();
                    phase("plain import");
                    if (progress != null) progress(0.7, 0.8, "Making the materials.");
                    var manager = fam.FamilyManager;
                    // FamilyManager.Set needs a current type, so a template without one gets a
                    // type named after the model.
                    if (manager.CurrentType == null) manager.NewType(modelName);
                    var materialParam = new HashSet<ElementId>();
                    foreach (var mesh in meshes)
                    {
                        var m = fam.GetElement(mesh.MaterialElementId) as Material;
                        // Many meshes share one material. The id set keeps each material to one
                        // pass, and the material has been renamed after that pass, so it would no
                        // longer match its layer.
                        if (m == null || !materialParam.Add(m.Id)) continue;
                        // Revit names a repeated import material with a " (n)" suffix. Example:
                        // "Wood (2)" is looked up as "Wood".
                        if (!layerOf.TryGetValue(copySuffix.Replace(m.Name, ""), out int li))
                        { result.Notes.Add($"mesh material '{m.Name}' matches no layer"); continue; }
                        var layer = materials[li];
                        string layerName = layerNames[li];

                        string art = null;
                        if (layer.Texture != null)
                        {
                            art = Path.Combine(textureDir, layer.Texture);
                            try { File.Copy(Path.Combine(objDir, layer.Texture), art, true); }
                            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                                      e is NotSupportedException || e is ArgumentException)
                            {
                                Log.Error($"texture of layer '{layerName}'", e);
                                // A failed copy keeps an earlier copy if one is there. Otherwise
                                // the material gets no texture.
                                if (File.Exists(art)) result.Notes.Add($"{layerName}: texture {layer.Texture} kept as it was");
                                else { result.Notes.Add($"{layerName}: texture {layer.Texture} left out"); art = null; }
                            }
                        }
                        // The repeat is the layer's where the UVs are in feet, twelve inches otherwise.
                        var cut = Cutouts.For(layer, objDir, art, textureDir);
                        if (cut != null) result.Notes.Add($"{layerName}: cutout {Path.GetFileName(cut)}");
                        m.Name = Naming.Clean(modelName + " " + layerName);
                        // When the UVs are not in feet, the layer's repeat is ignored and twelve
                        // inches is used.
                        double u = model.UvFeet ? layer.RepeatInchesU ?? 12 : 12;
                        double v = model.UvFeet ? layer.RepeatInchesV ?? 12 : 12;
                        m.AppearanceAssetId = Appearance.CreatePrism(fam, app, m.Name, art,
                            layer.Diffuse, layer.Roughness, u, v, cut).Id;
                        // Shaded views show the render appearance.
                        m.UseRenderAppearanceForShading = true;
                        // Diffuse runs 0 to 1, and the cast truncates: 0.5 gives 127. A textured
                        // layer keeps its default colour.
                        if (layer.Diffuse != null && layer.Texture == null)
                            m.Color = new global::Autodesk.Revit.DB.Color((byte)(layer.Diffuse[0] * 255),
                                (byte)(layer.Diffuse[1] * 255), (byte)(layer.Diffuse[2] * 255));

                        // The model, layer and original name are written onto the material, with the
                        // layer's repeat in inches — twelve where it names none.
                        var slot = new SlotInfo
                        {
                            Model = modelName,
                            Layer = layerName,
                            Original = m.Name,
                            RepeatU = layer.RepeatInchesU ?? 12,
                            RepeatV = layer.RepeatInchesV ?? 12,
                        };
                        slot.Write(m);
                        result.Looks[m.Name] = new Look
                        {
                            Texture = art, Cutout = cut, Diffuse = layer.Diffuse, Roughness = layer.Roughness,
                            TileU = u, TileV = v, Slot = slot,
                        };

                        // An instance material parameter named after the layer, set to this
                        // material.
                        var p = manager.AddParameter(layerName, GroupTypeId.Materials,
                            SpecTypeId.Reference.Material, true);
                        manager.Set(p, m.Id);
                        result.Layers.Add(layerName);
                        result.Materials[layerName] = m.Name;
                    }
                    phase("materials");

                    if (stopHere != null) stopHere();
                    if (progress != null)
                        progress(0.8, 0.9, plan != null ? "Drawing clean plans and elevations." : "Placing the model.");
                    // Vertices of all meshes, so the box covers every part.
                    var extents = meshes.SelectMany(m => m.Vertices).ToList();
                    var lo = new XYZ(extents.Min(p => p.X), extents.Min(p => p.Y), extents.Min(p => p.Z));
                    var hi = new XYZ(extents.Max(p => p.X), extents.Max(p => p.Y), extents.Max(p => p.Z));
                    // Centred over its footprint on the level where it stands, so placing it puts it where
                    // the click said.
                    var shift = new XYZ((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
                    ElementTransformUtils.MoveElements(fam, imports.Concat(plain).Select(i => i.Id).ToList(), -shift);
                    // toModel records the same move, so the plan drawing and reference planes line
                    // up with the moved mesh.
                    toModel = Transform.CreateTranslation(-shift);
                    result.Height = hi.Z - lo.Z;
                    SizeParameters(manager, hi - lo, result.Notes);
                    TextureLock.AddSwitch(app, fam, imports, plain, parts?.Select(p => p.Show).ToList());
                    // The mesh is hidden, and a plan drawn or placeholders added, only when the
                    // plan has a drawing or parts.
                    if (plan != null && (plan.Drawing?.Count > 0 || plan.Parts.Count > 0))
                    {
                        // Where a plan is drawn, the mesh is hidden in plan and elevation views.
                        foreach (var import in imports.Concat(plain))
                            import.SetVisibility(new global::Autodesk.Revit.DB.FamilyElementVisibility(
                                global::Autodesk.Revit.DB.FamilyElementVisibilityType.Model)
                                { IsShownInTopBottom = false, IsShownInFrontBack = false, IsShownInLeftRight = false,
                                  IsShownInCoarse = true, IsShownInMedium = true, IsShownInFine = true });
                        if (Placeholder.Drawing(fam, plan, toModel, result.Notes, stopHere)) phase("drawing");
                        else
                        {
                            // Placeholders are kept so their linework can be added after the
                            // commit.
                            placeholders = Placeholder.Add(fam, plan, toModel, result.Notes);
                            phase("placeholder");
                        }
                    }
                    Placeholder.ReferencePlanes(fam, toModel.OfPoint(lo), toModel.OfPoint(hi), result.Notes);
                    // Linework and save come after the commit; the build transaction ends here.
                    trans.Commit();
                    phase("commit");
                }

                if (stopHere != null) stopHere();
                if (progress != null) progress(0.9, placeholders.Count > 0 ? 0.95 : 0.93, null);
                if (placeholders.Count > 0)
                {
                    Placeholder.Linework(fam, placeholders, plan, toModel, result.Notes);
                    phase("linework");
                }

                if (stopHere != null) stopHere();
                if (progress != null) progress(0.95, 1, "Saving the family.");
                Directory.CreateDirectory(Path.GetDirectoryName(familyPath));
                // Any earlier family at this path is removed before the save.
                if (File.Exists(familyPath)) File.Delete(familyPath);
                fam.SaveAs(familyPath, new SaveAsOptions { OverwriteExistingFile = true });
                phase("save");
                if (progress != null) progress(1, 1, null);
                result.Notes.Add("timing: " + string.Join(", ", phases));
            }
            finally { fam.Close(false); }
            return result;
        }

        /// <summary>
        /// Height is the mesh's own vertical extent; width and depth follow it by formula, so the three
        /// stay in the model's proportion from any starting size.
        /// </summary>
        static void SizeParameters(FamilyManager manager, XYZ size, List<string> notes)
        {
            try
            {
                // A Height the template already has is reused rather than added a second time.
                var height = manager.get_Parameter("Height") ??
                    manager.AddParameter("Height", GroupTypeId.Geometry, SpecTypeId.Length, false);
                // The size is in Revit's internal feet.
                manager.Set(height, size.Z);
                foreach (var (name, dim) in new[] { ("Width", size.X), ("Depth", size.Y) })
                {
                    var p = manager.get_Parameter(name) ??
                        manager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, false);
                    // Example: size (4,2,8) gives Width "Height * 0.5" and Depth "Height * 0.25".
                    // The ratio is written invariantly, with up to eight decimals.
                    manager.SetFormula(p, $"Height * {(dim / size.Z).ToString("0.########", CultureInfo.InvariantCulture)}");
                }
            }
            catch (Exception e) { notes.Add($"size parameters: {e.Message}"); }
        }

    }
}
