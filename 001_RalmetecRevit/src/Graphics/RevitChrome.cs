/*
 * Hides or restores Revit's ViewCube and navigation bar by posting Revit's own toggle commands,
 * and reads their current state back from Revit.ini. Hide and Restore only record the wanted state
 * and when it changed. Settle is called repeatedly and does the work: it compares each control's
 * Revit.ini value with the wanted state and posts at most one toggle per call, with retry limits
 * and growing waits. A control is shown again only if this code hid it, and that record is kept in
 * a file per Revit version, so a restore still happens after a restart. All state is static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// Hides Revit's ViewCube and navigation bar on request and shows them again afterwards.
    /// </summary>
    internal static class RevitChrome
    {
        /// <summary>
        /// Key is the entry name looked up in Revit.ini, and Command is the postable command that
        /// flips that entry; each Toggle also carries its own retry and pending-post state.
        /// </summary>
        static readonly Toggle[] toggles = new Toggle[]
        {
            new Toggle { Key = "ShowViewCube", Command = PostableCommand.ViewCubeDisplayViewCube },
            new Toggle { Key = "NavBarVisible", Command = PostableCommand.ToggleNavigationBar },
        };

        /// <summary>
        /// MaxTries caps the posts per toggle until Tries is reset by a new wanted state, a view
        /// change or a match; Pending is the first wait after a post and doubles with each try.
        /// </summary>
        const int MaxTries = 5;
        static readonly TimeSpan RestoreDelay = TimeSpan.FromSeconds(4), Pending = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Starts false, so until Hide is called the wanted state is shown and nothing is posted
        /// for controls this code did not hide.
        /// </summary>
        static bool wantHidden;
        static DateTime wantSince = DateTime.MinValue, nextPost;

        // The controls we hid, kept in a file so that they are shown again even after a restart.
        static HashSet<string> ours;
        static string oursFile;

        /// <summary>
        /// -1 stands for no active view; any change of the active view id resets every toggle's
        /// tries.
        /// </summary>
        static long lastView = -1;
        /// <summary>
        /// Parsed Revit.ini values are cached and re-read only when the file's write time differs
        /// from iniStamp.
        /// </summary>
        static DateTime iniStamp = DateTime.MinValue;
        static Dictionary<string, bool> iniShown = new Dictionary<string, bool>();
        static string ini;
        static bool iniFailed;

        public static void Hide() { Want(true); }
        public static void Restore() { Want(false); }

        static void Want(bool hidden)
        {
            // A repeated call with the same value returns early, so wantSince is not pushed later
            // and the restore delay is not restarted.
            if (wantHidden == hidden)
                return;
            wantHidden = hidden;
            wantSince = DateTime.UtcNow;
            foreach (var t in toggles)
                t.Tries = 0;
        }

        public static void Settle(UIApplication app)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                View view = app.ActiveUIDocument?.ActiveView;
                long vid = view?.Id.Value ?? -1;
                if (vid != lastView)
                {
                    lastView = vid;
                    foreach (var t in toggles)
                        t.Tries = 0;
                }

                Ours(app);
                foreach (var t in toggles)
                {
                    bool? shown = Shown(app, t);
                    if (shown == null)
                        continue;

                    // While a posted command is pending, wait until the stored value follows it,
                    // so the same toggle is not posted again.
                    if (now < t.PostedUntil)
                    {
                        // If Revit.ini does not yet show the posted value, the toggle is skipped;
                        // once it does, the pending mark is cleared. After PostedUntil passes, the
                        // toggle is handled again even if the value never followed.
                        if (shown != t.PostedShown)
                            continue;
                        t.PostedUntil = DateTime.MinValue;
                    }

                    bool want = !wantHidden;
                    if (shown == want)
                    {
                        t.Tries = 0;
                        // A control reaching the wanted shown state is dropped from the record and
                        // the file is rewritten; reaching the hidden state leaves the record as it
                        // is.
                        if (want && ours.Remove(t.Key))
                            KeepOurs();
                        continue;
                    }
                    // Never act on a control we did not hide.
                    if (want && !ours.Contains(t.Key))
                        continue;
                    // A restore is not posted until 4 seconds after the last change of wanted
                    // state, so a Hide that comes soon after a Restore cancels it without any
                    // post.
                    if (want && (now - wantSince) < RestoreDelay)
                        continue;
                    if (t.Command == PostableCommand.ViewCubeDisplayViewCube && view is not View3D)
                        // The ViewCube only exists in 3D views.
                        continue;
                    // A failed Post does not count as a try, so the toggle is attempted again on a
                    // later Settle.
                    if (t.Tries >= MaxTries || !Post(app, t.Command))
                        continue;
                    t.Tries++;
                    // Only a hide that this code posts adds the key; a control the user had
                    // already hidden matches earlier and is never recorded.
                    if (!want && ours.Add(t.Key))
                        KeepOurs();
                    // The stored value follows the command some time after it was posted.
                    t.PostedShown = want;
                    // Tries 1, 2, 3 and 5 give waits of 3, 6, 12 and 48 seconds.
                    t.PostedUntil = now + TimeSpan.FromSeconds(Pending.TotalSeconds * Math.Pow(2, t.Tries - 1));
                    // Returning after one post keeps two toggles from being posted in the same
                    // call.
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Error("live view: Revit's view controls", e);
            }
        }

        /// <summary>Reads the list of controls we hid, once per Revit process.</summary>
        static void Ours(UIApplication app)
        {
            // A non-null set means the file was already read; if reading fails, the set stays
            // empty and nothing is restored from an earlier run.
            if (ours != null)
                return;
            ours = new HashSet<string>();
            // The file name carries the Revit version number, so each installed version keeps its
            // own record.
            oursFile = Path.Combine(Log.Dir, "live-view-controls-" + app.Application.VersionNumber + ".txt");
            try
            {
                if (File.Exists(oursFile))
                    foreach (string k in File.ReadAllLines(oursFile))
                        if (k.Trim().Length > 0)
                            ours.Add(k.Trim());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Info("live view: hidden controls not read: " + Log.Private(e));
            }
        }

        static void KeepOurs()
        {
            try
            {
                // An empty record deletes the file instead of leaving an empty one.
                if (ours.Count == 0)
                    File.Delete(oursFile);
                else
                    File.WriteAllLines(oursFile, ours);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Info("live view: hidden controls not kept: " + Log.Private(e));
            }
        }

        /// <summary>
        /// True when Revit.ini records the control as shown; null when Revit.ini cannot be read.
        /// </summary>
        static bool? Shown(UIApplication app, Toggle t)
        {
            try
            {
                // The path is built once from the roaming application data folder and this Revit's
                // version number.
                if (ini == null)
                    ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Autodesk", "Revit", "Autodesk Revit " + app.Application.VersionNumber, "Revit.ini");
                DateTime when = File.GetLastWriteTimeUtc(ini);
                if (when != iniStamp)
                {
                    var shown = new Dictionary<string, bool>();
                    // Sharing read, write and delete lets the file be read while another process
                    // holds it open; Encoding.Unicode reads it as UTF-16 little-endian.
                    using (var fs = new FileStream(ini, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(fs, Encoding.Unicode))
                        for (string line = r.ReadLine(); line != null; line = r.ReadLine())
                            foreach (var c in toggles)
                                if (line.StartsWith(c.Key + "=", StringComparison.Ordinal))
                                    shown[c.Key] = line.Substring(c.Key.Length + 1).Trim() != "0";
                    iniShown = shown;
                    iniStamp = when;
                }
                // A key missing from Revit.ini counts as shown.
                return !iniShown.TryGetValue(t.Key, out bool b) || b;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The failure is logged only once; iniFailed is never cleared.
                if (!iniFailed)
                    Log.Info("live view: Revit.ini: " + Log.Private(e));
                iniFailed = true;
                return null;
            }
        }

        static bool Post(UIApplication app, PostableCommand command)
        {
            // Posts are spaced at least 500 ms apart across all toggles.
            if (DateTime.UtcNow < nextPost)  // a posted command must not overlap another
                return false;
            var id = RevitCommandId.LookupPostableCommandId(command);
            // A command that cannot be looked up or posted returns false and leaves Tries
            // unchanged.
            if (id == null || !app.CanPostCommand(id))
                return false;
            try { app.PostCommand(id); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
            nextPost = DateTime.UtcNow + TimeSpan.FromMilliseconds(500);
            Log.Info($"live view: {command} toggled, wanted hidden {wantHidden}");
            return true;
        }

        /// <summary>
        /// PostedShown and PostedUntil describe the post still waiting to show up in Revit.ini;
        /// Tries counts the posts since the last reset.
        /// </summary>
        sealed class Toggle
        {
            public string Key;
            public PostableCommand Command;
            public bool PostedShown;
            public DateTime PostedUntil;
            public int Tries;
        }
    }
}
