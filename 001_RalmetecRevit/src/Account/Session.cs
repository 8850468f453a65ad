using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Ralmetec.Revit.Account
{
    public static partial class Session
    {
        /// <summary>Signs in with an email and password an account already has.</summary>
        public static async Task SignInWithPassword(string email, string password, CancellationToken cancel)
        {
            // The typed address is tried first, trimmed but otherwise as typed. The canonical form
            // is a second try only on a wrong-password answer.
            Tokens signed;
            try
            {
                signed = await Cognito.Password(email.Trim(), password, cancel);
            }
            catch (AccountException ex) when (ex.Code == "WrongPassword" && Canonical(email) != email.Trim())
            {
                // Account checks use the plugin's canonical address because
                // Gmail dots and plus aliases are one inbox; Cognito usernames
                // are exact. Try the canonical form only after a wrong-password
                // answer for the typed form; otherwise Apple/Google
                // placeholder users can shadow the real normal-email account.
                try { signed = await Cognito.Password(Canonical(email), password, cancel); }
                catch (AccountException) { throw ex; }
            }
            Adopt(signed, "email");
        }

        /// <summary>Signs in through the hosted pool with Apple or Google.</summary>
        public static async Task SignInWithBrowser(string provider, CancellationToken cancel)
        {
            var signed = await BrowserSignIn.Run(provider, cancel);
            Adopt(signed, provider == "Google" ? "Google" : "Apple");
        }

        static string? Claim(Dictionary<string, JsonElement> claims, string name)
            => claims.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        static void Adopt(Tokens signed, string provider)
        {
            var claims = Cognito.Claims(signed.Id);
            // Checked before anything is changed, so an unreadable token leaves the previous sign
            // in as it was.
            if (Claim(claims, "sub") is null) { Log.Info("account: the ID token names no account"); throw Cognito.Unreadable(); }
            tokens = signed;
            var previous = saved;
            saved = new Saved
            {
                Refresh = signed.Refresh,
                Sub = Claim(claims, "sub") ?? "",
                Email = Claim(claims, "email"),
                Name = Text(Claim(claims, "name")) ?? Text(Claim(claims, "given_name")) ?? Text(Claim(claims, "email")),
                Provider = provider,
                SignedInAt = DateTime.UtcNow
            };
            // The same account signing in again keeps the last answer about its
            // licence: the portal is checked after the drawing has opened, and
            // a licence already earned is not thrown away for the seconds that
            // the answer takes to come back. Clock evidence is kept with it,
            // because signing in again is not a reason to trust the clock again.
            if (previous is not null && previous.Sub == saved.Sub)
            {
                saved.Licence = previous.Licence;
                saved.LastSeen = previous.LastSeen;
                saved.LogMark = previous.LogMark;
            }
            // A fresh sign in settles any pending prompt to sign in again.
            signInAgain = false;
            Save();
            Log.Info("account: signed in (" + provider + ")");
            Raise();
        }

        public static void SignOut()
        {
            saved = null;
            tokens = null;
            // The file is removed after the fields are cleared, so a failed delete still leaves
            // this run signed out.
            signInAgain = false;        // do not ask again after a deliberate sign out
            try { File.Delete(file); } catch (Exception ex) { Log.Error("account: sign out could not remove the saved sign in: " + Log.Private(ex)); }
            Log.Info("account: signed out");
            Raise();
        }

        /// <summary>The refresh token stopped working afresh. The licence the
        /// server gave is not thrown away: the gate still opens until the token
        /// that already proves it runs out, which is the whole point of it.</summary>
        static void Expire(string code)
        {
            // 'saved' is declared outside a lock: another thread may sign out between
            // these null checks and the writes below, the same benign race as SignOut.
            if (saved == null || saved.Refresh == null)
                return;
            // Only the refresh token is dropped. The account, the licence and the clock evidence
            // stay, so Licensed can still hold.
            saved.Refresh = null;
            tokens = null;
            Save();
            // Asked only if the licence still holds; once the token has run out there is nothing
            // to keep, so no prompt.
            signInAgain = Licensed;
            Log.Info("account: sign in expired (" + code + "), the licence stands until its token expires"
                     + (signInAgain ? "" : " (it already has)"));
            Raise();
        }

        /// <summary>Ticks in on its own, without a drawing being open: the notice has
        /// to appear while the user is still at the Revit start up screen instead of
        /// the next send opening it unannounced. Runs once, gated on being licensed.</summary>
        internal static void Idling(object? sender, IdlingEventArgs e)
        {
            if (!signInAgain || prompting) return;
            if (sender is UIApplication app)
            {
                // Cleared before the checks, so the prompt is tried at most once, even when it
                // ends up not being shown.
                signInAgain = false;
                // By the time the app is idle the user may have signed in again or lost the
                // licence.
                if (!Expired || !Licensed) return;
                prompting = true;
                try { AccountWindow.SignInAgain(app); }
                catch (Exception ex) { Log.Error("account: the sign in again prompt failed", ex); }
                finally { prompting = false; }
            }
        }

        /// <summary>The dialog has now been shown. Also called from the card's own
        /// "Sign in" button, which reaches the same place a different way, so the
        /// dialog cannot open twice if that button is used first.</summary>
        internal static void SignInShown() => signInAgain = false;

        /// <summary>Shown when the saved sign in has expired.</summary>
        internal const string SignInAgainText = "Sign in again to keep using DalriBex for Revit.";

        internal static Task<string> ReportToken(CancellationToken cancel) => IdToken(cancel);

        /// <summary>ID token for the current API call, refreshed just in time.</summary>
        static async Task<string> IdToken(CancellationToken cancel)
        {
            if (!SignedIn)
                throw new AccountException("SignedOut", Expired ? SignInAgainText : "Sign in to DalriBex first.");
            // A token with less than two minutes left is refreshed rather than used, so it cannot
            // run out during the call.
            if (tokens is { } current && current.Expires > DateTime.UtcNow.AddMinutes(2))
                return current.Id;
            try
            {
                tokens = await Cognito.Refresh(saved!.Refresh!, cancel);
                if (saved != null && saved.Sub == null &&
                    Claim(Cognito.Claims(tokens.Id), "sub") is { } sub)
                {
                    // A saved sign in without an account id learns it from the
                    // refreshed ID token.
                    saved.Sub = sub;
                    Save();
                }
                return tokens.Id;
            }
            catch (AccountException ex) when (ex.Code is "SessionExpired" or "WrongPassword")
            {
                // Only these two codes end the sign in. Other failures, such as going offline,
                // pass through and leave it in place.
                Expire(ex.Code);
                throw new AccountException("SessionExpired", SignInAgainText);
            }
        }

        /// <summary>Ask the portal what this account may do.</summary>
        public static async Task<Licence> CheckLicence(CancellationToken cancel, bool takeOver = false)
        {
            var bearer = await IdToken(cancel);
            var body = new Dictionary<string, object>
            {
                ["release"] = 1,      // stamped into the signed token
                ["device"] = new { id = Device.Id, ids = Device.Ids, name = Device.Name },
                ["plugin"] = "1.0",
                ["revit"] = RevitYear
            };
            if (takeOver)
                body["takeOver"] = true;
            var signals = Reports.Signals();
            if (signals.Length > 0)
                body["signals"] = signals;
            using var request = new HttpRequestMessage(HttpMethod.Post, Config.Api + "/billing/revit/license")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancel);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
            {
                // A timeout counts as offline only when the caller did not cancel; a real cancel
                // passes through as it is.
                throw Cognito.Offline();
            }
            using (response)
            {
                // Signals count as delivered only on answers that show the server read the
                // request: success, 409 or 429.
                if (response.IsSuccessStatusCode || response.StatusCode is HttpStatusCode.Conflict or (HttpStatusCode)429)
                    Reports.SignalsSent(signals);
                var text = await Cognito.Body(response, cancel);
                // "You are using it on other computers": the portal names who
                // holds the seats, so the notice can offer to move one here.
                if (response.StatusCode == HttpStatusCode.Conflict && DeviceLimit(text) is { } limit)
                {
                    // No seat here, so any token the server granted before
                    // this attempt became final is dead, and the check is
                    // always sent again instead of being served as fresh.
                    if (saved?.Licence is { } held)
                    {
                        held.Token = null;
                        Save();
                    }
                    Log.Info($"account: no seat on this computer ({limit.Devices.Count} others in use)");
                    Raise();
                    throw limit;
                }
                if (response.StatusCode == (HttpStatusCode)429 && TakeoverLimit(text) is { } limited)
                {
                    Log.Info("account: moving the seat to this computer refused (moved too often lately)");
                    throw limited;
                }
                if (!response.IsSuccessStatusCode)
                {
                    Log.Info($"account: licence check refused ({(int)response.StatusCode}) {Log.Private(text, 200)}");
                    // Only the portal's own 401 says the ID token is dead; then
                    // it is dropped so the next call refreshes it.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        tokens = null;
                    throw new AccountException("Licence", "DalriBex couldn't check your licence just now. Try again in a moment.");
                }
                using var document = Cognito.Json(text, (int)response.StatusCode);
                var root = document.RootElement;
                string? Str(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
                DateTime? Time(string name) => Str(name) is { } value && DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when) ? when : null;
                int Int(string name, int otherwise) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out var number) ? number : otherwise;
                if (Str("access") == null)
                {
                    Log.Info("account: licence answer without access: " + Log.Private(text, 120));
                    throw Cognito.Unreadable();
                }
                var receivedAt = DateTime.UtcNow;
                var sent = Time("serverTime");
                var paid = new Licence
                {
                    Access = Str("access"),
                    Plan = Str("planLabel") ?? Str("plan"),
                    TrialEndsAt = Time("trialEndsAt"),
                    TrialRefused = Str("trialRefused"),
                    PriceCents = Int("priceCents", 5000),
                    ListPriceCents = Int("listPriceCents", 10000),
                    CheckedAt = receivedAt,
                    ServerAheadSeconds = sent is { } server ? (server - receivedAt).TotalSeconds : 0,
                    Token = Str("token")
                };
                // Signed out while the request was running: the answer goes back to the caller but
                // is not stored.
                if (saved is null)
                    return paid;
                saved.Licence = paid;
                // Each check renews the clock mark, so the clock check always compares against the
                // latest real answer.
                saved.LastSeen = sent ?? receivedAt;
                saved.LogMark = Clock.LogMark();
                Save();
                var behind = paid.ClockBehind;
                // Recorded so that Due sends one retry, and no more, while the clock stays behind.
                behindAnswered = behind;
                if (paid.Unverified)
                    Log.Info("account: the licence token does not verify on this computer" +
                        " (licence key, account, computer or release)");
                if (behind)
                    Reports.Signal("clockBack");
                Log.Info("account: licence " + paid.Access
                         + (paid.Access == "trial" ? $", {paid.TrialLeft.TotalHours:0.#} h left" : "")
                         + (paid.TrialRefused != null ? ", no trial on this computer" : "")
                         + (behind ? ", clock behind" : ""));
                Raise();
                Reports.Flush();
                return paid;
            }
        }

        /// <summary>The portal's DEVICE_LIMIT answer, with the table of who holds the
        /// seats. Null when the conflict is something else.</summary>
        static DeviceLimitException? DeviceLimit(string text)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                if (!root.TryGetProperty("error", out var error) || error.GetString() != "DeviceLimit")
                    return null;
                var devices = new List<(string, DateTime?)>();
                if (root.TryGetProperty("devices", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var device in list.EnumerateArray())
                    {
                        // A seat without a name is shown as "Computer".
                        var name = device.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "Computer";
                        DateTime? seen = device.TryGetProperty("lastSeen", out var s) && s.ValueKind == JsonValueKind.String
                                         && DateTime.TryParse(s.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when) ? when : null;
                        devices.Add((name, seen));
                    }
                return new DeviceLimitException(
                    root.TryGetProperty("limit", out var l) && l.TryGetInt32(out var limit) ? limit : devices.Count, devices);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The portal's TAKEOVER_LIMIT answer: the seat can only move to
        /// another computer so many times in a rolling window. Only the portal's
        /// message is shown.</summary>
        static AccountException? TakeoverLimit(string text)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("error", out var error) ||
                    error.ValueKind != JsonValueKind.String || error.GetString() != "TakeoverLimit")
                    return null;
                var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()?.Trim() : null;
                return new AccountException("TakeoverLimit",
                    string.IsNullOrEmpty(message)
                        ? "DalriBex for Revit has moved between computers too often lately. " +
                          "Contact support to move it again."
                        : message);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Gate entry points call this; missing licence opens the panel instead
        /// of letting the caller do work.</summary>
        public static bool Require(UIApplication app)
        {
            if (Licensed)
            {
                // A licence checked more than 15 minutes ago is re-checked in the
                // background; the caller goes on with the licence it holds.
                if (SignedIn && DateTime.UtcNow - Licence!.CheckedAt > TimeSpan.FromMinutes(15))
                    Quietly();
                return true;
            }
            return AccountWindow.Gate(app);
        }

        /// <summary>Polite keep-alive, never user-visible trouble.</summary>
        static async Task Quietly()
        {
            try { await CheckLicence(CancellationToken.None); }
            catch (Exception ex) { Log.Info("account: background licence check skipped: " + Log.Private(ex.Message, 200)); }
        }

        /// <summary>Re-check when the stored answer is stale (over an hour old, the
        /// clock behind, or the token within 12 hours of running out). Runs inside
        /// Revit's own dispatcher.</summary>
        static async Task Tick()
        {
            // Timer ticks, clock-behind ticks and async gaps can overlap, and a second tick while
            // one is running is dropped.
            if (ticking)
                return;
            ticking = true;
            try
            {
                if (SignedIn && Due())
                    await CheckLicence(CancellationToken.None, false);
            }
            catch (Exception ex)
            {
                Log.Info("account: background licence check skipped: " + Log.Private(ex.Message, 200));
            }
            finally
            {
                ticking = false;
            }
            // Raised only when the licensed state changed without a check having raised it
            // already.
            if (Licensed != lastLicensed)
                Raise();
            // Problems already known go to the server without waiting for the next check.
            Reports.Flush();
        }

        /// <summary>A stored answer still outstanding after a failure (clock behind,
        /// clock drift) is never re-checked more than once, that is what a user who
        /// just fixed the date is waiting for.</summary>
        static bool behindAnswered;

        static bool Due()
        {
            var licence = Licence;
            if (licence is null) return true;
            if (licence.ClockBehind && !behindAnswered) return true;        // one honest retry
            // Duration makes a clock set back also count as stale: a check that looks two hours in
            // the future is due as well.
            if ((DateTime.UtcNow - licence.CheckedAt).Duration() > TimeSpan.FromHours(1)) return true;
            // With 12 hours or less left on the token by the server's clock, a new one is fetched
            // in good time.
            return licence.Grant is LicenceToken.Grant g && g.Expires - licence.ServerNow < TimeSpan.FromHours(12);
        }

        static Saved? Load()
        {
            try
            {
                if (!File.Exists(file)) return null;
                var protectedBlob = File.ReadAllBytes(file);
                // Encrypted for this Windows user with fixed entropy, so another user, or a copy
                // of the file taken elsewhere, cannot read it and ends up signed out.
                return JsonSerializer.Deserialize<Saved>(ProtectedData.Unprotect(protectedBlob, entropy, DataProtectionScope.CurrentUser)!);
            }
            catch (Exception ex)
            {
                Log.Error("account: saved sign in unreadable, signed out: " + Log.Private(ex));
                return null;
            }
        }

        static void Save()
        {
            try
            {
                if (saved == null) return;      // signed out by another caller meanwhile
                // The furthest point in time this computer has reached, which the clock
                // check compares the next start against.
                var seen = saved.Licence?.ServerNow ?? DateTime.UtcNow;
                // LastSeen only ever moves forward, so a clock that has been set back cannot pull
                // it back.
                if (seen > saved.LastSeen) saved.LastSeen = seen;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(saved), entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(file, blob);
            }
            catch (Exception ex)
            {
                Log.Error("account: sign in not saved: " + Log.Private(ex));
            }
        }

        static void Raise()
        {
            lastLicensed = Licensed;
            if (Changed == null) return;
            // Handlers always run on the UI thread. Before Start, they run at once on whatever
            // thread called.
            if (ui is null || ui.CheckAccess()) { Changed(); return; }
            ui.BeginInvoke(() => { Changed?.Invoke(); });
        }

        /// <summary>The same address rules the account's own forms apply, so one
        /// person never becomes two accounts: trimmed, lower case, without a plus
        /// alias, and without dots in a Gmail address.</summary>
        static string Canonical(string raw)
        {
            var value = (raw ?? "").Trim().ToLowerInvariant();
            var at = value.LastIndexOf('@');
            // An address with no local part or no domain is only trimmed and lower-cased.
            if (at <= 0 || at == value.Length - 1)
                return value;
            var local = value.Substring(0, at);
            var domain = value.Substring(at + 1);
            var plus = local.IndexOf('+');
            // A plus at the very start is kept, so "+x@d" stays as it is instead of becoming
            // empty.
            if (plus > 0) local = local.Substring(0, plus);
            if (domain == "gmail.com" || domain == "googlemail.com")
            {
                var stripped = local.Replace(".", "");
                // A Gmail local part made only of dots keeps them rather than ending up empty.
                if (stripped.Length > 0) local = stripped;
            }
            return local.Length > 0 ? local + "@" + domain : value;
        }

        static readonly string file = Path.Combine(Log.Dir, "account.dat");
        static readonly byte[] entropy = Encoding.UTF8.GetBytes("DalriBex for Revit account");
        static readonly HttpClient http = Web.Client(TimeSpan.FromSeconds(20));
        static Saved? saved = Load();
        /// <summary>
        /// The Revit API assembly's major version gives the year, for example 24 becomes "2024".
        /// </summary>
        static readonly string RevitYear = (2000 + typeof(Document).Assembly.GetName().Version.Major).ToString();

        /// <summary>What is kept between runs, encrypted for the current Windows user.</summary>
        sealed class Saved
        {
            public string? Refresh { get; set; }
            public string? Sub { get; set; }
            public string? Email { get; set; }
            public string? Name { get; set; }
            public string? Provider { get; set; }
            public DateTime SignedInAt { get; set; }
            public Licence? Licence { get; set; }
            public DateTime LastSeen { get; set; }
            public long LogMark { get; set; }
        }
    }
}
