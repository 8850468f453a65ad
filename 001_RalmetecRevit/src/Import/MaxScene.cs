using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// A 3ds Max scene turned into a mesh file Revit can import: by the bundled reader where it is
    /// installed, otherwise by 3ds Max itself running the export in batch mode. When neither can, the
    /// file is refused with a line saying so.
    /// </summary>
    static class MaxScene
    {
        /// <summary>
        /// Converted is what ToModel returns: the written mesh file, the reader's up axis ("z";
        /// left null for the 3ds Max export), and which tool produced it.
        /// </summary>
        public sealed class Converted
        {
            public string File;
            public string Up, By;
        }

        /// <summary>
        /// Gives back the scene as an OBJ written by the reader, or as an FBX written by 3ds Max.
        /// </summary>
        public static Converted ToModel(string maxFile, string workDir, CancellationToken cancel = default)
        {
            // Both routes write into workDir, so it must exist before either runs.
            Directory.CreateDirectory(workDir);
            // Collects why each route failed, so the refusal can log every reason on one line.
            var asked = new List<string>();

            // The bundled reader, where it is installed.
            string reader = Path.Combine(ModelImporter.ToolsDir, "MaxReader", "Ralmetec.MaxReader.exe");
            if (File.Exists(reader))
            {
                string mesh = Path.Combine(workDir, "scene.obj");
                var (exit, report, err) = Busy.RunProcess(reader, TimeSpan.FromMinutes(5), cancel, maxFile, mesh);
                Log.Info($"max reader on '{maxFile}': exit {exit} {report.Trim()}");
                // Success needs both a zero exit and the mesh file on disk.
                if (exit == 0 && File.Exists(mesh))
                    return new Converted { File = mesh, Up = "z", By = "DalriBex Max Reader" };
                // Exit code 3 is the reader's own "no usable mesh" answer; any other failure keeps
                // its error text.
                asked.Add(exit == 3 ? "the scene holds no mesh the reader understands" : "reader: " + err.Trim());
            }

            var batch = MaxBatch();
            if (batch != null)
            {
                // FBX rather than OBJ, so the smoothing groups ride along.
                string fbx = Path.Combine(workDir, "scene.fbx");
                try
                {
                    // False means 3ds Max exited cleanly but left no FBX, or an empty one.
                    if (ExportWithMax(batch, maxFile, fbx, workDir, cancel))
                        return new Converted { File = fbx, By = "3ds Max" };
                    asked.Add("3ds Max wrote no file");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // Cancellation is rethrown above so it stops the whole import; any other error
                    // only becomes one more reason in the list.
                    Log.Error("3ds Max export failed: " + maxFile, e);
                    asked.Add("3ds Max: " + e.Message);
                }
            }

            // Reached only when no route produced a file.
            Log.Info($"'{maxFile}' not readable: " + string.Join("; ", asked));
            throw new ImportFailure(Path.GetFileName(maxFile) +
                " is a 3ds Max scene DalriBex could not read, so export it from 3ds Max as FBX or OBJ and import" +
                " that.");
        }

        // -----------------------------------------------------------------------------------------
        // 3ds Max itself, taking the scene on headless and writing the mesh it holds.

        static string MaxBatch()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\3dsMax"))
                {
                    // No 3ds Max key means 3ds Max is taken as not installed, and only the reader
                    // is tried.
                    if (key == null) return null;
                    // The newest version installed.
                    foreach (var version in key.GetSubKeyNames().OrderByDescending(v => double.TryParse(v,
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0))
                        using (var VersionKey = key.OpenSubKey(version))
                        {
                            // Versions whose install folder lacks the batch executable are skipped
                            // in favour of the next older one.
                            string dir = VersionKey?.GetValue("Installdir") as string;
                            if (dir != null && File.Exists(Path.Combine(dir, "3dsmaxbatch.exe")))
                                return Path.Combine(dir, "3dsmaxbatch.exe");
                        }
                }
            }
            catch (Exception e) { Log.Error("looking for 3ds Max failed", e); }
            // A registry error is logged and treated like no install, so the 3ds Max route is
            // skipped.
            return null;
        }

        static bool ExportWithMax(string batch, string maxFile, string fbx, string workDir, CancellationToken cancel)
        {
            // The script takes the output path from its "out" command-line argument, which the run
            // below passes as "out:" plus the FBX path.
            string ms = Path.Combine(workDir, "export.ms");
            // Textures are not embedded and smoothing groups are kept.
            File.WriteAllText(ms,
                "-- DalriBex: the scene opened by 3dsmaxbatch, exported as FBX\n" +
                "local out = maxOps.mxsCmdLineArgs[#out]\n" +
                "FBXExporterSetParam \"EmbedTextures\" false\n" +
                "FBXExporterSetParam \"SmoothingGroups\" true\n" +
                "exportFile out #noPrompt using:FBXEXP\n");
            // Ten minutes, against five for the reader.
            var (exit, _, err) = Busy.RunProcess(batch, TimeSpan.FromMinutes(10), cancel,
                new Dictionary<string, string> { ["ADSK_3DSMAX_SAFE_SCENE"] = "1" },
                ms, "-sceneFile", maxFile, "-mxsString", "out:" + fbx,
                "-listenerLog", Path.Combine(workDir, "max-listener.log"));   // inside the work directory
            Log.Info($"3ds Max export of '{maxFile}': exit {exit}");
            // A non-zero exit throws with stderr, or with the bare exit code when stderr is empty.
            // The caller logs it as a reason.
            if (exit != 0) throw new InvalidOperationException(err.Trim().Length > 0 ? err.Trim() : $"exit code {exit}");
            // An empty FBX counts as no file.
            return File.Exists(fbx) && new FileInfo(fbx).Length > 0;
        }

    }
}
