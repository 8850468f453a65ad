using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Ralmetec.Revit.Import
{
    // A .blend file is Blender's own format and nothing in Revit can read it, so
    // Blender does the reading. blend-export.py imports the file and writes a glTF,
    // and that glTF is what the rest of DALRIBEX already converts.
    //
    // The registry shows what has Blender on this computer already, and the
    // standard install folders cover the installs that never wrote a key.
    internal static class BlendScene
    {
        // Opening a scene file and writing a glTF the whole model is inside, so this
        // is generous; a process that never exits would otherwise hold the worker
        // and the desktop until the user quit Revit.
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

        // Imports the file headless and hands back the glTF.
        // --factory-startup keeps the startup file of the person at this Blender out
        // of the run, and --disable-autoexec keeps scripts inside the .blend from
        // running. The roots go on the command line after the script.
        public static string ToModel(string blendFile, string workDir, IEnumerable<string> roots,
            System.Threading.CancellationToken cancel = default)
        {
            string name = Path.GetFileName(blendFile);
            string blender = Blender();
            if (blender == null)
            {
                throw new ImportFailure(name + " needs Blender on this computer, so install it free from blender.org or export the model from Blender as FBX or glTF.", null);
            }
            Directory.CreateDirectory(workDir);
            string script = Path.Combine(workDir, "export.py");
            // The bundled script is written out again on every run, replacing any export.py left
            // in the work folder.
            using (var source = typeof(BlendScene).Assembly.GetManifestResourceStream("blend-export.py"))
            using (var file = File.Create(script)) { source.CopyTo(file); }
            string glb = Path.Combine(workDir, "scene.glb");
            List<string> args = new List<string> {
                "--background", "--factory-startup", "--disable-autoexec", blendFile,
                "--python", script, "--python-exit-code", "2", "--", glb
            };
            // Blank roots are dropped and repeats are removed ignoring case, so each root reaches
            // the script once.
            args.AddRange(roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase));
            // Everything after "--" goes to the script rather than to Blender: the output path
            // first, then the roots. The script's own errors exit with code 2 because of
            // --python-exit-code.
            var (code, stdout, stderr) = Busy.RunProcess(blender, Timeout, cancel, args.ToArray());
            // The script's own lines are kept in the log, shortened, because
            // Blender's error text can name any path it failed to open.
            foreach (string line in stdout.Split('\n').Where(l => l.StartsWith("DalriBex:")))
            {
                Log.Info("blender: " + Log.Private(line.Trim(), 200));
            }
            Log.Info($"Blender {Version(blender)} export of '{blendFile}': exit {code}");
            // A zero exit alone is not enough; an empty or absent scene.glb counts as failure too.
            if (code == 0 && File.Exists(glb) && new FileInfo(glb).Length > 0)
            {
                return glb;
            }
            // Only the last 12 non-empty lines of both streams are kept. The double Reverse keeps
            // them in their original order.
            string why = string.Join(" | ", (stdout + "\n" + stderr).Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0).Reverse().Take(12).Reverse());
            Log.Info("blender said: " + Log.Private(why, 200));
            throw new ImportFailure("Blender " + Version(blender).ToString(2) + " could not open " + name + ", so update Blender or export the model from Blender as FBX or glTF.", null);
        }

        // The executable behind .blend first, then the installs listed in the
        // uninstall keys and the standard folders; the newest one found wins.
        private static string Blender()
        {
            var candidates = new List<string>();
            try
            {
                using (RegistryKey extension = Registry.ClassesRoot.OpenSubKey(".blend"))
                {
                    string prog = extension?.GetValue(null) as string;
                    if (prog != null && prog.Length > 0)
                    {
                        using (RegistryKey opener = Registry.ClassesRoot.OpenSubKey(prog + @"\shell\open\command"))
                        {
                            string command = opener?.GetValue(null) as string;
                            if (command != null)
                            {
                                string program = Program(command);
                                if (program != null)
                                {
                                    // Only the folder of the registered program is used, and
                                    // blender.exe is looked for there.
                                    candidates.Add(Path.Combine(Path.GetDirectoryName(program), "blender.exe"));
                                }
                            }
                        }
                    }
                }
                // Installs listed in the uninstall keys for every machine and every
                // person, which is where a per-user install with no file
                // association turns up.
                foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    foreach (var keys in new[] {
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    {
                        using (RegistryKey keys2 = hive.OpenSubKey(keys))
                        {
                            foreach (var name in keys2?.GetSubKeyNames() ?? new string[0])
                            {
                                using (RegistryKey one = keys2.OpenSubKey(name))
                                {
                                    // Entries with no DisplayName, or one not starting with
                                    // "Blender", are skipped; the ?? true covers the null case.
                                    if (!(one?.GetValue("DisplayName") as string)?.StartsWith("Blender", StringComparison.OrdinalIgnoreCase) ?? true)
                                    {
                                        continue;
                                    }
                                    string folder = one.GetValue("InstallLocation") as string;
                                    if (folder != null && folder.Trim().Length > 0)
                                    {
                                        // Install locations are sometimes stored quoted, so
                                        // surrounding quotes are stripped before the path is
                                        // joined.
                                        candidates.Add(Path.Combine(folder.Trim().Trim('"'), "blender.exe"));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("looking for Blender in the registry failed", ex);
            }
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }
                try
                {
                    string foundation = Path.Combine(root, "Blender Foundation");
                    if (Directory.Exists(foundation))
                    {
                        // Each subfolder under Blender Foundation is one install, for example one
                        // per version.
                        candidates.AddRange(Directory.GetDirectories(foundation).Select(d => Path.Combine(d, "blender.exe")));
                    }
                }
                catch (Exception)
                {
                }
                // Added without checking; whether the file exists is tested once for all
                // candidates below.
                candidates.Add(Path.Combine(root, @"Steam\steamapps\common\Blender\blender.exe"));
            }
            // Returns null when no candidate exists. Unreadable versions come out as 0.0 and sort
            // last, and paths that differ only in case count once.
            return candidates.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(Version).FirstOrDefault();
        }

        // The program out of a registered command line, which may be quoted and
        // may carry its arguments after, and an empty line reads as nothing.
        private static string Program(string line)
        {
            line = line.Trim();
            // A quoted line takes the text between the first two quotes, so "\"C:\\B\\b.exe\"
            // \"%1\"" gives C:\B\b.exe. With no closing quote the length becomes 0 and first is
            // empty. An unquoted line is cut at the first space.
            string first = line.StartsWith("\"") ? line.Substring(1, Math.Max(0, line.IndexOf('"', 1) - 1)) : line.Split(' ')[0];
            try
            {
                // Relative or empty names give null, and so do names with characters a path cannot
                // hold, which throw here.
                return Path.IsPathRooted(first) ? first : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        // The file version of blender.exe, or 0.0 when it cannot be read, so that
        // the newest of the installs found can be taken.
        private static Version Version(string exe)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                // Only major, minor and build are compared; the revision is ignored.
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            }
            catch (Exception)
            {
                return new Version(0, 0);
            }
        }
    }
}
