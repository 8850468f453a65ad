using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ralmetec.Revit.Account
{
    // The account pairs with this computer: a token issued for another
    // machine is not accepted here.
    //
    // Meant as a fingerprint of the computer and nothing else. The SMBIOS UUID
    // is the mark for PCs that leave it set, MachineGuid stands for the ones
    // that do not, and the machine name is the fallback so the link cannot
    // fail. Whatever is chosen is salted and hashed before it leaves: the
    // service never receives the UUID itself.
    internal static class Device
    {
        /// <summary>
        /// Every Id and Ids value depends on this text. Changing it changes them all, and tokens
        /// already issued for the old Id then fail the device check.
        /// </summary>
        private const string Salt = "DalriBex for Revit computer 2026";

        /// <summary>
        /// Computed once per process. Firmware and the registry are read on first use only, and
        /// later reads return the same pair.
        /// </summary>
        private static readonly Lazy<(string Id, string[] Ids)> identity =
            new Lazy<(string, string[])>(Compute);

        // Known firmware placeholders are certainties; the all-same rule below
        // is extra caution and is worth keeping apart from them.
        private static readonly string[] KnownPlaceholders =
        {
            Guid.Parse("03000200-0400-0500-0006-000700080009").ToString("N"),
            Guid.Parse("4c4c4544-0000-2010-8020-80c04f202020").ToString("N"),
            Guid.Parse("12345678-1234-5678-90ab-cddeefaabbcc").ToString("N"),
            Guid.Parse("01234567-89ab-cdef-0123-456789abcdef").ToString("N"),
            Guid.Parse("00112233-4455-6677-8899-aabbccddeeff").ToString("N"),
            Guid.Parse("11111111-2222-3333-4444-555555555555").ToString("N"),
        };

        private static readonly HashSet<string> placeholders = new HashSet<string>(
            KnownPlaceholders.SelectMany(h => BothOrders(h)), StringComparer.OrdinalIgnoreCase);

        public static string Id => identity.Value.Id;
        public static string[] Ids => identity.Value.Ids;
        public static string Name => Environment.MachineName;

        private static (string, string[]) Compute()
        {
            var smbios = SmbiosUuid();
            var machineGuid = MachineGuid();
            var usable = smbios != null && !Placeholder(smbios);
            if (smbios != null && !usable)
                Log.Info("account: the SMBIOS UUID is a firmware placeholder, it does not mark this computer");

            var ids = new List<string>();
            if (usable) ids.Add(Hash("smbios:" + smbios));
            if (machineGuid != null) ids.Add(Hash("machine:" + machineGuid));
            if (ids.Count == 0)
            {
                Log.Info("account: no usable SMBIOS UUID or MachineGuid, the computer is known by its name");
                ids.Add(Hash("name:" + Environment.MachineName));
            }

            var fallback = smbios == null && machineGuid == null ? Environment.MachineName : null;
            // The Id is built from the raw values, even a placeholder UUID, so it changes whenever
            // either source changes. The machine name enters only when both sources are missing,
            // and a missing value adds nothing between the separators.
            return (Hash("computer:" + smbios + "|" + machineGuid + "|" + fallback), ids.ToArray());
        }

        const uint Rsmb = 0x52534D42;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[] buffer, uint size);

        // A UUID that is missing, a known placeholder, or made of one repeated
        // byte or only low bytes does not mark a single computer.
        internal static bool Placeholder(string hex)
        {
            // Anything other than 32 hex digits, null included, counts as a placeholder, so
            // Convert.ToByte below always gets two hex digits.
            if (hex == null || hex.Length != 32) return true;
            if (placeholders.Contains(hex)) return true;

            var bytes = new byte[16];
            for (int i = 0; i < 16; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // A UUID made of one repeated byte, or with every byte below 0x10, is taken as
            // firmware filler rather than a real mark.
            return bytes.All(b => b == bytes[0]) || bytes.All(b => b < 0x10);
        }

        private static IEnumerable<string> BothOrders(string text)
        {
            text = text.Replace("-", "").ToLowerInvariant();
            yield return text;
            // SMBIOS stores the first three UUID fields little-endian, so a placeholder can be
            // read in either byte order. This builds the swapped form: the first 4 bytes reversed,
            // the next two 2-byte groups reversed, and the last 8 bytes unchanged. For example
            // "00112233445566778899..." becomes "33221100" + "5544" + "7766" + "8899...".
            yield return Segment(text, 0, 4) + Segment(text, 8, 2) + Segment(text, 12, 2) + text.Substring(16);
        }

        static string Segment(string hex, int from, int bytes)
        {
            var b = new StringBuilder();
            for (int i = bytes - 1; i >= 0; i--) b.Append(hex, from + i * 2, 2);
            return b.ToString();
        }

        static string Hash(string value)
        {
            return NetFramework.ToHexString(NetFramework.HashData(Encoding.UTF8.GetBytes(
                Salt + "\n" + value))).ToLowerInvariant();
        }

        static string MachineGuid()
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Registry64 keeps a 32-bit process from being redirected to a different key,
                    // so both bitnesses read the same value.
                    var guid = (key?.GetValue("MachineGuid") as string)?.Trim().ToLowerInvariant();
                    return string.IsNullOrEmpty(guid) ? null : guid;
                }
            }
            catch (Exception e)
            {
                Log.Error("account: MachineGuid unreadable", e);
                return null;
            }
        }

        static string SmbiosUuid()
        {
            try
            {
                // With a null buffer the call only reports the size the table needs.
                var size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
                if (size < 8) return null;
                var table = new byte[size];
                // Anything other than the full size on the second call means the table could not
                // be read whole, and a partial table is not parsed.
                if (GetSystemFirmwareTable(Rsmb, 0, table, size) != size) return null;

                // Declared length first, then the structures actually in the
                // buffer, since the driver sized it from that same field.
                var length = Math.Min(table.Length, 8 + BitConverter.ToInt32(table, 4));
                var i = 8;
                // Each structure starts with a 4-byte header: type, formatted length, and a 2-byte
                // handle.
                while (i + 4 <= length)
                {
                    var type = table[i];
                    var formatted = table[i + 1];
                    if (formatted < 4) break; // malformed
                    // In a type 1 structure the UUID sits at offset 8 and runs 16 bytes, so the
                    // formatted area must be at least 24 bytes.
                    if (type == 1 && formatted >= 24 && i + 24 <= length)
                    {
                        var uuid = table.Skip(i + 8).Take(16).ToArray();
                        // All zeros or all 0xFF means the firmware left the UUID unset.
                        if (uuid.All(b => b == 0x00) || uuid.All(b => b == 0xFF)) return null;
                        return NetFramework.ToHexString(uuid).ToLowerInvariant();
                    }
                    if (type == 127) break; // end of table

                    // Strings section: terminated by an empty string.
                    var j = i + formatted;
                    while (j + 1 < length && !(table[j] == 0 && table[j + 1] == 0)) j++;
                    // This skips the two zero bytes that end the string section, which lands on
                    // the next structure's header.
                    i = j + 2;
                }
            }
            catch (Exception e) { Log.Error("account: SMBIOS unreadable", e); }
            return null;
        }
    }

    // The licence token: proof that the service paired this PC with this
    // account. Only the public half of the signing key is built in, so a
    // token cannot be forged locally.
    internal static class LicenceToken
    {
        private static string lastToken, lastSub;
        private static Grant lastGrant;

        // Checking the token is what binds a build to this computer and this
        // account: a token signed for another PC, or one whose claims have been
        // altered, is refused here. Expiry is the caller's call to make.
        public static Grant Verify(string token, string sub)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(sub)) return null;
            lock (typeof(LicenceToken))
            {
                // The last answer, a refusal included, is reused for the same token and account. A
                // refused token is therefore not checked or signalled again on every call, and the
                // lock keeps the three cached fields consistent with each other.
                if (token == lastToken && sub == lastSub) return lastGrant;
                Grant grant;
                try { grant = Check(token, sub); }
                catch (Exception e) { Log.Info("account: licence token unreadable: " + e.Message); grant = null; }
                lastToken = token;
                lastSub = sub;
                lastGrant = grant;
                return grant;
            }
        }

        const string Note = "DalriBex for Revit is made by a small team, and the licence is how we keep building it. If you are reading this to get around the licence, please stop and write to us instead: we would rather help. Licence checks and their results are recorded with your account. Contact: support@plugin-vendor.example.";

        private static Grant Check(string token, string sub)
        {
            var key = Config.LicenceKey;
            if (key == null) return null;

            var parts = token.Split('.');
            if (parts.Length != 3) return Forged("tokenSignature");

            using (var header = System.Text.Json.JsonDocument.Parse(Base64Url(parts[0])))
                if (Text(header.RootElement, "alg") != "ES256") return Forged("tokenSignature");

            var signature = Base64Url(parts[2]);
            // An ES256 signature in this format is r followed by s, 32 bytes each, which .NET
            // Framework's VerifyData takes directly.
            if (signature.Length != 64) return Forged("tokenSignature");
            using (var ecdsa = ECDsa.Create())
            {
                NetFramework.ImportSubjectPublicKeyInfo(ecdsa, key, out _);
                // The signed text is the header and payload exactly as received, joined by a dot,
                // not a re-encoding of the parsed JSON.
                if (!ecdsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                    signature, HashAlgorithmName.SHA256))
                    return Forged("tokenSignature");
            }

            using (var payload = System.Text.Json.JsonDocument.Parse(Base64Url(parts[1])))
            {
                var data = payload.RootElement;
                // A valid signature on the wrong account or machine is a forgery, not an expired token.
                if (Text(data, "sub") != sub) return Forged("tokenAccount");
                if (Text(data, "dev") != Device.Id) return Forged("tokenDevice");

                // A token for another release, or with an unknown access kind, is refused without
                // a signal, because its signature and binding already checked out.
                if (!data.TryGetProperty("rel", out var rel) || !rel.TryGetInt32(out var build) || build != 1) return null;
                var access = Text(data, "acc");
                if (access != "licence" && access != "plan" && access != "trial") return null;

                var iat = Time(data, "iat");
                var exp = Time(data, "exp");
                // Issue and expiry times are both required. The trial end may be absent.
                if (iat == null || exp == null) return null;
                return new Grant
                {
                    Access = access,
                    IssuedAt = iat.Value,
                    Expires = exp.Value,
                    TrialEnd = Time(data, "trialEnd"),
                };
            }
        }

        // A token whose signature does not check out, or whose claims name
        // another account or computer, is recorded as a signal and refused.
        private static Grant Forged(string signal)
        {
            Reports.Signal(signal);
            return null;
        }

        public sealed class Grant
        {
            public string Access;
            public DateTime IssuedAt;
            public DateTime Expires;
            public DateTime? TrialEnd;
        }

        private static string Text(System.Text.Json.JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() : null;
        }

        private static DateTime? Time(System.Text.Json.JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt64(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime : (DateTime?)null;
        }

        private static byte[] Base64Url(string s)
        {
            var base64 = s.Replace('-', '+').Replace('_', '/');
            // This restores the padding that base64url drops. A 22-character part gets two '=' and
            // a 23-character part gets one; a length divisible by 4 gets none.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }

    // Whether the computer's clock has been set back.
    //
    // Expiry is decided against real time. The service's time is compared
    // with the latest time this computer is known to have seen - the last
    // reading kept here, the grant's issue time and the newest log line - and
    // a service time well before that means the clock was moved back.
    internal static class Clock
    {
        // How far behind the server another reading can be without being
        // taken as a clock moved back rather than ordinary drift.
        private static readonly TimeSpan Slack = TimeSpan.FromMinutes(5);

        public static string LogPath => Log.FilePath;

        // Where the log stood before a run, so the lines written after it
        // can be told apart.
        public static long LogMark()
        {
            try
            {
                if (!File.Exists(LogPath)) return 0;
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    int taken;
                    // The mark counts earlier content as well as this file, using the same sum
                    // LogTimeUtc uses for its end, so the two positions compare directly.
                    return Log.Earlier(stream, out taken) + stream.Length - taken;
                }
            }
            catch (Exception) { return 0; }
        }

        // True when the service's time lies more than the slack before the
        // latest time already seen here: the stored reading, the grant's
        // issue time, or the newest log line from the mark on, shifted by
        // the offset.
        public static bool MovedBack(DateTime serverNow, TimeSpan offset, DateTime lastSeenUtc, DateTime issuedUtc, long logMark)
        {
            var issued = Max(lastSeenUtc, issuedUtc);
            var log = LogTimeUtc(logMark);
            // The log time counts only when a stamped line was actually found. A read with none
            // stays at MinValue.
            if (log > DateTime.MinValue.AddDays(2)) issued = Max(issued, log + offset);
            // With no reading at all, nothing is judged. Otherwise the server must be more than
            // the slack behind: with the latest reading at 10:00, a server time of 09:54 counts as
            // moved back and 09:56 does not.
            return issued > DateTime.MinValue.AddDays(1) && serverNow < issued - Slack;
        }

        static DateTime Max(DateTime a, DateTime b) { return a > b ? a : b; }

        static DateTime logChecked = DateTime.MinValue;
        static DateTime logTime = DateTime.MinValue;
        static long logCheckedMark = -1;

        // The time of the newest log line from the mark on, reading at most
        // the last 64 KB; the answer is cached for a minute per mark.
        static DateTime LogTimeUtc(long mark)
        {
            // Duration makes the cache lapse after a minute even if the clock jumps backwards. A
            // new mark always rereads the file.
            if (mark == logCheckedMark && (DateTime.UtcNow - logChecked).Duration() < TimeSpan.FromMinutes(1))
                return logTime;
            logChecked = DateTime.UtcNow;
            logCheckedMark = mark;

            var latest = DateTime.MinValue;
            try
            {
                if (!File.Exists(LogPath)) return latest;
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int taken;
                    var earlier = Log.Earlier(stream, out taken);
                    var end = earlier + stream.Length - taken;
                    // From the mark when it lies within the log, otherwise
                    // from the start of this file.
                    var tail = mark <= end ? Math.Max(taken, mark - earlier + taken) : taken;
                    // Only the last 64 KB is scanned, so a large log stays cheap. A line cut by
                    // the seek is skipped because it does not start with a stamp.
                    stream.Seek(Math.Max(tail, stream.Length - 65536), SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var at = Stamp(line);
                            if (at != null && at.Value > latest) latest = at.Value;
                        }
                    }
                }
            }
            catch (Exception) { }
            logTime = latest;
            return latest;
        }

        // Widest any clock offset runs (UTC+14). A line without an offset is
        // read as UTC pulled back by this, so it is read early rather than late.
        private static readonly TimeSpan Widest = TimeSpan.FromHours(14);

        // A line always starts "yyyy-MM-dd HH:mm:ss.fff", optionally with an
        // offset. Anything else does not start with a date.
        internal static DateTime? Stamp(string line)
        {
            // 30 characters is the 23-character stamp, a space, and an offset such as "+02:00".
            if (line.Length >= 30
                && DateTimeOffset.TryParseExact(line.Substring(0, 30), "yyyy-MM-dd HH:mm:ss.fff zzz",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var local))
                return local.UtcDateTime;

            if (line.Length >= 23
                && DateTime.TryParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var legacy))
            {
                // The clock it was written on is unknown, so under-reading it
                // is the caution.
                return DateTime.SpecifyKind(legacy, DateTimeKind.Utc) - Widest;
            }

            return null;
        }
    }

    // The lines sent to the service: about the plugin rather than about a
    // file, and nothing that identifies anyone else.
    internal static class Reports
    {
        private const int MaxQueued = 500;
        private const int MaxBatch = 50;

        // A model's name never leaves the computer. The outcome class is
        // worth having, but the error text can carry the name, so it is
        // removed from it.
        public static void Import(string source, string model, string outcome, TimeSpan took, Exception error = null)
        {
            Add("import", outcome, error: error == null ? null : Clean(Log.Private(error), model),
                format: Format(model), source: source, took: took);
            Flush();
        }

        public static void Add(string kind, string outcome = null, string where = null, string error = null,
            string format = null, string source = null, TimeSpan? took = null)
        {
            try
            {
                if (!Settings.SendReports) return;
                var fields = new Dictionary<string, object>
                {
                    ["at"] = DateTime.UtcNow.ToString("o"),
                    ["kind"] = kind,
                };
                if (outcome != null) fields["outcome"] = outcome;
                if (format != null) fields["format"] = format;
                if (source != null) fields["source"] = source;
                // The duration is clamped to between 0 and one day in milliseconds.
                if (took != null) fields["ms"] = (long)Math.Min(Math.Max(took.Value.TotalMilliseconds, 0), 86400000);
                if (where != null) fields["where"] = where;
                // The error text is cut to 300 characters.
                if (!string.IsNullOrEmpty(error)) fields["error"] = error.Length > 300 ? error.Substring(0, 300) : error;
                var line = System.Text.Json.JsonSerializer.Serialize(fields);

                lock (gate)
                {
                    Directory.CreateDirectory(Log.Dir);
                    var queue = Queued();
                    queue.Add(line);
                    // At most 500 lines are kept. The oldest are dropped first.
                    if (queue.Count > MaxQueued) queue.RemoveRange(0, queue.Count - MaxQueued);
                    File.WriteAllLines(file, queue);
                }
            }
            catch (Exception e) { Log.Info("reports: not queued: " + Log.Private(e)); }
        }

        public static void Clear()
        {
            lock (gate)
            {
                try { File.Delete(file); }
                catch (Exception e) { Log.Info("reports: queue not deleted: " + Log.Private(e)); }
            }
        }

        // A model's name must never reach the service; whatever else a
        // message says stays useful. The name is removed with and without
        // its extension, and any remaining token that looks like a file name
        // with a known extension is removed as well.
        public static string Clean(string text, params string[] names)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var clean = Log.Private(text, 300);
            foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                var file = Path.GetFileName(name.Trim());
                // Terms of one character are skipped so a single letter is not replaced throughout
                // the message.
                foreach (var term in new[] { file, Path.GetFileNameWithoutExtension(file) }
                    .Where(p => p.Length > 1))
                    clean = Regex.Replace(clean, Regex.Escape(term), "(file)", RegexOptions.IgnoreCase);
            }
            // The general file-name pattern runs after the exact names, so anything the names
            // missed is still removed.
            return fileLike.Replace(clean, "(file)");
        }

        // Tokens ending in a model, archive or image extension.
        static readonly Regex fileLike = new Regex(
            @"[^\s""'<>|()]+\.(fbx|obj|mtl|gltf|glb|bin|dae|3ds|ply|usd|usda|usdc|usdz|skp|3dm|max|blend|stl|ifc|zip|rar|7z|tar|rvt|rfa|rte|png|jpe?g|tga|bmp|tiff?|exr|hdr|webp)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex formatShape = new Regex(@"^\.[a-z0-9]{1,10}$", RegexOptions.Compiled);

        // Only the extension is recorded: none of a model's name or its path
        // would pass this shape.
        private static string Format(string path)
        {
            var extension = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            // A path with no extension, or one that does not fit the shape, records no format at
            // all.
            return formatShape.IsMatch(extension) ? extension : null;
        }

        private static List<string> Queued()
        {
            if (!File.Exists(file)) return new List<string>();
            return File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList();
        }

        static readonly string file = Path.Combine(Log.Dir, "reports.jsonl");
        static readonly string signalsFile = Path.Combine(Log.Dir, "signals.txt");
        static readonly object gate = new object();
        static readonly System.Net.Http.HttpClient http = Web.Client(TimeSpan.FromSeconds(20));
        /// <summary>
        /// The Revit API assembly's major version is added to 2000: a major of 24 is sent as
        /// "2024".
        /// </summary>
        static readonly string revit = (2000 + typeof(Autodesk.Revit.DB.Document).Assembly.GetName().Version.Major)
            .ToString();

        // Only one send is ever in flight, and a failure sets the time that
        // rules the next one out, so a connection that never leaves is not
        // retried on every import.
        static int flushing;
        static DateTime nextTry = DateTime.MinValue;
        static TimeSpan pause = TimeSpan.Zero;

        public static void Flush()
        {
            if (!Session.SignedIn || !Settings.SendReports || DateTime.UtcNow < nextTry) return;
            // Only the caller that moves the flag from 0 to 1 sends. Every other caller returns at
            // once, and the finally clears the flag.
            if (Interlocked.CompareExchange(ref flushing, 1, 0) != 0) return;

            Task.Run(async () =>
            {
                try { await Send(); }
                catch (Exception e)
                {
                    Log.Info("reports: not sent: " + Log.Private(e));
                    Wait();
                }
                finally { Interlocked.Exchange(ref flushing, 0); }
            });
        }

        // Fifteen minutes, doubling to the hour.
        private static void Wait()
        {
            // The wait goes 15, then 30, then 60 minutes, and stays at 60 after that.
            pause = pause == TimeSpan.Zero
                ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(Math.Min(60, pause.TotalMinutes * 2));
            nextTry = DateTime.UtcNow + pause;
        }

        private static async Task Send()
        {
            while (true)
            {
                List<string> batch;
                // The batch is read under the lock, but sending happens outside it, so Add and
                // Signal are not held up by the network.
                lock (gate) { batch = Queued().Take(MaxBatch).ToList(); }

                // Lines that are not a JSON object would be refused every
                // time, so they are dropped with the batch rather than sent.
                var events = batch.Where(l =>
                {
                    try { using (var parsed = System.Text.Json.JsonDocument.Parse(l)) return parsed.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object; }
                    catch (System.Text.Json.JsonException) { return false; }
                }).ToList();
                // An empty queue ends the loop. A batch with no valid events skips the request but
                // is still removed below.
                if (batch.Count == 0) return;

                if (events.Count > 0)
                {
                var body = "{\"release\":1,\"plugin\":" + System.Text.Json.JsonSerializer.Serialize("1.0")
                    + ",\"revit\":" + System.Text.Json.JsonSerializer.Serialize(revit)
                    + ",\"device\":" + System.Text.Json.JsonSerializer.Serialize(Device.Id)
                    + ",\"events\":[" + string.Join(",", events) + "]}";

                // The token is fetched for each batch, so a long drain uses a current one.
                var token = await Session.ReportToken(CancellationToken.None);
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Config.Api + "/billing/revit/report"))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json");
                    using (var posted = await http.SendAsync(request))
                    {
                        var status = (int)posted.StatusCode;
                        // Too big or malformed will never be accepted: keeping them would
                        // block every later event for good. Server trouble keeps them.
                        if (status == 400 || status == 413)
                        {
                            Log.Info(string.Format("reports: {0} refused ({1}), dropped", events.Count, status));
                        }
                        else if (!posted.IsSuccessStatusCode)
                        {
                            Log.Info(string.Format("reports: not sent ({0}), kept for later", status));
                            Wait();
                            return;
                        }
                    }
                }
                }

                lock (gate)
                {
                    var queue = Queued();
                    // The sent lines are removed by value from the queue as it stands now, so
                    // lines queued during the request stay for the next pass.
                    foreach (var line in batch) queue.Remove(line);
                    if (queue.Count == 0) File.Delete(file);
                    else File.WriteAllLines(file, queue);
                }
                // Accepted: the back-off starts over.
                pause = TimeSpan.Zero;
            }
        }

        // Kept in a local file, each name once, until it has been sent.
        public static void Signal(string name)
        {
            lock (gate)
            {
                try
                {
                    var signals = Signals().ToList();
                    // A name already kept is not written or logged again.
                    if (signals.Contains(name)) return;
                    signals.Add(name);
                    Directory.CreateDirectory(Log.Dir);
                    File.WriteAllLines(signalsFile, signals);
                    Log.Info("account: licence signal " + name);
                }
                catch (Exception e) { Log.Info("reports: signal not kept: " + Log.Private(e)); }
            }
        }

        public static string[] Signals()
        {
            lock (gate)
            {
                try
                {
                    return File.Exists(signalsFile)
                        ? File.ReadAllLines(signalsFile).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().Take(10).ToArray()
                        : new string[0];
                }
                catch (Exception) { return new string[0]; }
            }
        }

        // Only the names that were actually sent are removed, so one arriving
        // while a request is in flight waits for the next send.
        public static void SignalsSent(string[] sent)
        {
            // Nothing sent means nothing to remove, so the file is not touched.
            if (sent.Length == 0) return;
            lock (gate)
            {
                try
                {
                    var signals = Signals().Except(sent).ToList();
                    // The file is removed once no names are left, so a missing file means nothing
                    // is waiting.
                    if (signals.Count == 0) File.Delete(signalsFile);
                    else File.WriteAllLines(signalsFile, signals);
                }
                catch (Exception e) { Log.Info("reports: signals not cleared: " + Log.Private(e)); }
            }
        }
    }
}
