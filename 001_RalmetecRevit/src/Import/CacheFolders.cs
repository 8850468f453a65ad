using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Ralmetec.Revit.Library;

namespace Ralmetec.Revit.Import
{
    // All of the plugin's on-disk data, and how it is kept from piling up:
    //   <logs>\cache\<stem>_<time>      one work folder per import (NewWork)
    //   <logs>\cache\unzipped           unpacked library archives
    //   <library>\cache                 downloaded archives
    //   %TEMP%\IDCOLAB\variants         generated variants
    // Nothing unused for less than a day is removed. A work folder without a
    // report goes after a day; once its report is older than a month only the
    // report stays; otherwise its scaled_* folders and plain.obj go after a
    // day unused. The other pools are cut oldest first while over their cap
    // or older than a month. A folder is removed through a rename to .trash-*,
    // so it is never seen half deleted; leftover trash goes in the next round.
    internal static class CacheFolders
    {
        /// <summary>
        /// Folders younger than this are never deleted.
        /// </summary>
        static readonly TimeSpan Fresh = TimeSpan.FromDays(1);   // never deleted below this age
        static readonly TimeSpan Kept = TimeSpan.FromDays(30);   // reports age out after this
        /// <summary>
        /// 2L &lt;&lt; 30 = 2,147,483,648 bytes.
        /// </summary>
        const long UnzippedCap = 2L << 30;                       // 2 GB
        const long LibraryCap = 2L << 30;                        // 2 GB
        const string Trash = ".trash-";                          // name prefix of a folder being removed
        static readonly object gate = new object();              // serializes folder renames
        /// <summary>
        /// Matches the "_yyyyMMdd_HHmmss" suffix of NewWork names, with the optional "_n" it adds
        /// on a name clash.
        /// </summary>
        static readonly Regex workName = new Regex(@"_\d{8}_\d{6}(_\d+)?$");

        public static string Root { get { return Path.Combine(Log.Dir, "cache"); } }
        public static string Unzipped { get { return Path.Combine(Root, "unzipped"); } }

        static string Variants
        {
            get { return Path.Combine(Path.GetTempPath(), "DALRIBEX", "variants"); }
        }

        // A fresh private folder under the cache for one import's work, named
        // after the input file plus a timestamp; concurrent imports of the same
        // file still end up in different folders.
        public static string NewWork(string file)
        {
            var stem = Naming.Slug(Path.GetFileNameWithoutExtension(file));
            // Keeps the folder name within 80 characters plus the timestamp suffix.
            if (stem.Length > 80) stem = stem.Substring(0, 80);
            var work = Path.Combine(Root,
                string.Format("{0}_{1:yyyyMMdd_HHmmss}", stem, DateTime.Now));
            var folder = work;
            int n = 2;
            // A clash gets the suffix _2, then _3, and so on, which workName still matches.
            while (Directory.Exists(folder))
                folder = work + "_" + n++;
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Whether a path points at an import's report.json, not directly under
        // the root but inside a folder NewWork created.
        public static bool IsReport(string path)
        {
            try
            {
                // UNC paths are rejected before GetFullPath, so no network path is ever resolved.
                if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\") || path.StartsWith("//"))
                    return false;
                var full = Path.GetFullPath(path);
                var folder = Path.GetDirectoryName(full);
                return string.Equals(Path.GetFileName(full), "report.json",
                           StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(Root),
                           StringComparison.OrdinalIgnoreCase)
                    && workName.IsMatch(Path.GetFileName(folder));
            }
            catch (Exception) { return false; }
        }

        // Marks a folder as used now, creating it if needed.
        public static void Used(string folder)
        {
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    // The write time is the time of use that every cleaning rule reads.
                    Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow);
                }
                catch (Exception ex) { Log.Info("cache: not marked used: " + Log.Private(ex)); }
            }
        }

        // One cleaning round, two minutes after start, on a background thread
        // at lowest priority.
        public static void Start()
        {
            new Thread(() =>
            {
                try
                {
                    // Waiting two minutes keeps the cleaning round away from start-up work.
                    Thread.Sleep(TimeSpan.FromMinutes(2));
                    Clean();
                }
                catch (Exception ex) { Log.Error("cache cleaning failed", ex); }
            }){ IsBackground = true, Priority = ThreadPriority.Lowest,
                Name = "DalriBex cache cleaning" }.Start();
        }

        internal static void Clean()
        {
            var stopwatch = Stopwatch.StartNew();
            var work = WorkFolders();
            var unzipped = Lru(Unzipped, UnzippedCap);
            var library = Lru(LibraryClient.Cache, LibraryCap);
            var variants = OldFiles(Variants);
            Log.Info("cache: freed " + Mb(work) + " MB of import folders, " +
                Mb(unzipped) + " MB of unpacked archives, " +
                Mb(library) + " MB of library downloads, " +
                string.Format("{0} MB of variants in {1:0.0}s", Mb(variants),
                    stopwatch.Elapsed.TotalSeconds));
        }

        static string Mb(long bytes)
        {
            // For example, 3,145,728 bytes prints as "3"; rounding uses the invariant culture.
            return (bytes / 1048576.0).ToString("0",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        // Import folders: trash goes, a folder without a report goes after a
        // day, a folder whose report is past a month keeps only the report,
        // and otherwise scaled_* folders and plain.obj go after a day unused.
        static long WorkFolders()
        {
            if (!Directory.Exists(Root))
                return 0;
            long freed = 0;
            var now = DateTime.UtcNow;
            foreach (var unit in Directory.GetDirectories(Root))
            {
                var name = Path.GetFileName(unit);
                // Trash is removed without a recheck; it is never in use.
                if (name.StartsWith(Trash, StringComparison.Ordinal))
                    freed += Retire(unit, false);
                else if (workName.IsMatch(name) && !IsLink(unit))
                {
                    var report = Path.Combine(unit, "report.json");
                    if (!File.Exists(report))
                    {
                        // Without a report the folder's own write time decides its age.
                        if (now - Directory.GetLastWriteTimeUtc(unit) > Fresh)
                            freed += Retire(unit, true);
                    }
                    else if (now - File.GetLastWriteTimeUtc(report) > Kept)
                    {
                        // Entries go without recheck, because an aged-out report means the whole
                        // import is old.
                        foreach (var entry in Directory.GetFileSystemEntries(unit))
                            if (!string.Equals(Path.GetFileName(entry), "report.json",
                                    StringComparison.OrdinalIgnoreCase))
                                freed += Retire(entry, false);
                    }
                    else
                    {
                        foreach (var scaled in Directory.GetDirectories(unit, "scaled_*"))
                            if (now - Directory.GetLastWriteTimeUtc(scaled) > Fresh)
                                freed += Retire(scaled, true);
                        var plain = Path.Combine(unit, "plain.obj");
                        if (File.Exists(plain) && now - File.GetLastWriteTimeUtc(plain) > Fresh)
                            freed += Retire(plain, true);
                    }
                }
            }
            return freed;
        }

        // A pool cut oldest first: nothing younger than a day, and within a
        // month only while the pool is over its cap.
        static long Lru(string root, long cap)
        {
            if (!Directory.Exists(root))
                return 0;
            long freed = 0;
            var now = DateTime.UtcNow;
            var entries = new List<(string Path, DateTime Used, long Size)>();
            foreach (var entry in Directory.GetFileSystemEntries(root))
            {
                if (Path.GetFileName(entry).StartsWith(Trash, StringComparison.Ordinal))
                    freed += Retire(entry, false);
                else if (!IsLink(entry))
                {
                    if (Directory.Exists(entry))
                        freed += Leftovers(entry, now);
                    // Size is taken after leftovers are removed, so the total reflects what
                    // remains.
                    entries.Add((entry, LastUse(entry), Size(entry)));
                }
            }
            long total = entries.Sum(e => e.Size);
            // The sort order is by last use, not by size.
            foreach (var entry in entries.OrderBy(e => e.Used))
            {
                // Every later entry is younger still, so nothing past this point can be removed.
                if (now - entry.Used < Fresh)
                    break;
                // Entries are sorted oldest first, so once one entry is within a month and the
                // pool is under its cap, every later entry is too.
                if (now - entry.Used <= Kept && total <= cap)
                    break;
                long took = Retire(entry.Path, true);
                // A spared entry (used meanwhile) still counts toward the total, but one that is
                // already gone, for example removed by another process, no longer does.
                if (took > 0 || !Exists(entry.Path))
                    total -= entry.Size;
                freed += took;
            }
            return freed;
        }

        // Unfinished leftovers inside a pool entry: folders without their
        // .unpacked marker and .part downloads, unused for a day. The entry
        // keeps its own time of use.
        static long Leftovers(string unit, DateTime now)
        {
            long freed = 0;
            var used = Directory.GetLastWriteTimeUtc(unit);
            foreach (var entry in Directory.GetFileSystemEntries(unit))
            {
                var unfinished = Directory.Exists(entry)
                    ? !File.Exists(Path.Combine(entry, ".unpacked"))
                    : entry.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
                // Only unfinished items are removed here; finished ones are left to the pool's own
                // age and cap rules.
                if (unfinished && now - LastUse(entry) > Fresh)
                    freed += Retire(entry, false);
            }
            if (freed > 0)
            {
                // Deleting children updates the folder's write time; restoring it keeps the
                // entry's real time of use for ordering by age.
                try { Directory.SetLastWriteTimeUtc(unit, used); }
                catch (Exception) { }
            }
            return freed;
        }

        static long OldFiles(string folder)
        {
            if (!Directory.Exists(folder))
                return 0;
            long freed = 0;
            var now = DateTime.UtcNow;
            foreach (var file in Directory.GetFiles(folder))
                if (now - File.GetLastWriteTimeUtc(file) > Fresh)
                    freed += Retire(file, false);
            return freed;
        }

        // Removes a file, or a folder through a rename to .trash-*; with
        // recheck a folder used meanwhile is spared. Returns the bytes freed.
        static long Retire(string path, bool recheck)
        {
            try
            {
                if (File.Exists(path))
                {
                    long length = new FileInfo(path).Length;
                    File.Delete(path);
                    return length;
                }
                if (!Directory.Exists(path))
                    return 0;
                // Eight hex characters of a new GUID make the trash name unique next to the
                // folder.
                var trash = Path.Combine(Path.GetDirectoryName(path),
                    Trash + Guid.NewGuid().ToString("N").Substring(0, 8));
                lock (gate)
                {
                    // Used takes the same lock, so a folder marked used cannot be moved away
                    // between this check and the rename.
                    if (recheck && DateTime.UtcNow - LastUse(path) < Fresh)
                        return 0;
                    // After the rename the original name is gone at once; a failed delete leaves
                    // only a .trash-* folder, which the next round removes.
                    Directory.Move(path, trash);
                }
                // Measured after the rename so that the bytes counted are the ones actually
                // deleted.
                long size = Size(trash);
                Directory.Delete(trash, true);
                return size;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A locked or protected entry is skipped for this round and counts as 0 bytes
                // freed.
                return 0;
            }
        }

        static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        static bool IsLink(string path)
        {
            // If the attributes cannot be read, the path is treated as a link and left alone.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }

        static DateTime LastUse(string path)
        {
            if (Directory.Exists(path))
                return Directory.GetLastWriteTimeUtc(path);
            return File.GetLastWriteTimeUtc(path);
        }

        // Bytes below a path, not following links.
        static long Size(string path)
        {
            if (File.Exists(path))
                return new FileInfo(path).Length;
            long size = 0;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                try
                {
                    foreach (var info in dir.EnumerateFileSystemInfos())
                    {
                        // Reparse points are neither followed nor counted, so a link cannot pull
                        // outside data into the total.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;
                        if (info is DirectoryInfo sub)
                            pending.Push(sub);
                        else
                            size += ((FileInfo)info).Length;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
            return size;
        }
    }
}
