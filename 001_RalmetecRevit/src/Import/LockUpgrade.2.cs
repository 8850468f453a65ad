using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    /// When a project opens, finds the imported models that predate the texture lock,
    /// asks once, and rebuilds the ones whose converted files are still here.
    internal static class LockUpgrade
    {
        // How long an opened project may wait for a view before it is no longer asked about.
        private static readonly TimeSpan ViewsWait = TimeSpan.FromMinutes(2);

        // Projects opened since the last idle, with the time they were opened.
        private static readonly List<(Document Doc, DateTime At)> opened = new List<(Document, DateTime)>();

        /// <summary>Once, when Revit starts: watches for projects being opened.</summary>
        public static void Start(UIControlledApplication app)
        {
            app.ControlledApplication.DocumentOpened += (s, e) =>
            {
                var doc = e.Document;
                // Family, read-only and linked documents are never queued.
                if (doc != null && !doc.IsFamilyDocument && !doc.IsReadOnly && !doc.IsLinked)
                    opened.Add((doc, DateTime.UtcNow));
            };
            // The ask waits for idle because a project has no views at the moment it opens.
            app.Idling += Idle;
        }

        private static bool InWindow(Document doc)
        {
            // A document that has no UI views yet, or that throws, counts as not shown.
            try { return new UIDocument(doc).GetOpenUIViews().Count > 0; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Every model in the project with a family that has no texture mapping, with its
        /// height, and whether its converted files are still here to rebuild it from.
        /// </summary>
        private static List<(string Model, double Height, bool CanRebuild)> Unlocked(Document doc)
        {
            var models = new Dictionary<string, (double Height, bool Locked, bool CanRebuild)>();
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                var layers = FamilyLayers.Read(f);
                if (layers?.Model == null) continue;
                // A family is locked when at least one of its types carries the texture mapping
                // parameter; null elements count as unlocked.
                bool locked = f.GetFamilySymbolIds().Select(doc.GetElement).Any(s => s?.get_Parameter(TextureLock.MappingId) != null);
                // Rebuilding needs both a positive base height and cached converted files for the
                // source.
                bool rebuild = layers.BaseHeight > 0 && ConvertedModel.Cached(layers.Source) != null;
                // On the first family of a model, prev is the default tuple: height 0, not locked,
                // not rebuildable, so the merge below takes this family's values.
                models.TryGetValue(layers.Model, out var prev);
                // A zero or negative height falls back to the base height.
                double h = layers.Height > 0 ? layers.Height : layers.BaseHeight;
                // A model's families are merged: it counts as unlocked if any one of its families
                // lacks the mapping, can be rebuilt if any one has cached files, and keeps the
                // first nonzero height found.
                models[layers.Model] = (prev.Height > 0 ? prev.Height : h, prev.Locked || !locked, prev.CanRebuild | rebuild);
            }
            return models.Where(m => m.Value.Locked).Select(m => (m.Key, m.Value.Height, m.Value.CanRebuild)).ToList();
        }

        /// <summary>One ask per opened project, once it is shown in a view.</summary>
        private static void Idle(object sender, IdlingEventArgs e)
        {
            if (opened.Count == 0) return;
            var now = DateTime.UtcNow;
            // Projects closed since opening are dropped, as are ones that waited longer than
            // ViewsWait without ever showing a view.
            opened.RemoveAll(o => !o.Doc.IsValidObject || (now - o.At > ViewsWait && !InWindow(o.Doc)));
            // Only one project is handled per idle; the rest wait for later idles.
            int i = opened.FindIndex(o => InWindow(o.Doc));
            if (i < 0) return;
            var doc = opened[i].Doc;
            // Removed before asking, so a project is asked about at most once per opening,
            // whatever the answer.
            opened.RemoveAt(i);
            // Workshared projects and sessions without a licence are dropped without asking.
            if (doc.IsWorkshared || !Account.Session.Licensed) return;

            // A project that cannot be read is logged and left alone.
            List<(string Model, double Height, bool CanRebuild)> unlocked;
            try { unlocked = Unlocked(doc); }
            catch (Exception ex) { Log.Error("texture lock upgrade: models not listed", ex); return; }
            if (unlocked.Count == 0) return;
            var rebuild = unlocked.Where(m => m.CanRebuild).ToList();
            var lost = unlocked.Where(m => !m.CanRebuild).Select(m => m.Model).ToList();
            Log.Info($"texture lock upgrade: '{doc.Title}' has {unlocked.Count} model(s) from before the lock ({lost.Count} without converted files)");

            // The ones whose converted files are gone cannot be updated here: they have to be imported again.
            var missing = lost.Count == 0 ? "" :
                "\n\n" + Count(lost.Count) + " can't be updated on this computer because its converted files are gone: import " +
                (lost.Count == 1 ? "it" : "them") + " again (" + string.Join(", ", lost) + ").";
            // With nothing rebuildable there is no choice to offer, so only the list of lost
            // models is shown.
            if (rebuild.Count == 0)
            {
                TaskDialog.Show("DalriBex", Count(lost.Count) + " in this project came from an earlier build of DalriBex for Revit." + missing);
                return;
            }

            var ask = new TaskDialog("DalriBex");
            ask.MainInstruction = "Update " + Count(rebuild.Count) + " in this project";
            ask.MainContent = (rebuild.Count == 1 ? "It was" : "They were") +
                " imported with an earlier build of DalriBex for Revit. Updating rebuilds them from their converted files and keeps their materials, sizes and placed copies. It takes about " +
                Minutes(rebuild.Count) + ", and Revit is busy until it is done." + missing;
            // Only the two command links close the dialog; closing it any other way also counts as
            // Not now.
            ask.CommonButtons = TaskDialogCommonButtons.None;
            ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Update now");
            ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Not now", "You'll be asked again the next time this project opens.");
            if (ask.Show() != TaskDialogResult.CommandLink1) return;

            var app = ((UIApplication)sender).Application;
            // One model at a time: a model that cannot be rebuilt is reported, and the rest go on.
            var failed = new List<string>();
            // Times the whole batch for the summary log line.
            var strip = Stopwatch.StartNew();
            using (var status = Busy.Show(rebuild.Count == 1
                    ? "Updating " + rebuild[0].Model
                    : $"Updating {rebuild.Count} DalriBex models",
                    "Revit is busy until it is done."))
            {
                int n = 0;
                // The height passed to Resize is the one merged in Unlocked.
                foreach (var (model, height, _) in rebuild)
                {
                    // Progress is shown per model only when there is more than one; the title
                    // already names a single model.
                    if (rebuild.Count > 1) status.Say($"Revit is busy until it is done: {model}, {++n} of {rebuild.Count}.");
                    try
                    {
                        // A failure in one model is caught here, so the remaining models are still
                        // rebuilt.
                        var how = SlotUpdater.Quietly(() => ModelResizer.Resize(app, doc, model, height, status));
                        Log.Info("texture lock upgrade: " + how);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("texture lock upgrade: " + model + " not rebuilt", ex);
                        // And into the error reports.
                        Account.Reports.Add("lock", "failed", "lock upgrade", Account.Reports.Clean(Log.Private(ex), model));
                        failed.Add(model);
                    }
                }
            }
            // Success count is total minus failures, for example 5 of 7 when two failed.
            Log.Info($"texture lock upgrade: {rebuild.Count - failed.Count} of {rebuild.Count} model(s) in '{doc.Title}' rebuilt in {strip.Elapsed.TotalSeconds:0}s");
            if (failed.Count > 0)
                TaskDialog.Show("DalriBex", Count(failed.Count) + " could not be updated: " + string.Join(", ", failed) + ". Import " + (failed.Count == 1 ? "it" : "them") + " again.");
        }

        private static string Count(int n) => n == 1 ? "1 DalriBex model" : n + " DalriBex models";

        // About 40 seconds a model.
        private static string Minutes(int models)
        {
            // Rounded to whole minutes, never under one: 1 model is 40 s, which gives a minute; 4
            // models are 160 s, which gives 3 minutes.
            int minutes = (int)Math.Max(1, Math.Round(models * 40.0 / 60));
            return minutes == 1 ? "a minute" : minutes + " minutes";
        }
    }

    /// <summary>
    /// Turns a 3ds Max scene into a mesh file that can be imported: with the bundled
    /// reader if it is there, otherwise with an installed 3ds Max.
    /// </summary>
    internal static class MaxScene
    {
        public sealed class Converted
        {
            public string File;
            /// <summary>
            /// Left null for the FBX route; the reader sets it to z.
            /// </summary>
            public string Up;
            public string By;
        }

        public static Converted ToModel(string maxFile, string workDir, System.Threading.CancellationToken cancel = default(System.Threading.CancellationToken))
        {
            Directory.CreateDirectory(workDir);
            var tried = new List<string>();

            // The bundled reader first, which writes OBJ with Z up.
            string reader = System.IO.Path.Combine(ModelImporter.ToolsDir, "MaxReader", "Ralmetec.MaxReader.exe");
            if (File.Exists(reader))
            {
                string obj = System.IO.Path.Combine(workDir, "scene.obj");
                // Exit code 3 is read below as a scene with no usable mesh; any other nonzero code
                // reports the reader's error output.
                var (code, output, error) = Busy.RunProcess(reader, TimeSpan.FromMinutes(5), cancel, maxFile, obj);
                Log.Info($"max reader on '{maxFile}': exit {code} {output.Trim()}");
                // Both a zero exit and the file existing are required; otherwise the FBX route is
                // tried.
                if (code == 0 && File.Exists(obj))
                    return new Converted { File = obj, Up = "z", By = "DalriBex Max Reader" };
                tried.Add(code == 3 ? "the scene holds no mesh the reader understands" : "reader: " + error.Trim());
            }

            // No reader, or it could not read the scene: an installed 3ds Max exports it as FBX.
            string batch = MaxBatch();
            if (batch != null)
            {
                string fbx = Path.Combine(workDir, "scene.fbx");
                // Cancellation is rethrown so it stops the import; any other failure falls through
                // to the final error.
                try { if (ExportWithMax(batch, maxFile, fbx, workDir, cancel)) return new Converted { File = fbx, By = "3ds Max" }; tried.Add("3ds Max wrote no file"); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Log.Error("3ds Max export failed: " + maxFile, ex); tried.Add("3ds Max: " + ex.Message); }
            }
            Log.Info("'" + maxFile + "' not readable: " + string.Join("; ", tried));
            // Reached when neither route produced a file, including when neither is installed.
            throw new ImportFailure(Path.GetFileName(maxFile) +
                " is a 3ds Max scene DalriBex could not read, so export it from 3ds Max as FBX or OBJ and import that.");
        }

        /// <summary>The newest 3ds Max with a batch runner beside it.</summary>
        private static string MaxBatch()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\3dsMax"))
                {
                    if (key == null) return null;
                    // Version key names are sorted numerically with invariant culture, so the
                    // newest is tried first; names that are not numbers sort as 0, last.
                    var versions = key.GetSubKeyNames().OrderByDescending(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0);
                    foreach (var v in versions)
                    {
                        using (var vk = key.OpenSubKey(v))
                        {
                            var dir = vk?.GetValue("Installdir") as string;
                            // A version is skipped when its install folder has no batch runner.
                            if (dir != null && File.Exists(Path.Combine(dir, "3dsmaxbatch.exe"))) return Path.Combine(dir, "3dsmaxbatch.exe");
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Error("looking for 3ds Max failed", ex); }
            // Registry errors are logged and treated like no 3ds Max installed.
            return null;
        }

        private static bool ExportWithMax(string batch, string maxFile, string fbx, string workDir, System.Threading.CancellationToken cancel)
        {
            // A MAXScript that 3dsmaxbatch runs on the opened scene; the output path comes in as an argument.
            string script = Path.Combine(workDir, "export.ms");
            File.WriteAllText(script,
                "-- DalriBex: the scene opened by 3dsmaxbatch, exported as FBX\n" +
                "local out = maxOps.mxsCmdLineArgs[#out]\n" +
                "FBXExporterSetParam \"EmbedTextures\" false\n" +
                "FBXExporterSetParam \"SmoothingGroups\" true\n" +
                "exportFile out #noPrompt using:FBXEXP\n");
            // The safe-scene variable is passed only to the 3ds Max process.
            var env = new System.Collections.Generic.Dictionary<string, string> { ["ADSK_3DSMAX_SAFE_SCENE"] = "1" };
            var (code, _, error) = Busy.RunProcess(batch, TimeSpan.FromMinutes(10), cancel, env,
                script, "-sceneFile", maxFile, "-mxsString", "out:" + fbx, "-listenerLog", Path.Combine(workDir, "max-listener.log"));
            Log.Info($"3ds Max export of '{maxFile}': exit {code}");
            // A nonzero exit throws with the error output, or the exit code when that is empty;
            // the caller logs it.
            if (code != 0) throw new InvalidOperationException(error.Trim().Length > 0 ? error.Trim() : $"exit code {code}");
            // An existing but empty FBX counts as no export.
            return File.Exists(fbx) && new FileInfo(fbx).Length > 0;
        }
    }
}
