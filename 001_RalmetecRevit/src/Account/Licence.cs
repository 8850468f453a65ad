using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Ralmetec.Revit.Account
{
    /// <summary>What the server says the signed in account can do. The
    /// gate reads this to decide, it never decides on its own.</summary>
    public sealed class Licence
    {
        /// <summary>
        /// The values the portal is known to send; the gate only unlocks on these three.
        /// </summary>
        public string Access { get; set; }          // licence | plan | trial
        public string Plan { get; set; }
        public DateTime? TrialEndsAt { get; set; }
        public string TrialRefused { get; set; }
        /// <summary>UTC time when this answer arrived.</summary>
        public DateTime CheckedAt { get; set; }
        /// <summary>The server's clock, in seconds ahead of this one,
        /// measured when the answer arrived. Zero when the clocks agree.</summary>
        public double ServerAheadSeconds { get; set; }
        /// <summary>
        /// The signed grant. It is cleared when a seat is refused, so Allows turns false until the
        /// next check brings a new one.
        /// </summary>
        public string Token { get; set; }

        /// <summary>A stored value could carry too big a number. A day
        /// either way is as far as the difference is taken.</summary>
        static readonly double MaxOffsetSeconds = TimeSpan.FromDays(1).TotalSeconds;

        /// <summary>
        /// A NaN offset counts as zero and any other value is held within a day either way, so a
        /// stored 90000 s reads as 86400 s (one day) and -90000 s as -86400 s.
        /// </summary>
        internal TimeSpan Offset => double.IsNaN(ServerAheadSeconds)
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(NetFramework.Clamp(ServerAheadSeconds, -MaxOffsetSeconds, MaxOffsetSeconds));
        /// <summary>What the server's clock reads at this moment.</summary>
        internal DateTime ServerNow => DateTime.UtcNow + Offset;

        /// <summary>
        /// Measured against the server's clock, not this one: a trial ending at 12:00 server time,
        /// with the server 30 s ahead and the local clock at 11:00, has 59 min 30 s left.
        /// </summary>
        [JsonIgnore] public TimeSpan TrialLeft => TrialEndsAt is DateTime end && end > ServerNow
            ? end - ServerNow : TimeSpan.Zero;

        /// <summary>
        /// Verified again on every read, against the account id held right now, so signing in as
        /// another account changes the answer without the licence being fetched again.
        /// </summary>
        [JsonIgnore] internal LicenceToken.Grant Grant => LicenceToken.Verify(Token, Session.Sub);

        /// <summary>The portal said licensed but the token will not verify on
        /// this computer, so the gate does not unlock.</summary>
        [JsonIgnore] public bool Unverified => Access is "licence" or "plan" or "trial" && Grant == null;

        /// <summary>The server signed a fresh token and this computer's clock
        /// will not reach it: the licence stays paused until the clock is right.</summary>
        [JsonIgnore] public bool ClockBehind => Grant is LicenceToken.Grant g && Session.ClockMovedBack(this, g);

        /// <summary>
        /// Three things must all hold: a token that verifies, a server-clock time before its
        /// expiry, and no sign that the clock moved back. An empty access string with a good token
        /// still allows.
        /// </summary>
        [JsonIgnore] public bool Allows => Grant is LicenceToken.Grant g && ServerNow < g.Expires
            && !Session.ClockMovedBack(this, g);

        /// <summary>The monthly plan's current price, decided on the portal and
        /// carried in every licence answer. The gate shows this, never a figure of its own.</summary>
        public int PriceCents { get; set; } = 5000;
        /// <summary>
        /// These defaults only apply when the portal's answer leaves out the price.
        /// </summary>
        public int ListPriceCents { get; set; } = 10000;
    }

    /// <summary>The server would have let a new seat through, but this
    /// account has no seat left on this computer. The dialog lists who holds
    /// seats so one of them can be taken over from here.</summary>
    public sealed class DeviceLimitException : AccountException
    {
        public readonly int Limit;
        public readonly IReadOnlyList<(string Name, DateTime? LastSeen)> Devices;

        /// <summary>
        /// The count in the message is the number of listed computers, not the limit, so an empty
        /// list reads "your other computers".
        /// </summary>
        public DeviceLimitException(int limit, IReadOnlyList<(string Name, DateTime? LastSeen)> devices)
            : base("DeviceLimit", $"DalriBex for Revit is in use on {OtherComputers(devices.Count)}.")
        {
            Limit = limit;
            Devices = devices;
        }

        public static string OtherComputers(int count) => count switch
        {
            1 => "1 other computer",
            > 1 => $"{count} other computers",
            _ => "your other computers"
        };
    }

    public static partial class Session
    {
        static Tokens? tokens;
        static Dispatcher? ui;
        static DispatcherTimer? timer;
        static bool lastLicensed;
        static bool ticking;
        /// <summary>Set once the timer has ticked for the first time.</summary>
        static bool looked;
        /// <summary>The clock was behind at the last look.</summary>
        static bool behind;
        /// <summary>The user is to be asked to sign in again at the next idle moment.</summary>
        static bool signInAgain;
        /// <summary>The sign in again prompt is open.</summary>
        static bool prompting;

        public static event Action? Changed;

        public static void Start()
        {
            // Start must run on Revit's UI thread: this dispatcher carries the timer and every
            // Changed event raised from other threads.
            ui = Dispatcher.CurrentDispatcher;
            ForgetOldSignInLink();
            lastLicensed = Licensed;
            // A sign in that expired while still licensed asks again at the first idle moment.
            signInAgain = Expired && lastLicensed;
            timer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMinutes(1) };
            timer.Tick += (s, e) =>
            {
                // The first look comes one minute after start, and every five minutes after that.
                timer.Interval = TimeSpan.FromMinutes(5);
                // ClockMovedBack only schedules a tick once this is set, which keeps it quiet
                // before the first look.
                looked = true;
                Tick();
            };
            timer.Start();
        }

        /// <summary>A link written by the old separate sign in helper is
        /// removed once it names that helper as what it opens.</summary>
        static void ForgetOldSignInLink()
        {
            try
            {
                // Only the per-user registration is read; a command that is not a string leaves
                // everything as it is.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dalribex\shell\open\command");
                if (key?.GetValue(null) is not string command)
                    return;
                // Only the file name is compared, so the helper is recognised in any folder and in
                // any letter case.
                if (!string.Equals(Path.GetFileName(Program(command)), "DalribexSignIn.exe", StringComparison.OrdinalIgnoreCase))
                    return;
                // 'Software\Classes\dalribex' is this user's own registration, nothing
                // else on the machine reads it, so there is no privilege to do this as.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\dalribex", false);
                Log.Info("account: removed the old sign in helper's dalribex link");
            }
            catch (Exception ex)
            {
                // A failure here does not stop start up; the link simply stays where it is.
                Log.Info("account: the old sign in helper's dalribex link is still registered: " + Log.Private(ex.Message, 200));
            }
        }

        /// <summary>The program a link's command line opens, wherever the argument
        /// putting the web address goes, so a renamed old file is still recognised.</summary>
        static string Program(string command)
        {
            var text = command.Trim();
            // A quoted path runs up to the closing quote. An unclosed quote, or empty quotes,
            // gives "", and that never matches the helper's name.
            if (text.StartsWith('"'))
            {
                var end = text.IndexOf('"', 1);
                return end > 1 ? text.Substring(1, end - 1) : "";
            }

            // An unquoted path stops at the first space, so a path holding a space must be quoted
            // to be recognised.
            var gap = text.IndexOf(' ');
            return gap > 0 ? text.Substring(0, gap) : text;
        }

        /// <summary>
        /// Signed in means a refresh token is held. A saved sign in without one counts as Expired,
        /// not signed out.
        /// </summary>
        public static bool SignedIn => saved?.Refresh != null;
        /// <summary>A sign in is saved but its refresh token no longer works.</summary>
        internal static bool Expired => saved != null && saved.Refresh == null;
        /// <summary>The signed in account's email, trimmed, or null.</summary>
        public static string Email => Text(saved?.Email);
        /// <summary>Human-readable account label.</summary>
        public static string Name => Text(saved?.Name);
        public static Licence? Licence => saved?.Licence;
        /// <summary>The signed in account's id.</summary>
        public static string Sub => saved?.Sub;

        static string Text(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>Portal says this account may use the plugin right now.</summary>
        public static bool Licensed => saved != null && Licence is { } licence && licence.Allows;

        /// <summary>The clock moved back before the server's answer arrived,
        /// or since this computer last ran with one: nothing can be recomputed
        /// from the device alone, so the licence waits for the clock.</summary>
        internal static bool ClockMovedBack(Licence licence, LicenceToken.Grant grant)
        {
            var movedBack = Clock.MovedBack(licence.ServerNow, licence.Offset, saved?.LastSeen ?? DateTime.MinValue,
                grant.IssuedAt, saved?.LogMark ?? 0);
            // A tick is queued only when the clock newly turns behind after the first look, so
            // repeated reads of Allows queue nothing more.
            if (movedBack && !behind && looked)
                ui?.BeginInvoke(DispatcherPriority.Background, new Action(() => { Tick(); }));
            // Once the clock is right again, a later fall behind earns a fresh retry.
            if (!movedBack)
                behindAnswered = false;
            behind = movedBack;
            return movedBack;
        }
    }
}
