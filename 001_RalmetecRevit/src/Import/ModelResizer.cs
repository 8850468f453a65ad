/*
 * Rebuilds every family made from one converted model, either scaled to a new height or from a
 * fresh conversion that keeps a height changed since import. Both public entry points read the
 * model's families with their stored layer records and then call Rebuild. Rebuild scales the
 * converted files if needed and builds one family file. For each family it reopens that file,
 * repaints the layers with the family's own materials, loads it over the project's family and
 * writes the records and height back. The per-family transactions and a final texture-tiling
 * transaction sit in one transaction group that is assimilated into a single undo step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Ralmetec.Revit.Materials;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Rebuild a model's families at another height, or from a fresh conversion of its files.
    /// All families of a model are rebuilt together, so one height applies to all of them.
    /// </summary>
    internal static class ModelResizer
    {
        /// <summary>
        /// Rebuild <paramref name="model"/> at <paramref name="height"/> feet tall, from the converted
        /// model its families were made from.
        /// </summary>
        public static string Resize(RevitApplication app, Document doc, string model,
            double height, Busy.Status status = null)
        {
            // Each family is paired with the layer record read from it, so the rebuild can reuse
            // its material choices and heights.
            var families = Families(doc, model);
            // Takes the first family with a recorded base height whose source conversion is still
            // cached. When none qualifies, FirstOrDefault yields a default tuple, so model0 is
            // null and the import failure below is thrown.
            var pick = families.Where(f => f.Item2.BaseHeight > 0)
                .Select(f => (Layers: f.Item2,
                    Model: ConvertedModel.Cached(f.Item2.Source)))
                .FirstOrDefault(s => s.Model != null);
            var layers = pick.Layers;
            var model0 = pick.Model;
            if (model0 == null)
                throw new ImportFailure("The files " + model +
                    " was made from are no longer on this computer, so import it again to change its size.");
            // Heights are in feet, so a base height of 6 and a requested 9 give a scale of 1.5
            // applied to every coordinate.
            double scale = height / layers.BaseHeight;
            // A busy window is opened only when the caller passed no status. Otherwise busy is
            // null and the Report calls are skipped.
            using (var busy = status == null ? Busy.Begin("Resizing " + model,
                "Revit is busy until the model is rebuilt.") : null)
            {
                busy?.Report(0.05, 0.95);
                Rebuild(app, doc, model, families, model0, scale, height, layers, layers.Source,
                    fresh: false, busy);
                busy?.Report(1, 1);
                // Height is in feet, so 9 ft is shown as "108 in tall".
                return string.Format("{0} rebuilt at {1:0.##} in tall ({2:0.####}x as converted), {3} famil{4}",
                    model, height * 12, scale, families.Count, families.Count == 1 ? "y" : "ies");
            }
        }

        /// <summary>
        /// Bring <paramref name="model"/> up to <paramref name="fresh"/>, keeping a height that was
        /// changed since the import. Returns the model's type when none of its families is placed yet.
        /// </summary>
        public static FamilySymbol Overwrite(RevitApplication app, Document doc, string model,
            ConvertedModel fresh, string report, Busy.Progress progress = null)
        {
            var families = Families(doc, model);
            if (families.Count == 0)
                throw new ImportFailure(model + " is no longer in this project.");
            // The first family with a recorded base height is taken, else the first of all.
            var info = families.Select(f => f.Item2).FirstOrDefault(r => r.BaseHeight > 0)
                ?? families[0].Item2;
            // The fresh conversion's height in feet, from its third size entry in inches. It is 0
            // when sizes are missing, which turns off the height keeping below.
            double o = fresh.SizeInches != null && fresh.SizeInches.Length > 2
                ? fresh.SizeInches[2] / 12 : 0;
            // A height changed since the import is kept when the geometry changes.
            bool adjusted = info.BaseHeight > 0 && info.Height > 0
                && Math.Abs(info.Height - info.BaseHeight) > 1e-6 && o > 1e-6;
            // Example: Height 9 and BaseHeight 6 with a fresh height of 72 in give o = 6 and scale
            // 1.5, and 9 ft is passed on. Otherwise scale is 1 and a null height lets Rebuild keep
            // the built height.
            double scale = adjusted ? info.Height / o : 1;
            Rebuild(app, doc, model, families, fresh, scale, adjusted ? info.Height : null,
                info, report, fresh: true, progress);
            Log.Info(string.Format("{0} updated from '{1}': {2} famil{3}", model, fresh.Input,
                families.Count, families.Count == 1 ? "y" : "ies") +
                (adjusted ? string.Format(", kept {0:0.##} in tall ({1:0.####}x as converted)",
                    info.Height * 12, scale) : ", at the file's size"));
            // Read again, because Rebuild loaded new families and rewrote their records.
            families = Families(doc, model);
            // Once any family of the model has a placed instance, there is no type to hand back.
            if (families.Any(f => SlotSync.Instances(f.Item1).Count > 0))
                return null;
            // Prefers the family named exactly after the model, else the first one.
            var fam = families.Select(f => f.Item1).FirstOrDefault(f => f.Name == model) ?? families[0].Item1;
            var type = (FamilySymbol)doc.GetElement(fam.GetFamilySymbolIds().First());
            // An inactive type has to be activated inside a transaction before it can be placed.
            if (!type.IsActive)
                using (var tx = new Transaction(doc, "Activate " + model))
                {
                    tx.Start();
                    type.Activate();
                    tx.Commit();
                }
            return type;
        }

        private static List<(Family, FamilyLayers)> Families(Document doc, string model)
        {
            return SlotSync.ModelFamilies(doc, model)
                .Select(f => (f, layers: FamilyLayers.Read(f))).ToList();
        }

        private static void Rebuild(RevitApplication app, Document doc, string model,
            List<(Family Family, FamilyLayers Layers)> families, ConvertedModel original,
            double scale, double? height, FamilyLayers source, string report, bool fresh,
            Busy.Progress progress = null)
        {
            // Every family other than the one named after the model is saved as "name.rfa" below,
            // so its name must be usable as a file name. This is checked before any work starts.
            foreach (var (fam, _) in families)
                if (fam.Name != model && !Naming.IsFileName(fam.Name))
                    throw new InvalidDataException("family '" + fam.Name + "' cannot be saved under its name");
            progress?.CanStop(true);
            // A scale within 1e-9 of 1 uses the converted files as they are, with no scaled copy.
            var ready = Math.Abs(scale - 1) < 1e-9 ? original : Scaled(original, scale);
            // Native shapes are used only when the source record is marked Clean.
            var native = source.Clean ? NativePlan.Beside(ready.Obj) : null;
            progress?.StopHere();
            var path = ModelImporter.FamilyPath(model);
            // The family is built once to a single path. Each family in the loop reopens that same
            // file and paints it in its own way.
            var built = ModelFamilyBuilder.Build(app, ready, native, model,
                ModelImporter.EntourageTemplate(app), path,
                ModelImporter.TextureDir(model, source.Library ?? original.Input), null,
                progress == null ? null : progress.StopHere);
            progress?.StopHere();
            foreach (string note in built.Notes)
                Log.Info(string.Format("  {0} at {1:0.####}x: {2}", model, scale, note));
            // An explicit height wins. Otherwise the height the builder reports is recorded.
            double keep = height ?? built.Height;
            // On an update, the model's unapplied materials are renewed once, in the first family's transaction.
            var renew = fresh ? new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Where(m => built.Looks.ContainsKey(m.Name)
                    && SlotInfo.Read(m) is SlotInfo o && o.Model == model
                    && string.IsNullOrEmpty(o.Applied)).Select(m => m.Id).ToList()
                : null;
            // Each family gets its own transaction inside this group, and Assimilate at the end
            // merges them into one undo step.
            using var group = new TransactionGroup(doc,
                (fresh ? "Update " : "Resize ") + model);
            group.Start();
            string keepdir = Path.Combine(Path.GetTempPath(), "DALRIBEX", "variants");
            foreach (var (fam, layers) in families)
            {
                progress?.StopHere();
                // Maps each layer to the name of the material its stored id resolves to, or null
                // when that element is gone.
                var placed = layers.Layers.ToDictionary(kv => kv.Key,
                    kv => (doc.GetElement(kv.Value) as Material)?.Name);
                string root = fam.Name;
                // Opened once per family, so one family's painting never leaks into another. The
                // finally closes it without saving.
                var output = app.OpenDocumentFile(path);
                Family loaded;
                Dictionary<string, string> painted;
                try
                {
                    using (var tx = new Transaction(output, "Paint layers"))
                    {
                        tx.Start();
                        var category = SlotSync.KeepCategory(output, fam);
                        if (category != null)
                            Log.Info("  " + root + ": category " + category);
                        // Repaint returns the painting it applied, which ShowAsked later compares
                        // with the family's recorded layers.
                        painted = SlotSync.Repaint(output, placed, root);
                        tx.Commit();
                    }
                    // A version of an existing family keeps its own file, as an import does.
                    if (root != model)
                    {
                        // Only versions kept under another name get a copy in the temp variants
                        // folder. A family named after the model uses the built file directly.
                        Directory.CreateDirectory(keepdir);
                        output.SaveAs(Path.Combine(keepdir, root + ".rfa"),
                            new SaveAsOptions { OverwriteExistingFile = true });
                    }
                    // Loads the painted family over the project's family of the same name.
                    loaded = output.LoadFamily(doc, new SlotSync.OverwriteFamily(true));
                }
                finally { output.Close(false); }
                // Families handled before this one are already loaded within the group when this
                // failure is thrown.
                if (loaded == null)
                    throw new ImportFailure("Revit did not load the rebuilt " + root +
                        " over the one in the project.");
                using var tx2 = new Transaction(doc, (fresh ? "Update " : "Resize ") + root);
                tx2.Start();
                // Renew runs in the first family's transaction. Setting renew to null keeps the
                // later families from renewing again.
                if (renew != null)
                {
                    ModelImporter.Renew(doc, app, renew, built.Looks);
                    renew = null;
                }
                SlotSync.ShowAsked(doc, painted, new Dictionary<string, string>(layers.Layers), layers);
                // Every family of the model gets the same height, so all of them stay at one size.
                layers.Height = keep;
                if (fresh)
                {
                    layers.Source = report;
                    // The base height is the height as converted: a built height of 9 at scale 1.5
                    // records 6.
                    layers.BaseHeight = built.Height / scale;
                    // A layer of the new version's that this family did not have yet is drawn here
                    // too, so the names the created materials took are brought into the family.
                    var now = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                    // Layers new in this version are looked up by the material name the builder
                    // chose. They are stored by UniqueId, the same form GetElement reads above.
                    foreach (var (layer, slotName) in built.Materials)
                        if (!layers.Layers.ContainsKey(layer))
                        {
                            var m = now.FirstOrDefault(n => n.Name == slotName);
                            if (m != null)
                                layers.Layers[layer] = m.UniqueId;
                        }
                }
                // The records are written to the family just loaded, not to the one it replaced.
                layers.Write(loaded);
                // Every type of the family keeps the recorded height.
                foreach (var id in loaded.GetFamilySymbolIds())
                    doc.GetElement(id).LookupParameter("Height")?.Set(keep);
                TextureLock.Follow(doc, loaded.GetFamilySymbolIds());
                tx2.Commit();
            }
            // Names are made only for materials with triangles, and the same filter and order pair
            // each name with its layer by position.
            var names = Naming.LayerNames(ready.Materials.Where(m => m.Triangles > 0)
                .Select(m => m.Name).ToList());
            var made = ready.Materials.Where(m => m.Triangles > 0).Select((m, i) => (name: names[i], m))
                .ToDictionary(x => x.name, x => x.m);
            // The model's materials get the texture tiling of the rebuilt layers.
            using (var tx3 = new Transaction(doc, "Resize " + model + " textures"))
            {
                tx3.Start();
                foreach (var m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList())
                {
                    SlotInfo si = SlotInfo.Read(m);
                    // A material of its own stays at the length it was given.
                    if (si == null || si.Model != model || si.Original != m.Name
                        || !made.TryGetValue(si.Layer, out ConvertedLayer layer)) continue;
                    AppearanceAssetElement aa = doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
                    // Only an appearance asset whose name starts with the material's name is
                    // retiled, so a shared asset is left alone.
                    if (aa == null || !aa.Name.StartsWith(m.Name)) continue;
                    // Both repeat lengths must be known. The stored repeats are updated only when
                    // SetTile reports a change.
                    if (layer.RepeatInchesU is double u && layer.RepeatInchesV is double v
                        && Appearance.SetTile(doc, aa, u, v))
                    {
                        si.RepeatU = u;
                        si.RepeatV = v;
                        si.Write(m);
                    }
                }
                tx3.Commit();
            }
            progress?.StopHere();
            progress?.CanStop(false);
            // Merges every transaction in the group into one undo entry named Update or Resize.
            group.Assimilate();
            // The report file's time is touched to mark the rebuild. A failure here is ignored,
            // since the project is already changed.
            try { File.SetLastWriteTimeUtc(report, DateTime.UtcNow); } catch (Exception) { }
        }

        private static ConvertedModel Scaled(ConvertedModel model, double scale)
        {
            var inv = CultureInfo.InvariantCulture;
            string sourceDir = Path.GetDirectoryName(model.Obj);
            // The folder is named after the scale with up to six decimals, so 1.5 gives
            // "scaled_1.5" beside the source OBJ.
            string dir = Path.Combine(sourceDir, "scaled_" + scale.ToString("0.######", inv));
            Directory.CreateDirectory(dir);
            string scaled = Path.Combine(dir, "model.obj");
            // An earlier scaled OBJ for the same scale is reused rather than written again.
            if (!File.Exists(scaled))
            {
                // Writing to a ".part" file and then moving it means a model.obj at this path is
                // only ever a finished one.
                string part = scaled + ".part";
                using (var writer = new StreamWriter(part, false, new UTF8Encoding(false), 1 << 20) { NewLine = "\n" })
                    foreach (string line in File.ReadLines(model.Obj))
                        writer.WriteLine(line.StartsWith("v ") ? Adjusted(line, 3)
                            : line.StartsWith("vt ") ? Adjusted(line, 2) : line);
                NetFramework.Move(part, scaled, true);
            }
            // Every other file beside the OBJ comes along.
            foreach (string file in Directory.EnumerateFiles(sourceDir))
            {
                string name = Path.GetFileName(file);
                // These three files are written or rebuilt for the scaled folder. Every other file
                // is copied only when it is not there yet.
                if (name == "model.obj" || name == "native.json" || name == "report.json") continue;
                string linked = Path.Combine(dir, name);
                if (!File.Exists(linked))
                    File.Copy(file, linked);
            }
            // The native shapes are written again at the new size.
            var native = NativePlan.Beside(model.Obj);
            if (native != null)
                File.WriteAllText(Path.Combine(dir, "native.json"),
                    JsonSerializer.Serialize(Scaled(native, scale)));
            // Sizes and texture repeat lengths scale with the geometry, while triangle counts,
            // textures and warnings carry over unchanged.
            return new ConvertedModel
            {
                Input = model.Input,
                Format = model.Format,
                Obj = scaled,
                SizeInches = model.SizeInches?.Select(s => s * scale).ToArray(),
                Triangles = model.Triangles,
                Warnings = model.Warnings,
                UvFeet = model.UvFeet,
                Materials = model.Materials.Select(m => new ConvertedLayer
                {
                    Name = m.Name,
                    ObjName = m.ObjName,
                    Diffuse = m.Diffuse,
                    Roughness = m.Roughness,
                    Texture = m.Texture,
                    Cutout = m.Cutout,
                    Triangles = m.Triangles,
                    RepeatInchesU = m.RepeatInchesU == null ? null : m.RepeatInchesU * scale,
                    RepeatInchesV = m.RepeatInchesV == null ? null : m.RepeatInchesV * scale
                }).ToList()
            };

            // Scales the first values numbers after the line's keyword using invariant culture: "v
            // 1 2 3" at scale 2 becomes "v 2 4 6". Any further numbers are kept unchanged.
            string Adjusted(string line, int values)
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i <= values && i < parts.Length; i++)
                    parts[i] = (double.Parse(parts[i], inv) * scale).ToString("0.#######", inv);
                return string.Join(" ", parts);
            }
        }

        /// <summary>The same placements at another size: points and depths scale, and nothing else.</summary>
        private static NativePlan Scaled(NativePlan plan, double scale)
        {
            // Every coordinate of a point scales, and a null point stays null.
            double[] P(double[] p) => p == null ? null : p.Select(x => x * scale).ToArray();
            NativeLoop At(NativeLoop loop) => new NativeLoop
            {
                Curves = loop.Curves.Select(c => new NativeCurve
                {
                    Kind = c.Kind,
                    Points = c.Points.Select(P).ToArray()
                }).ToList()
            };
            // Kinds, fits, notes and extrusion directions are copied unchanged. Only bounds, curve
            // points, drawing lines and solid depths are multiplied.
            return new NativePlan
            {
                Min = P(plan.Min),
                Max = P(plan.Max),
                Kinds = plan.Kinds,
                Masks = plan.Masks?.ToDictionary(kv => kv.Key, kv => kv.Value.Select(At).ToList()),
                Drawing = plan.Drawing?.ToDictionary(kv => kv.Key, kv => kv.Value
                    .Select(l => l.Select(P).ToArray()).ToList()),
                Parts = plan.Parts.Select(p => new NativePart
                {
                    Layer = p.Layer,
                    Kind = p.Kind,
                    Triangles = p.Triangles,
                    Fit = p.Fit,
                    Note = p.Note,
                    Solids = p.Solids.Select(s => new NativeSolid
                    {
                        Direction = s.Direction,
                        Depth = s.Depth * scale,
                        Loops = s.Loops.Select(At).ToList()
                    }).ToList()
                }).ToList()
            };
        }
    }
}
