using System.IO.Enumeration;
using System.Text.RegularExpressions;

namespace Ralmetec.Convert;

/// <summary>
/// Works out which files on disk a path string actually refers to.
///
/// A texture path out of a model file is often not a path on this machine. It
/// arrives with backslashes or forward slashes, with nothing but the file name,
/// or pointing at a drive that does not exist here.
///
/// A quiet miss is the worst outcome, so every lookup stays inside the roots it
/// is given and never follows a link out of them.
/// </summary>
internal static class TexturePaths
{
    /// <summary>
    /// Whether the path ends in one of the image file types.
    /// </summary>
    public static bool IsImage(string path) => ImageTypes.Contains(Path.GetExtension(path));

    /// <summary>
    /// Whether a path starts with a drive letter, a colon and a separator
    /// (C:\ or C:/) and has more after it.
    /// </summary>
    public static bool OnLocalDrive(string path) =>
        path.Length > 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\';

    /// <summary>
    /// Whether the path starts with two separators in either direction, the form of a network
    /// share; Inside turns these down rather than resolving them.
    /// </summary>
    public static bool IsShare(string path) => path.Length >= 2 && path[0] is '/' or '\\' && path[1] is '/' or '\\';

    /// <summary>
    /// The file name at the end of the path, or null when there is not one.
    /// </summary>
    public static string? FileName(string raw)
    {
        // Null, empty and whitespace-only input all give null rather than throwing.
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Both slash styles become forward slashes, which every platform splits on, and a
        // trailing separator is dropped, so "dir\tex.png/" still yields "tex.png".
        var name = Path.GetFileName(raw.Trim().Replace('\\', '/').TrimEnd('/'));
        // A name holding any character the file system forbids is treated as no name at all.
        return name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : null;
    }

    /// <summary>
    /// Where a path people wrote by hand means, when that is somewhere inside the
    /// project. A relative path can step back out of its own project
    /// (project/../other/file) and stop being one.
    /// </summary>
    public static string? Inside(string raw, string relativeTo, IReadOnlyCollection<string> roots)
    {
        // With no roots nothing can count as inside, so the answer is null before any disk access.
        if (string.IsNullOrWhiteSpace(raw) || roots.Count == 0)
            return null;
        var path = raw.Trim().Replace('/', '\\');
        // Share paths are refused outright, and only image extensions are resolved.
        if (IsShare(path) || !IsImage(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;

        // A drive letter has to be the whole of the prefix before the first colon.
        // "USD.dll:2023 ..." is a version number in a file name, not a drive.
        var colon = path.LastIndexOf(':');
        // Any colon other than the one at index 1 of a real drive prefix rejects the path.
        if (colon >= 0 && (colon != 1 || !OnLocalDrive(path)))
            return null;

        // A drive path is kept as is; anything else is taken as relative to relativeTo, with
        // leading separators stripped so Combine does not treat it as rooted.
        string full;
        try
        {
            // GetFullPath collapses ".." segments, so project\..\other\a.png is checked where it
            // really lands, not where it appears to be.
            full = Path.GetFullPath(OnLocalDrive(path) ? path : Path.Combine(relativeTo, path.TrimStart('\\')));
        }
        catch (Exception) { return null; }

        // The first root the path lies below decides the answer; later roots are not tried.
        foreach (var root in roots)
        {
            if (!Below(full, root))
                continue;

            // A file reached through a link goes somewhere outside the root, so
            // it does not count as being inside it.
            return File.Exists(full) && !Linked(full, root) ? full : null;
        }
        // Reached when the path lies below none of the roots.
        return null;
    }

    /// <summary>
    /// The file with that name anywhere under the root, nearest first, and not
    /// by following a link out of it. The name has to match exactly, ignoring
    /// case.
    /// </summary>
    public static string? Find(string root, string? name, int depth)
    {
        // A null name, a name without an image extension, or a missing root all give null without
        // scanning.
        if (name is null || !IsImage(name) || !Directory.Exists(root))
            return null;

        // Hidden and system entries are skipped, and depth bounds how far below root the scan
        // reaches.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = depth,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        // This one stops at the first file with that name, which is what
        // FirstOrDefault does, but without walking the whole drive to find it. A
        // texture normally sits somewhere sensible, and when it does not this
        // takes as long as finding out.
        var matches = new FileSystemEnumerable<string>(
            root,
            static (ref FileSystemEntry e) => e.ToFullPath(),
            options)
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
                !e.IsDirectory
                && MemoryExtensions.Equals(e.FileName, name.AsSpan(), StringComparison.OrdinalIgnoreCase),
            ShouldRecursePredicate = static (ref FileSystemEntry e) => !IsLink(ref e),
        };

        try
        {
            // The recurse predicate keeps linked folders from being entered, but a match can still
            // sit behind a link nearer the root, so each hit is checked again on the way up.
            return matches.FirstOrDefault(f => !Linked(f, root));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Every file under the root, nearest first, so a search can stop at the
    /// first one that is a texture instead of reading the name of every file in
    /// the project. Links are skipped.
    /// </summary>
    public static IEnumerable<string> Files(string root, int depth)
    {
        // Unlike Find, hidden files are included here; only system entries are skipped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = depth,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System,
        };
        // Enumeration is lazy: nothing touches the disk until the caller iterates, so errors
        // appear at that point.
        return new FileSystemEnumerable<string>(
            root,
            static (ref FileSystemEntry e) => e.ToFullPath(),
            options)
        {
            ShouldIncludePredicate = static (ref FileSystemEntry e) => !e.IsDirectory && !IsLink(ref e),
            ShouldRecursePredicate = static (ref FileSystemEntry e) => !IsLink(ref e),
        };
    }

    /// <summary>
    /// The file in this folder that is this material's texture of that role.
    ///
    /// A texture file is tagged with a role word (colour or normal) and starts
    /// with the material's name; the names are tried in the order given, and
    /// the first one that a tagged file starts with wins.
    /// </summary>
    public static string? TextureSet(string? dir, bool normal, IEnumerable<string> names)
    {
        // A null or missing folder gives null instead of throwing.
        if (dir is null || !Directory.Exists(dir))
            return null;
        // The role picks which regex tags a file; preview words rule a file out whatever its role.
        var word = normal ? normalWord : colorWord;

        // The whole candidate list is built inside the try, because the lazy scan only throws once
        // it is iterated here.
        List<string> files;
        try
        {
            // Textures sit in the folder itself or at most two levels below it.
            files = Files(dir, 2)
                .Where(f => setTypes.Contains(Path.GetExtension(f)))
                .Where(f => word.IsMatch(Path.GetFileNameWithoutExtension(f)) && !previewWord.IsMatch(Path.GetFileNameWithoutExtension(f)))
                .OrderBy(f => f.Count(ch => ch == '\\')).ThenBy(f => f.Length)
                .ToList();
        }
        catch (Exception) { return null; }
        // With no tagged files there is nothing to match the names against.
        if (files.Count == 0)
            return null;

        // Names are compared lower case with letters and digits only. Names
        // shorter than three characters are skipped: they would match almost
        // any file.
        foreach (var name in names.Where(n => n is not null).Select(Cleaned).Distinct().Where(k => k.Length >= 3))
        {
            // Files nearer the folder and with shorter names come first.
            var exact = files.FirstOrDefault(f => Cleaned(Path.GetFileNameWithoutExtension(f)).StartsWith(name, StringComparison.Ordinal));
            // An earlier name wins even when a later name would match a nearer file.
            if (exact is not null)
                return exact;
        }
        // No name of three or more cleaned characters was a prefix of any tagged file.
        return null;
    }

    /// <summary>
    /// Whether the path, after the root is made full, lies below the root.
    /// </summary>
    private static bool Below(string full, string root)
    {
        // The trailing separator stops C:\proj from also matching C:\project2.
        var top = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        // The comparison ignores case, matching the way Windows paths compare.
        return full.StartsWith(top, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the file, or any folder between it and the root, is a link.
    /// Checked on the way up rather than only on the file itself, because a
    /// directory that is a junction is the same thing: the file reads through it.
    /// </summary>
    private static bool Linked(string full, string root)
    {
        // The climb stops once the path is no longer than the root, so the root itself and
        // anything above it are never checked.
        var top = Path.GetFullPath(root).TrimEnd('\\');
        try
        {
            // The first node is the file itself; every later one is a folder between it and the
            // root.
            for (var node = full; node is not null && node.Length > top.Length;
                 node = Path.GetDirectoryName(node))
            {
                // The file is read as a FileInfo and the folders as DirectoryInfo, so each
                // attribute read matches its kind.
                var info = node == full ? (FileSystemInfo)new FileInfo(node) : new DirectoryInfo(node);
                // Only a reparse point that reports a link target counts; other reparse points
                // pass.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 && info.LinkTarget is not null)
                    return true;
            }
            // No link was found anywhere between the file and the root.
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// A junction is a link as far as this is concerned: it points somewhere that
    /// is not below it, and following it from a scan means walking that place.
    /// </summary>
    private static bool IsLink(ref FileSystemEntry e)
    {
        // Entries without the reparse flag are plain files or folders and are never links.
        if ((e.Attributes & FileAttributes.ReparsePoint) == 0)
            return false;
        // The full path is needed because FileSystemInfo is what exposes LinkTarget.
        var full = e.ToFullPath();
        // Any failure reading the link counts as a link, so the entry is skipped rather than
        // followed.
        try
        {
            // Reading the entry as its own kind keeps LinkTarget accurate for both files and
            // folders.
            FileSystemInfo info = e.IsDirectory ? new DirectoryInfo(full) : new FileInfo(full);
            return info.LinkTarget is not null;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Letters and digits only, lower case: a folder called MY-project matches a
    /// texture called my_project.
    /// </summary>
    internal static string Cleaned(string s) =>
        new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The colour and normal roles, and the words that say a file is a preview.
    /// The word may stand anywhere in the file name, set off by anything but a
    /// letter.
    /// </summary>
    private static readonly Regex colorWord =
        new(@"(^|[^a-z])(base_?colou?r|albedo|diffuse|diff|colou?r|col|alb)([^a-z]|$)",
            RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches normal, normalgl, nrm, nor and nrml set off by a non-letter; "nor" also matches a
    /// name like "nor_wall".
    /// </summary>
    private static readonly Regex normalWord =
        new(@"(^|[^a-z])(normal|normalgl|nrm|nor|nrml)([^a-z]|$)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Any file carrying one of these words is dropped from a texture set, even if it has a role
    /// word.
    /// </summary>
    private static readonly Regex previewWord =
        new(@"(^|[^a-z])(preview|thumb|thumbnail|render)([^a-z]|$)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The image types a texture set is looked for among.
    /// </summary>
    private static readonly HashSet<string> setTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff",
    };

    /// <summary>
    /// The wider set used by IsImage; Inside and Find also accept tga, gif, webp, dds, exr and hdr.
    /// </summary>
    public static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".bmp", ".tif", ".tiff", ".tga",
        ".gif", ".webp", ".dds", ".exr", ".hdr",
    };
}
