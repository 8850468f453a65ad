using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmetec.Revit
{
    // A trail of what the addin did, for the people who ask why it
    // did it - what became of a drop, and why. Local to the machine,
    // with a size cap, and nothing leaves it unless someone attaches it.
    internal static class Log
    {
        private static readonly object gate = new object();
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IDCOLAB");
        public static string FilePath => Path.Combine(Dir, "importer.log");
        public static string OldPath => Path.Combine(Dir, "importer.old.log");
        // "yyyy-MM-dd HH:mm:ss.fff zzz", with the offset the machine
        // had at the time.
        public const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz";

        public static void Info(string message) => Write("INFO", message);
        public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);
        public static void Error(string message) => Write("ERROR", message);

        // Text fit to be passed on: collapsed to one line, with the
        // profile path, e-mail addresses and anything that looks like a
        // sign-in token masked out.
        private static readonly Regex email = new Regex(@"[^\s@""'<>(),;:]+@[^\s@""'<>(),;:]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        /// <summary>
        /// A token is a run starting eyJ with dot-joined parts, or any run of 32 or more word
        /// characters or hyphens.
        /// </summary>
        private static readonly Regex token = new Regex(@"\beyJ[\w-]+(\.[\w-]*)*|\b[\w-]{32,}", RegexOptions.Compiled);
        private static readonly string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string Private(string text, int max = 200)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Whitespace, newlines included, becomes single spaces, so one message stays on one
            // log line.
            var s = Regex.Replace(text, @"\s+", " ").Trim();
            if (!string.IsNullOrEmpty(profile)) s = NetFramework.Replace(s, profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            // Addresses are masked before tokens, so a long address is replaced whole rather than
            // partly.
            s = token.Replace(email.Replace(s, "(email)"), "(token)");
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        // The type and the words, not the stack.
        public static string Private(Exception ex) => ex.GetType().Name + ": " + Private(ex.Message, 300);

        private static void Write(string level, string message)
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Dir);
                    // Rotation is checked before every write, so the file passes RotateAt by at
                    // most one message.
                    Rotate(FilePath);
                    File.AppendAllText(FilePath, DateTimeOffset.Now.ToString(StampFormat, CultureInfo.InvariantCulture)
                        + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // The trail is never worth a dialog.
            }
        }

        private const string OffsetLine = "#offset ";
        public const string LocalStampFormat = "yyyy-MM-dd HH:mm:ss.fff";
        internal const long RotateAt = 4L * 1024 * 1024;
        internal const long KeepNewest = 1L * 1024 * 1024;
        private static DateTime nextRotation; // after a failed rotation, not tried again for a minute

        /// <summary>How many bytes were rotated away before the file's current start, read from its first line; 0 when that line is not ours.</summary>
        public static long Earlier(Stream stream, out int headerLength)
        {
            headerLength = 0;
            stream.Seek(0, SeekOrigin.Begin);
            var start = new byte[48];
            int read = 0, got;
            while (read < start.Length && (got = stream.Read(start, read, start.Length - read)) > 0) read += got;
            var text = Encoding.ASCII.GetString(start, 0, read);
            int end = text.IndexOf('\n');
            if (!text.StartsWith(OffsetLine, StringComparison.Ordinal) || end < 0) return 0;
            if (!long.TryParse(text.Substring(OffsetLine.Length, end - OffsetLine.Length).Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var offset) || offset < 0) return 0;
            headerLength = end + 1;
            return offset;
        }

        // Once the file reaches RotateAt, the whole of it is copied to
        // OldPath and the newest KeepNewest bytes, from a line start, are
        // kept behind a header counting everything cut so far.
        internal static void Rotate(string path)
        {
            // After a failure, writes skip rotation for a minute instead of reading the whole file
            // again each time.
            if (System.DateTime.UtcNow < nextRotation) return;
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < RotateAt) return;
            nextRotation = DateTime.UtcNow.AddMinutes(1);
            // Written beside it, then moved over it in one step.
            var stray = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var content = File.ReadAllBytes(path);
                long dropped;
                int headerLength, cut;
                byte[] header;
                using (var file = new MemoryStream(content, false))
                    dropped = Earlier(file, out headerLength);
                // The cut never falls inside the old header. For a 4 MiB file, cut starts at 4 MiB
                // minus 1 MiB, then moves forward to the next line start.
                cut = (int)Math.Max(headerLength, content.Length - KeepNewest);
                while (cut < content.Length && cut > 0 && content[cut - 1] != '\n') cut++;
                // The new count adds the body bytes cut now to those cut before: with 500 earlier,
                // a 20-byte header and a cut at 3,145,748, it becomes 3,146,228.
                header = Encoding.ASCII.GetBytes(OffsetLine + (dropped + cut - headerLength).ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
                using (var kept = new FileStream(stray, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    kept.Write(header, 0, header.Length);
                    kept.Write(content, cut, content.Length - cut);
                }
                // OldPath is overwritten each time and so keeps only the last file before
                // rotation, header included.
                File.WriteAllBytes(OldPath, content);
                NetFramework.Move(stray, path, true);
                // Success clears the wait, so the next write checks the size again at once.
                nextRotation = DateTime.MinValue;
            }
            catch
            {
                // The rotation is never worth the write.
                try { File.Delete(stray); }
                catch { }
            }
        }
    }
}
