using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// The models a chosen or dropped file holds: a model file is itself; an archive is unpacked into
    /// the cache and gives every model inside, with its folder to look for textures in.
    /// </summary>
    internal static class ModelSource
    {
        public sealed class Found
        {
            public string File { get; set; }
            /// <summary>Where the model's textures are looked for; null for a model file chosen as is.</summary>
            public string SearchRoot { get; set; }
        }

        // The Import dialog's filter.
        private static readonly HashSet<string> models = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".fbx", ".obj", ".gltf", ".glb", ".dae", ".3ds", ".ply", ".usdz", ".usd", ".usda", ".usdc", ".skp", ".3dm", ".max", ".blend",
        };
        private static readonly HashSet<string> archives = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z" };

        /// <summary>Whether the file is one the import takes, by its extension alone: this runs
        /// while something is dragged over Revit.</summary>
        public static bool HasModel(string path)
        {
            string extension = Path.GetExtension(path ?? "");
            return models.Contains(extension) || archives.Contains(extension);
        }

        public static List<Found> Open(string path, CancellationToken cancel)
        {
            string extension = Path.GetExtension(path);
            if (models.Contains(extension)) return new List<Found> { new Found { File = path } };
            if (!archives.Contains(extension)) return new List<Found>();

            string folder = Unpack(path, cancel);
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => models.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new Found { File = f, SearchRoot = folder })
                .ToList();
        }

        /// <summary>The archive's files in a folder of their own under the cache, unpacked once:
        /// the folder is marked .unpacked when complete, and a marked folder is used again.</summary>
        private static string Unpack(string archive, CancellationToken cancel)
        {
            var info = new FileInfo(archive);
            // The same archive, unchanged, always lands in the same folder.
            string key = NetFramework.ToHexString(NetFramework.HashData(System.Text.Encoding.UTF8.GetBytes(
                info.FullName.ToLowerInvariant() + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks)), 0, 6).ToLowerInvariant();
            string unit = Path.Combine(CacheFolders.Unzipped, Naming.Slug(Path.GetFileNameWithoutExtension(archive)) + "_" + key);
            string folder = Path.Combine(unit, "files");
            CacheFolders.Used(unit);
            if (File.Exists(Path.Combine(folder, ".unpacked"))) return folder;

            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            if (Path.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                using (var zip = ZipFile.OpenRead(archive))
                    foreach (var entry in zip.Entries)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                        // An entry naming a place outside the folder is not written.
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
            else
                using (var packed = ArchiveFactory.Open(archive, new SharpCompress.Readers.ReaderOptions()))
                    foreach (var entry in packed.Entries.Where(e => !e.IsDirectory))
                    {
                        cancel.ThrowIfCancellationRequested();
                        entry.WriteToDirectory(folder, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                    }
            File.WriteAllText(Path.Combine(folder, ".unpacked"), archive);
            return folder;
        }
    }
}
