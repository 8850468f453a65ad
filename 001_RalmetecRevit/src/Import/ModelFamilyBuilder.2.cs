/*
 * Turns a converted mesh model into a saved Revit family file. It opens a family document from the
 * template and imports the OBJ twice. One transaction then renames and dresses each imported
 * material as a layer with its own material parameter, centres both imports, sets size parameters
 * and adds plan drawing or placeholder elements. The filtered layer list, its names and the
 * mesh-material lookup share one index, and the centring translation is reused by every later
 * geometry step, including linework after the commit. The document is closed without saving once
 * opened, and the timings of each phase are appended to the notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// A .rfa of mesh geometry. The OBJ is imported twice: as-is, and as a plain copy (see
    /// TextureLock). Layers, names and parameters are all built off the same filtered list.
    /// </summary>
    internal static class ModelFamilyBuilder
    {
        /// <summary>What the caller needs per material: its source texture, colour and tiling.</summary>
        public sealed class Look
        {
            /// <summary>
            /// Null when the layer has no texture.
            /// </summary>
            public string Texture { get; set; }        // copy inside the texture folder
            public float[] Diffuse { get; set; }
            public float? Roughness { get; set; }
            /// <summary>
            /// Repeat in inches handed to the appearance; 12 unless the model's UVs are in feet and
            /// the layer gives its own repeat.
            /// </summary>
            public double TileU { get; set; }
            public double TileV { get; set; }
            /// <summary>
            /// The same slot data that is written onto the material.
            /// </summary>
            public SlotInfo Slot { get; set; }
        }

        public sealed class Result
        {
            public string FamilyPath { get; set; }
            public string ModelName { get; set; }
            public List<string> Layers { get; set; } = new List<string>();
            /// <summary>
            /// Keyed by parameter name; the value is the renamed material.
            /// </summary>
            public Dictionary<string, string> Materials { get; set; } = new Dictionary<string, string>();
            /// <summary>
            /// Vertical extent of all mesh vertices, in Revit internal length units (feet).
            /// </summary>
            public double Height { get; set; }
            public List<string> Notes { get; set; } = new List<string>();
            /// <summary>
            /// Keyed by the renamed material name.
            /// </summary>
            public Dictionary<string, Look> Looks { get; set; } = new Dictionary<string, Look>();
        }

        /// <summary>Matches a "name (2)" suffix on an imported material's name.</summary>
        private static readonly System.Text.RegularExpressions.Regex copySuffix =
            new System.Text.RegularExpressions.Regex(@"\s\(\d+\)$");

        public static Result Build(Autodesk.Revit.ApplicationServices.Application app,
            ConvertedModel model, NativePlan plan,
            string modelName, string template, string familyPath, string textureDir)
        {
            // Checked before any document is opened, so nothing needs closing on refusal.
            if (!Account.Session.Licensed)
            {
                throw new ImportFailure("Sign in to DalriBex with a licence or the free trial first.");
            }

            var result = new Result { FamilyPath = familyPath, ModelName = modelName };
            // Layer texture file names are resolved against this folder.
            string dir = Path.GetDirectoryName(model.Obj);

            // Layers and their names come from this one filter, so their indices stay aligned.
            var layers = model.Materials.Where(m => m.Triangles > 0).ToList();
            // Parallel to layers: layerNames[i] names layers[i].
            var layerNames = Naming.LayerNames(layers.Select(l => l.Name).ToList());
            // Maps each OBJ material name, ignoring case, to its layer index; a repeated name
            // keeps the later index.
            var copyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < layers.Count; i++) copyIndex[layers[i].ObjName] = i;

            // Filled only on the placeholder path, and its count decides whether linework runs
            // after the commit.
            var placed = new List<ElementId>();
            // Stays identity until the model is centred.
            Transform toModel = Transform.Identity;
            Directory.CreateDirectory(textureDir);

            var clock = Stopwatch.StartNew();
            var phases = new List<string>();
            // Records the time since the previous lap and restarts the clock, so each entry is one
            // phase's own duration.
            void Lap(string phase)
            {
                phases.Add($"{phase} {clock.Elapsed.TotalSeconds:0.0}s");
                clock.Restart();
            }

            // Opened before the try, so the finally below closes it on every later failure.
            Document doc = app.NewFamilyDocument(template);
            Lap("template");
            try
            {
                using (var t = new Transaction(doc, "Build model family"))
                {
                    t.Start();
                    var failOptions = t.GetFailureHandlingOptions();
                    // Routes this transaction's failures through the QuietWarnings preprocessor.
                    failOptions.SetFailuresPreprocessor(new Placeholder.QuietWarnings());
                    t.SetFailureHandlingOptions(failOptions);

                    // Origin placement keeps the OBJ coordinates, read as feet, so the vertex
                    // bounds below give the true offset to remove.
                    var options = new OBJImportOptions { Placement = ImportPlacement.Origin, ThisViewOnly = false };
                    options.SetDefaultLengthUnit(UnitTypeId.Feet);
                    // First throws if the template has no non-template plan view.
                    View famView = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
                        .Cast<View>().First(v => !v.IsTemplate);

                    var shown = (ImportInstance)doc.GetElement(doc.Import(model.Obj, options, famView));
                    // Unpinned ahead of the move to the origin further down.
                    shown.Pinned = false;

                    // Only Mesh objects inside geometry instances are gathered; other geometry is
                    // ignored.
                    var meshes = shown.get_Geometry(new Options())
                        .OfType<GeometryInstance>()
                        .SelectMany(g => g.GetSymbolGeometry())
                        .OfType<Mesh>().ToList();
                    if (meshes.Count == 0)
                    {
                        throw new InvalidDataException("Revit's translator returned no mesh geometry");
                    }
                    Lap("obj import");

                    // Second, plain copy of the same OBJ.
                    var copy = TextureLock.ImportPlain(app, doc, template, model.Obj, options);
                    Lap("plain import");

                    var manager = doc.FamilyManager;
                    // FamilyManager.Set needs a current type, so one named after the model is made
                    // if the template has none.
                    if (manager.CurrentType == null) manager.NewType(modelName);

                    // Many meshes can share a material; this set makes each material be handled
                    // once.
                    var shared = new HashSet<ElementId>();
                    foreach (var mesh in meshes)
                    {
                        var material = doc.GetElement(mesh.MaterialElementId) as Material;
                        if (material == null || !shared.Add(material.Id)) continue;

                        int idx;
                        // Strips a copy suffix before lookup, e.g. "Brick (2)" becomes "Brick";
                        // unmatched materials are only noted.
                        if (!copyIndex.TryGetValue(copySuffix.Replace(material.Name, ""), out idx))
                        {
                            result.Notes.Add($"mesh material '{material.Name}' matches no layer");
                            continue;
                        }
                        var layer = layers[idx];
                        string pName = layerNames[idx];

                        string asset = null;
                        if (layer.Texture != null)
                        {
                            asset = Path.Combine(textureDir, layer.Texture);
                            // Overwrites an existing copy of the texture.
                            File.Copy(Path.Combine(dir, layer.Texture), asset, true);
                        }

                        material.Name = Naming.Clean(modelName + " " + pName);
                        // With feet UVs and a repeat of 24, the tile is 24; with no repeat, or
                        // without feet UVs, it is 12.
                        double uTile = model.UvFeet ? (layer.RepeatInchesU ?? 12) : 12;
                        double vTile = model.UvFeet ? (layer.RepeatInchesV ?? 12) : 12;
                        material.AppearanceAssetId = Appearance.CreatePrism(
                            doc, app, material.Name, asset, layer.Diffuse, layer.Roughness,
                            uTile, vTile).Id;
                        material.UseRenderAppearanceForShading = true;
                        // Textured layers take their colour from the appearance; the cast
                        // truncates, so 0.5 gives 127.
                        if (layer.Diffuse != null && layer.Texture == null)
                        {
                            material.Color = new Color(
                                (byte)(layer.Diffuse[0] * 255), (byte)(layer.Diffuse[1] * 255),
                                (byte)(layer.Diffuse[2] * 255));
                        }

                        // Original holds the renamed name, and RepeatU/V keep the layer's repeat
                        // even when the appearance used 12.
                        var slot = new SlotInfo
                        {
                            Model = modelName, Layer = pName, Original = material.Name,
                            RepeatU = layer.RepeatInchesU ?? 12, RepeatV = layer.RepeatInchesV ?? 12,
                        };
                        slot.Write(material);
                        result.Looks[material.Name] = new Look { Texture = asset, Diffuse = layer.Diffuse, Roughness = layer.Roughness, TileU = uTile, TileV = vTile, Slot = slot };

                        // An instance parameter, so each placed instance can pick its own material
                        // for this layer.
                        var param = manager.AddParameter(pName, GroupTypeId.Materials,
                            SpecTypeId.Reference.Material, true);
                        manager.Set(param, material.Id);
                        result.Layers.Add(pName);
                        result.Materials[pName] = material.Name;
                    }
                    Lap("materials");

                    // Centre the model on the origin, with its base at zero.
                    var pts = meshes.SelectMany(m => m.Vertices).ToList();
                    // Bounding box over every vertex of every mesh.
                    var lo = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                    var hi = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                    // X from 2 to 6 and Z from 1 gives a shift of 4 in X and 1 in Z: centred
                    // horizontally, base at zero.
                    var toOrigin = new XYZ((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
                    // Both imports move together, so the plain copy stays aligned with the shown
                    // one.
                    ElementTransformUtils.MoveElements(doc, new List<ElementId> { shown.Id, copy.Id }, -toOrigin);
                    // Maps original OBJ coordinates into the family, for the drawing, placeholders
                    // and reference planes.
                    toModel = Transform.CreateTranslation(-toOrigin);
                    result.Height = hi.Z - lo.Z;

                    SizeParameters(manager, hi - lo, result.Notes);
                    TextureLock.AddSwitch(app, doc, shown, copy);

                    if (plan != null && (plan.Drawing?.Count > 0 || plan.Parts.Count > 0))
                    {
                        // Plan and elevation views show the drawing instead of the meshes.
                        foreach (var inst in new[] { shown, copy })
                        {
                            // Hidden in plan and elevation directions but kept at every detail
                            // level, so 3D views still show the meshes.
                            inst.SetVisibility(new FamilyElementVisibility(
                                FamilyElementVisibilityType.Model)
                            {
                                IsShownInTopBottom = false, IsShownInFrontBack = false,
                                IsShownInLeftRight = false, IsShownInCoarse = true,
                                IsShownInMedium = true, IsShownInFine = true,
                            });
                        }

                        // The native drawing where it can be made, otherwise placeholder elements.
                        if (Placeholder.Drawing(doc, plan, toModel, result.Notes)) Lap("drawing");
                        else
                        {
                            placed = Placeholder.Add(doc, plan, toModel, result.Notes);
                            Lap("placeholder");
                        }
                    }

                    // Bounds are passed in family coordinates, after the same shift as the
                    // geometry.
                    Placeholder.ReferencePlanes(doc, toModel.OfPoint(lo), toModel.OfPoint(hi), result.Notes);

                    t.Commit();
                    Lap("commit");
                }

                // Linework for the placeholder elements is added after the commit.
                if (placed.Count > 0)
                {
                    // Runs outside the committed transaction, on the elements placed inside it.
                    Placeholder.Linework(doc, placed, plan, toModel, result.Notes);
                    Lap("linework");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(familyPath));
                // An existing file is deleted first, in addition to the overwrite option.
                if (File.Exists(familyPath)) File.Delete(familyPath);
                doc.SaveAs(familyPath, new SaveAsOptions { OverwriteExistingFile = true });
                Lap("save");

                // One line: shows where the minutes go the next time one is slow.
                result.Notes.Add("timing: " + string.Join(", ", phases));
            }
            finally
            {
                // Closes without saving again; the family was already written by SaveAs.
                doc.Close(false);
            }

            return result;
        }

        /// <summary>
        /// Height is set from the model; Width and Depth follow it by formula, keeping the
        /// model's proportions.
        /// </summary>
        private static void SizeParameters(FamilyManager manager, XYZ size, List<string> notes)
        {
            // Any failure here becomes a note instead of aborting the build.
            try
            {
                // Reuses a Height from the template, else adds a type parameter.
                var height = manager.get_Parameter("Height")
                    ?? manager.AddParameter("Height", GroupTypeId.Geometry, SpecTypeId.Length, false);
                manager.Set(height, size.Z);
                foreach (var pair in new[] { ("Width", size.X), ("Depth", size.Y) })
                {
                    var p = manager.get_Parameter(pair.Item1)
                        ?? manager.AddParameter(pair.Item1, GroupTypeId.Geometry, SpecTypeId.Length, false);
                    // A 4 by 3 by 2 model gives Width "Height * 2" and Depth "Height * 1.5";
                    // invariant culture keeps '.' as the decimal point, with at most eight
                    // decimals.
                    manager.SetFormula(p, "Height * " + (pair.Item2 / size.Z).ToString("0.########",
                        CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                notes.Add("size parameters: " + ex.Message);
            }
        }
    }
}
