/*
 * Rebuilds the families of an already imported model at a new height by scaling the cached
 * conversion instead of converting the source again. Resize takes the base height and the
 * converted files from the first family that has both, and derives the scale from them. Scaled
 * writes a scaled copy of those files, and one family file is built from that copy. Each family of
 * the model then gets that file repainted with its own current materials, loaded over itself and
 * given the new height, all inside one transaction group. Last, the texture repeats of the model's
 * materials are set to the scaled values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    /// Make a model this many times its size, without converting it again.
    /// The geometry is scaled, and the texture repeats size with it.
    internal static class ModelResizer
    {
        /// The height says how tall; the scale is that height as a fraction
        /// of the height the model was converted at.
        public static string Resize(Application app, Document doc, string model, double height, Busy.Status status = null)
        {
            // Every family of this model in the document, with its slots.
            var families = SlotSync.ModelFamilies(doc, model).Select(f => (family: f, layers: FamilyLayers.Read(f))).ToList();
            // Only families with a positive base height are tried, because the scale divides by
            // it. The first whose source still has a cached conversion supplies both the base
            // height and the converted files used for every family.
            var (layers, converted) = families.Where(f => f.layers.BaseHeight > 0).Select(f => (layers: f.layers, converted: ConvertedModel.Cached(f.layers.Source)))
                .FirstOrDefault(s => s.converted != null);
            // converted is null when no family has a base height or none of them is cached.
            if (converted == null) throw new ImportFailure("The files " + model + " was made from are no longer on this computer, so import it again to change its size.", null);
            // A family whose name cannot be a file name is refused before
            // anything is rebuilt.
            foreach (var (family, _) in families)
                if (family.Name != model && !Naming.IsFileName(family.Name))
                    throw new InvalidDataException("family '" + family.Name + "' cannot be saved under its name");

            // Asking for 9 against a base height of 6 gives 1.5, and every vertex, size and repeat
            // in the copy is multiplied by it.
            var scale = height / layers.BaseHeight;
            var scaled = Scaled(converted, scale);
            // NativePlan.Beside reads the native.json that Scaled wrote next to the scaled obj.
            // When layers.Clean is false, no plan region is passed to the build.
            var region = layers.Clean ? NativePlan.Beside(scaled.Obj) : null;
            // A busy window is shown only when the caller passed no status. It is disposed in the
            // finally, so it closes even when the build throws.
            var status2 = status == null
                ? Busy.Show("Resizing " + model, "Revit is busy until the model is rebuilt.")
                : null;
            try
            {
                // One family file is built once here and reopened below for each family of the
                // set.
                var rfa = ModelImporter.FamilyPath(model);
                // Textures go under the library folder from the layer data when it is set,
                // otherwise under the conversion's input.
                var report = ModelFamilyBuilder.Build(app, scaled, region, model,
                    ModelImporter.EntourageTemplate(app), rfa,
                    ModelImporter.TextureDir(model, layers.Library ?? converted.Input));
                foreach (var note in report.Notes)
                    Log.Info(string.Format("  {0} at {1:0.####}x: {2}", model, scale, note));
                // Only the sizes move between the loads: the materials
                // are left painted the way the model was touched up.
                using (var group = new TransactionGroup(doc, "Resize " + model))
                {
                    // The loads, the heights and the texture repeats all sit in this group and are
                    // merged into one undo step at Assimilate. Leaving the using block before that
                    // rolls them all back.
                    group.Start();
                    // The rebuilt family is painted in its own document and
                    // then loaded. A set is several families: the same change
                    // goes into all of them.
                    var folder = Path.Combine(Path.GetTempPath(), "DALRIBEX", "variants");
                    foreach (var f in families)
                    {
                        // Each slot key maps to the name of the material now assigned in the
                        // project. An id that is not a material gives null.
                        var painted = f.layers.Layers.ToDictionary(kv => kv.Key,
                            kv => (doc.GetElement(kv.Value) as Material)?.Name);
                        var plain = f.family.Name;
                        // The built file is opened fresh for each family, so each repaint starts
                        // from the unpainted build rather than from another family's paint.
                        var opened = app.OpenDocumentFile(rfa);
                        Family built;
                        try
                        {
                            using (var t = new Transaction(opened, "Paint layers"))
                            {
                                t.Start();
                                SlotSync.Repaint(opened, painted);
                                t.Commit();
                            }
                            // The family named after the model loads straight from the built file.
                            // Any other family is first saved under its own name, because the
                            // loaded family takes the name of its file.
                            if (plain != model)
                            {
                                // A family under another name is saved under
                                // that name before it is loaded.
                                Directory.CreateDirectory(folder);
                                opened.SaveAs(Path.Combine(folder, plain + ".rfa"),
                                    new SaveAsOptions { OverwriteExistingFile = true });
                            }
                            // The load goes through SlotSync.OverwriteFamily with loadParameters
                            // set, so the family already in the project is replaced.
                            built = opened.LoadFamily(doc, new SlotSync.OverwriteFamily(loadParameters: true));
                        }
                        finally
                        {
                            // The opened document is closed without saving even when the repaint
                            // or the load throws. A copy saved in the temp folder stays there.
                            opened.Close(false);
                        }
                        using (var t = new Transaction(doc, "Resize " + plain))
                        {
                            t.Start();
                            // The height is written into each rebuilt family's own layer data,
                            // so a later resize measures against this height.
                            f.layers.Height = height;
                            f.layers.Write(built);
                            foreach (var id in built.GetFamilySymbolIds())
                            {
                                // Only types that have a Height parameter are set. The others are
                                // passed over.
                                var t2 = doc.GetElement(id).LookupParameter("Height");
                                t2?.Set(height);
                            }
                            TextureLock.Follow(doc, built.GetFamilySymbolIds());
                            t.Commit();
                        }
                    }
                    // Names are made only for materials that have triangles. The same filtered
                    // order is then paired by index, so names[i] belongs to the i-th used
                    // material. Two equal names would make ToDictionary throw.
                    var names = Naming.LayerNames(scaled.Materials.Where(m => m.Triangles > 0).Select(m => m.Name).ToList());
                    var layerMats = scaled.Materials.Where(m => m.Triangles > 0).Select((m, i) => (names[i], m)).ToDictionary(x => x.Item1, x => x.Item2);
                    using (var t = new Transaction(doc, "Resize " + model + " textures"))
                    {
                        t.Start();
                        // ToList reads every material before any of them is changed.
                        foreach (var m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList())
                        {
                            var info = SlotInfo.Read(m);
                            // A material is touched only if it is tagged for this model and its
                            // name still equals the original name in its slot info, so renamed or
                            // duplicated materials are left alone.
                            if (info == null || info.Model != model || info.Original != m.Name) continue;
                            if (!layerMats.TryGetValue(info.Layer, out var scaledLayer)) continue;
                            var asset = doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
                            // The asset must exist and be named after the material, so an asset
                            // under another name is not retiled.
                            if (asset == null || !asset.Name.StartsWith(m.Name)) continue;
                            // The slot info is rewritten only when both repeats have values and
                            // SetTile reports a change.
                            if (scaledLayer.RepeatInchesU is double u && scaledLayer.RepeatInchesV is double v &&
                                Appearance.SetTile(doc, asset, u, v)) { info.RepeatU = u; info.RepeatV = v; info.Write(m); }
                        }
                        t.Commit();
                    }
                    group.Assimilate();
                    // The source file's write time is set to now. A failure here is ignored, and
                    // the resize still returns.
                    try { File.SetLastWriteTimeUtc(layers.Source, DateTime.UtcNow); }
                    catch (Exception) { }
                    // A height of 9 prints as 108 in tall.
                    return $"{model} rebuilt at {height * 12:0.##} in tall ({scale:0.####}x as converted), {families.Count} famil{(families.Count == 1 ? "y" : "ies")}";
                }
            }
            finally { status2?.Dispose(); }
        }

        /// The converted model scaled: every vertex and texture coordinate,
        /// the size and the texture repeats. The plan beside it is scaled too.
        private static ConvertedModel Scaled(ConvertedModel model, double scale)
        {
            // The copy goes in a sibling folder named by the scale to six decimals. Asking for the
            // same scale again finds the files already written.
            var dir = Path.GetDirectoryName(model.Obj);
            var folder = Path.Combine(dir, "scaled_" + scale.ToString("0.######", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            var inv = CultureInfo.InvariantCulture;
            // xt multiplies the first `values` numbers after the keyword, read and written in the
            // invariant culture. A shorter line scales only what it has, and extra fields are kept
            // unchanged.
            string xt(string line, int values)
            {
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i <= values && i < f.Length; i++)
                    f[i] = (double.Parse(f[i], inv) * scale).ToString("0.#######", inv);
                return string.Join(" ", f);
            }
            var target = Path.Combine(folder, "model.obj");
            // The scaled obj is written only when it is absent.
            if (!File.Exists(target))
            {
                // The obj is written under a .part name and then moved over the target, so an
                // interrupted write never leaves a partial model.obj.
                var temp = target + ".part";
                using (var writer = new StreamWriter(temp, false, new UTF8Encoding(false), 1 << 20))
                {
                    // The output uses LF line ends, UTF-8 without a byte order mark and a 1 MiB
                    // buffer.
                    writer.NewLine = "\n";
                    foreach (var line in File.ReadLines(model.Obj))
                        writer.WriteLine(line.StartsWith("v ") ? xt(line, 3) : line.StartsWith("vt ") ? xt(line, 2) : line);
                }
                NetFramework.Move(temp, target, true);
            }
            // Every other file in the source folder is copied once. model.obj and native.json are
            // skipped because scaled versions are written, and report.json is not copied.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(file);
                if (name == "model.obj" || name == "native.json" || name == "report.json") continue;
                var copy = Path.Combine(folder, name);
                if (!File.Exists(copy)) File.Copy(file, copy);
            }
            // The plan is read from beside the original obj, scaled, and written as the copy's
            // native.json.
            var plan = NativePlan.Beside(model.Obj);
            if (plan != null)
                File.WriteAllText(Path.Combine(folder, "native.json"),
                    System.Text.Json.JsonSerializer.Serialize(Scaled(plan, scale)));
            // Repeats and sizes are multiplied by the scale, and a missing value stays missing.
            // Everything else, such as triangle counts, warnings and UV settings, is copied as it
            // was.
            return new ConvertedModel
            {
                Input = model.Input, Format = model.Format, Obj = target,
                SizeInches = model.SizeInches?.Select(s => s * scale).ToArray(),
                Triangles = model.Triangles, Warnings = model.Warnings, UvFeet = model.UvFeet,
                Materials = model.Materials.Select(m => new ConvertedLayer
                {
                    Name = m.Name, ObjName = m.ObjName, Diffuse = m.Diffuse,
                    Opacity = m.Opacity, Metallic = m.Metallic, Roughness = m.Roughness,
                    Texture = m.Texture, Triangles = m.Triangles,
                    RepeatInchesU = m.RepeatInchesU * scale, RepeatInchesV = m.RepeatInchesV * scale
                }).ToList()
            };
        }

        /// The plan with everything in inches scaled: the extents, every
        /// curve and drawn line, and the depth of each solid.
        private static NativePlan Scaled(NativePlan plan, double scale)
        {
            // mm scales every coordinate of a point, and a null point stays null.
            double[] mm(double[] p) => p == null ? null : p.Select(x => x * scale).ToArray();
            NativeLoop loops(NativeLoop loop) => new NativeLoop
            {
                Curves = loop.Curves.Select(c => new NativeCurve { Kind = c.Kind, Points = c.Points.Select(mm).ToArray() }).ToList()
            };
            // Extents, curve points, drawn lines and solid depths are scaled. Kinds, layers, fits
            // and notes are copied. Null Masks or Drawing stay null, but Parts and each part's
            // Solids must be present.
            return new NativePlan
            {
                Min = mm(plan.Min), Max = mm(plan.Max), Kinds = plan.Kinds,
                Masks = plan.Masks?.ToDictionary(kv => kv.Key, kv => kv.Value.Select(loops).ToList()),
                Drawing = plan.Drawing?.ToDictionary(kv => kv.Key, kv => kv.Value.Select(line => line.Select(mm).ToArray()).ToList()),
                Parts = plan.Parts.Select(p => new NativePart
                {
                    Layer = p.Layer, Kind = p.Kind, Triangles = p.Triangles, Fit = p.Fit, Note = p.Note,
                    Solids = p.Solids.Select(s => new NativeSolid
                    {
                        Direction = s.Direction, Depth = s.Depth * scale, Loops = s.Loops.Select(loops).ToList()
                    }).ToList()
                }).ToList()
            };
        }
    }
}
