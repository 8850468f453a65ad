/*
 * Gives .NET Framework 4.8 code the newer helpers it calls: hex text, random bytes, SHA-256,
 * string replacement and splitting, file moves, clamping, killing a whole process tree, importing
 * a P-256 key, a lazy file search, and cancellable accepts, reads and writes. Cancellation works
 * by stopping the listener or closing the stream on the token, so an operation already waiting
 * ends. Killing a tree first finds the children by parent id, through WMI on Windows and /proc
 * elsewhere. Arguments added through ArgumentList are quoted one by one and appended to the same
 * ProcessStartInfo.Arguments text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmetec.Revit
{
    /// <summary>
    /// The newer .NET calls this .NET Framework 4.8 code makes, written for 4.8: called by name
    /// where 4.8 has no such member, or as extensions where the code calls them on the instance.
    /// </summary>
    internal static class NetFramework
    {
        /// <summary>
        /// Hexes the whole array; for example { 0x0A, 0xFF } gives "0AFF".
        /// </summary>
        public static string ToHexString(byte[] bytes) => ToHexString(bytes, 0, bytes.Length);

        /// <summary>Upper-case hex, two digits a byte.</summary>
        public static string ToHexString(byte[] bytes, int offset, int count)
        {
            var text = new StringBuilder(count * 2);
            for (int i = offset; i < offset + count; i++) text.Append(bytes[i].ToString("X2"));
            return text.ToString();
        }

        /// <summary>Cryptographically random bytes.</summary>
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>SHA-256.</summary>
        public static byte[] HashData(byte[] data)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        /// <summary>
        /// An empty or null oldValue returns s unchanged. Otherwise the search resumes after each
        /// match, so replacement text is never searched again. For example, "aXbx" with "x" to "-"
        /// under OrdinalIgnoreCase matches at 1 and 3 and gives "a-b-".
        /// </summary>
        public static string Replace(string s, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(oldValue)) return s;
            var result = new StringBuilder();
            int at = 0, hit;
            while ((hit = s.IndexOf(oldValue, at, comparison)) >= 0)
            {
                result.Append(s, at, hit - at).Append(newValue);
                at = hit + oldValue.Length;
            }
            return result.Append(s, at, s.Length - at).ToString();
        }

        /// <summary>
        /// File.Move on 4.8 cannot overwrite, so an existing target is replaced in place, with no
        /// backup kept.
        /// </summary>
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Replace(from, to, null);
            else File.Move(from, to);
        }

        /// <summary>
        /// A NaN fails both comparisons and comes back as NaN.
        /// </summary>
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        /// <summary>
        /// Wraps the single separator in an array, because 4.8 has only the array overloads.
        /// </summary>
        public static string[] Split(string s, char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        public static string[] Split(string s, string separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        /// <summary>Ends the process and every process it started.</summary>
        public static void Kill(Process process, bool entireTree)
        {
            // Children are found and killed first, depth-first, because the lookup goes by the
            // parent's id. A child that fails to die is ignored, so the parent is still killed.
            if (entireTree)
                foreach (var child in Children(process.Id))
                    try { Kill(child, true); }
                    catch (Exception) { }
            process.Kill();
        }

        /// <summary>
        /// Returns the direct children only. Any failure ends the search with the processes found
        /// so far.
        /// </summary>
        private static IEnumerable<Process> Children(int parent)
        {
            var children = new List<Process>();
            try
            {
                // Windows names a process's parent through WMI; Linux in /proc.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) children.AddRange(WindowsChildren(parent));
                else
                    foreach (var dir in Directory.GetDirectories("/proc"))
                    {
                        var stat = Path.Combine(dir, "stat");
                        // Skips entries under /proc that are not numeric process ids.
                        if (!int.TryParse(Path.GetFileName(dir), out int id) || !File.Exists(stat)) continue;
                        var fields = File.ReadAllText(stat);
                        // A stat line reads "pid (name) state ppid …". The name may hold spaces or
                        // parentheses, so the text is cut after the last ')'. For "42 (my app) S 7
                        // …" this gives ["S", "7", …], and field 1 is the parent id, 7.
                        var after = fields.Substring(fields.LastIndexOf(')') + 2).Split(' ');
                        if (after.Length > 1 && after[1] == parent.ToString()) children.Add(Process.GetProcessById(id));
                    }
            }
            catch (Exception) { }
            return children;
        }

        private static IEnumerable<Process> WindowsChildren(int parent)
        {
            // Lazy, but AddRange enumerates it inside the caller's try, so WMI errors are caught
            // there.
            using (var search = new System.Management.ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId={parent}"))
                foreach (var row in search.Get())
                    yield return Process.GetProcessById(Convert.ToInt32(row["ProcessId"]));
        }

        /// <summary>Imports a P-256 public key from its SubjectPublicKeyInfo DER.</summary>
        public static void ImportSubjectPublicKeyInfo(ECDsa ecdsa, byte[] der, out int bytesRead)
        {
            // SEQUENCE { SEQUENCE { OID id-ecPublicKey, OID prime256v1 }, BIT STRING 00 04 X Y }
            byte[] prefix =
            {
                0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
                0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
            };
            // The key must start with the fixed header and have at least 64 more bytes: 32 for X
            // and 32 for Y. Any bytes after those are ignored.
            if (der == null || der.Length < prefix.Length + 64 || !der.Take(prefix.Length).SequenceEqual(prefix))
                throw new CryptographicException("not a P-256 public key");
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = der.Skip(prefix.Length).Take(32).ToArray(),
                    Y = der.Skip(prefix.Length + 32).Take(32).ToArray(),
                },
            });
            // Reports the header plus the two coordinates as consumed: 27 + 64 = 91 bytes.
            bytesRead = prefix.Length + 64;
        }

        public static IEnumerable<string> EnumerateFiles(string dir, string pattern, EnumerationOptions options) =>
            Walk(dir, pattern, options, 0);

        /// <summary>
        /// Yields the files of a directory before walking its subdirectories, depth-first. The
        /// pattern filters files only, so every subdirectory is entered. Depth starts at 0: with
        /// MaxRecursionDepth 1 the top folder and its direct subfolders are read, and with 0 only
        /// the top.
        /// </summary>
        private static IEnumerable<string> Walk(string dir, string pattern, EnumerationOptions options, int depth)
        {
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir, pattern);
                // Both listings happen before the first yield, so an unreadable folder yields
                // nothing. Without IgnoreInaccessible, the error reaches the caller's enumeration.
                dirs = options.RecurseSubdirectories && depth < options.MaxRecursionDepth ? Directory.GetDirectories(dir) : new string[0];
            }
            catch (Exception e) when (options.IgnoreInaccessible && (e is UnauthorizedAccessException || e is IOException)) { yield break; }
            foreach (var file in files) yield return file;
            foreach (var sub in dirs)
                foreach (var file in Walk(sub, pattern, options, depth + 1)) yield return file;
        }

        public static async Task<TcpClient> AcceptTcpClientAsync(TcpListener listener, CancellationToken cancel)
        {
            // Stopping the listener is the only way to end a pending accept on 4.8.
            using (cancel.Register(listener.Stop))
            {
                // After a cancel the listener is stopped, so it must be started again before
                // reuse. Disposing the registration once the accept completes keeps a later cancel
                // from stopping it.
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
            }
        }

        /// <summary>
        /// Resolves to the number of bytes read, up to the buffer's length, and 0 at the end of the
        /// stream.
        /// </summary>
        public static Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken cancel) =>
            Cancellable(stream, cancel, () => stream.ReadAsync(buffer, 0, buffer.Length, cancel));

        /// <summary>
        /// Returns 0 only so that it fits the generic Cancellable.
        /// </summary>
        public static Task WriteAsync(Stream stream, byte[] bytes, CancellationToken cancel) =>
            Cancellable(stream, cancel, async () => { await stream.WriteAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false); return 0; });

        // Network streams on 4.8 ignore the token once a read or write has begun, so the
        // stream is closed to end it.
        private static async Task<T> Cancellable<T>(Stream stream, CancellationToken cancel, Func<Task<T>> work)
        {
            // An already-cancelled token throws before any work starts, so the stream is not
            // closed in that case.
            cancel.ThrowIfCancellationRequested();
            // The registration is disposed when the work ends, so cancelling later leaves a stream
            // the caller still uses open. After a cancel mid-operation the stream is closed and
            // cannot be reused.
            using (cancel.Register(stream.Dispose))
            {
                // Any failure while cancellation is requested is reported as a cancel, whatever
                // its cause.
                try { return await work().ConfigureAwait(false); }
                catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
            }
        }

        /// <summary>
        /// Buffers the whole body in memory before decoding, and only the copy can be cancelled.
        /// The charset comes from Content-Type without quotes. An unknown charset makes GetEncoding
        /// throw ArgumentException, which falls back to UTF-8.
        /// </summary>
        public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancel)
        {
            var body = await content.ReadAsStreamAsync().ConfigureAwait(false);
            var bytes = new MemoryStream();
            await Cancellable(body, cancel, async () => { await body.CopyToAsync(bytes, 81920, cancel).ConfigureAwait(false); return 0; }).ConfigureAwait(false);
            var charset = content.Headers.ContentType?.CharSet?.Trim('"');
            Encoding encoding;
            try { encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset); }
            catch (ArgumentException) { encoding = Encoding.UTF8; }
            return encoding.GetString(bytes.ToArray());
        }

        public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancel)
        {
            // The token is checked only here; opening the stream itself cannot be cancelled.
            cancel.ThrowIfCancellationRequested();
            return content.ReadAsStreamAsync();
        }

        public static void ReadExactly(this Stream stream, byte[] buffer, int offset, int count)
        {
            // Read may return fewer bytes than asked for, so it loops. A 0 before count is filled
            // throws, and the bytes read so far stay in the buffer.
            while (count > 0)
            {
                int read = stream.Read(buffer, offset, count);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// An empty string never starts with any character.
        /// </summary>
        public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

        /// <summary>
        /// Lets a dictionary be looped as foreach (var (key, value) in …).
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// Each access makes a new ArgumentList over the same info, so every Add lands in that
        /// start's Arguments.
        /// </summary>
        extension(ProcessStartInfo info)
        {
            /// <summary>The arguments of a process start, each reaching the process as given.</summary>
            public ArgumentList ArgumentList => new ArgumentList(info);
        }
    }

    /// <summary>Adds arguments to a start's command line, quoted the way Windows programs split it.</summary>
    internal readonly struct ArgumentList
    {
        private readonly ProcessStartInfo info;

        public ArgumentList(ProcessStartInfo info) => this.info = info;

        public void Add(string argument)
        {
            // Arguments already there get one space before the new argument.
            info.Arguments = (info.Arguments.Length > 0 ? info.Arguments + " " : "") + Quote(argument);
        }

        private static string Quote(string argument)
        {
            // An argument is left bare only if it is non-empty and has no whitespace or quote. An
            // empty one becomes "" so that it still counts as an argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
            var quoted = new StringBuilder("\"");
            // The inner while skips a run of backslashes, and then the character after it decides
            // how many are written. Before a quote they are doubled plus one escape; before the
            // closing quote, doubled; elsewhere, written as they are. For example, a\"b becomes
            // "a\\\"b", and C:\my dir\ becomes "C:\my dir\\".
            for (int i = 0; ; i++)
            {
                int slashes = 0;
                while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
                if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
                if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
                else quoted.Append('\\', slashes).Append(argument[i]);
            }
            return quoted.Append('"').ToString();
        }
    }

    /// <summary>The options of a file search.</summary>
    internal sealed class EnumerationOptions
    {
        public bool RecurseSubdirectories { get; set; }
        public bool IgnoreInaccessible { get; set; }
        /// <summary>
        /// Read only when RecurseSubdirectories is set. The default int.MaxValue leaves the depth
        /// unlimited.
        /// </summary>
        public int MaxRecursionDepth { get; set; } = int.MaxValue;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks the method the module runs when it loads (the compiler knows it by name).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
