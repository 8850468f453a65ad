using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO.Compression;
using System.Diagnostics;

namespace Ralmetec.Revit.Account
{
    /// <summary>
    /// Checks whether a newer version of the add-in is on offer, downloads and checks it when
    /// asked to, and installs it once Revit has closed. The install never happens while Revit
    /// is open, because the installer replaces the files the running add-in is loaded from.
    /// </summary>
    internal static partial class Update
    {
        /// <summary>
        /// One client for every download, created when Update is first touched and kept for the
        /// session.
        /// </summary>
        private static readonly HttpClient http = Client();

        private static HttpClient Client()
        {
            // Ten minutes: this is the whole installer, not a sub-second login call.
            var client = Web.Client(TimeSpan.FromMinutes(10));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DalriBexForRevitUpdate/1.1");
            return client;
        }

        /// <summary>The largest installer that is accepted.</summary>
        private const long MaxBytes = 300L * 1024 * 1024;

        /// <summary>
        /// The installer, script and lock files all sit here. The script finds them next to itself
        /// through %~dp0, so they must stay in one folder.
        /// </summary>
        private static readonly string Dir = Path.Combine(Log.Dir, "update");

        /// <summary>The installer unpacked from the download.</summary>
        private const string Installer = "DalriBexForRevitSetup.msi";

        /// <summary>The script left behind for the installer to be run from.</summary>
        private const string Script = "install.cmd";

        /// <summary>
        /// The waiting script holds this open. Armed tells that it is held when it fails to open it
        /// exclusively.
        /// </summary>
        private const string Lock = "waiting.lock";

        /// <summary>Held open by the copy of the add-in that is fetching the update, so only
        /// one download runs at a time.</summary>
        private const string Busy = "fetching.lock";

        /// <summary>
        /// Either lower-case 64 hex digits or null. Only Heard sets it.
        /// </summary>
        private static string? latestHash;

        /// <summary>This copy of the add-in.</summary>
        public static Version Current
        {
            get
            {
                // A version given in two parts has Build -1, which compares lower than 0, so 1.2
                // would count as older than 1.2.0. Clamping it to 0 here and in Heard makes both
                // sides compare alike.
                var v = typeof(Update).Assembly.GetName().Version!;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        /// <summary>The newest version on the service. <c>null</c> until a check has been made.</summary>
        public static Version? Latest { get; private set; }

        /// <summary>
        /// Whether <see cref="Latest"/> is a newer version than the one in memory. Only versions
        /// of the current major version are offered.
        /// </summary>
        public static bool Available =>
            Latest is not null && Latest > Current && Latest.Major == Current.Major;

        /// <summary>
        /// Whether the service named a file to trust, so there is something to offer and a way
        /// to know the download arrived whole. A newer version without a hash is not offered.
        /// </summary>
        public static bool CanFetch => Available && latestHash is not null;

        /// <summary>
        /// <see cref="Latest"/> for someone to read, without the build number when it is 0.
        /// </summary>
        public static string LatestText =>
            Latest is { Build: <= 0 } latest ? latest.ToString(2)
            : Latest is { } l ? l.ToString(3) : "";

        /// <summary>Where an update is, so a UI can say what it is doing.</summary>
        public enum Stage
        {
            /// <summary>Nothing under way.</summary>
            None,

            /// <summary>Getting and checking the installer.</summary>
            Downloading,

            /// <summary>On disk and waiting for Revit to close.</summary>
            Waiting,

            /// <summary>Failed this session.</summary>
            Failed,
        }

        /// <summary>Where this session is.</summary>
        public static Stage State { get; private set; }

        /// <summary>How far the download is, from 0 to 1.</summary>
        public static double Progress { get; private set; }

        /// <summary>
        /// Raised whenever <see cref="State"/> or <see cref="Progress"/> changes, so a button
        /// somewhere on a ribbon can redraw itself. Raised on the thread that changed them.
        /// </summary>
        public static event Action? Changed;

        /// <summary>Settles <see cref="State"/> and <see cref="Progress"/> as one event.</summary>
        private static void Set(Stage stage, double progress = 0)
        {
            // Both are set before the event, so a listener never sees a new stage with an old
            // progress.
            State = stage;
            Progress = progress;
            // A throwing listener is only logged. Inside Fetch it would otherwise land in the
            // catch there and turn a finished download into Failed.
            try { Changed?.Invoke(); }
            catch (Exception error) { Log.Error("update: a listener", error); }
        }

        /// <summary>
        /// Take note of the newest version the service reported and the hash of its installer.
        /// </summary>
        public static void Heard(string? latest, string? sha256)
        {
            if (string.IsNullOrWhiteSpace(latest) || !Version.TryParse(latest.Trim(), out var version)
                || version.Minor < 0)
            {
                return;
            }

            version = new Version(version.Major, version.Minor, Math.Max(0, version.Build));
            // A hash that could not be a SHA-256 would never match anything, which is exactly
            // the same as not knowing it and is easier to say out loud.
            var hash = sha256?.Trim().ToLowerInvariant();
            if (hash is not null
                && (hash.Length != 64 || !hash.All(Uri.IsHexDigit)))
            {
                hash = null;
            }

            // A repeated report changes nothing and logs nothing.
            if (version.Equals(Latest) && hash == latestHash)
            {
                return;
            }

            // Compared before Latest is replaced, so a report that only changes the hash is not
            // logged as a new offer.
            var offering = !version.Equals(Latest);
            Latest = version;
            latestHash = hash;
            if (offering && Available)
            {
                Log.Info("update: version " + LatestText + " is on offer (this is " + Current.ToString(3) + ")");
            }

            // Another copy of the add-in may already have left an installer waiting.
            if (Available && State == Stage.None && Armed())
            {
                Set(Stage.Waiting);
            }
        }

        /// <summary>
        /// Download and verify the offered version in the background and leave it waiting for
        /// Revit to close. A copy that finds another one fetching, or an installer already
        /// waiting, does not fetch it again.
        /// </summary>
        public static Task Fetch(CancellationToken cancel)
        {
            // Failed does not block this, so a later call tries the download again.
            if (!CanFetch || State is Stage.Downloading or Stage.Waiting)
            {
                return Task.CompletedTask;
            }

            // Taken now, so a report that arrives during the download does not change what is
            // fetched or checked.
            var version = Latest!;
            var hash = latestHash!;
            // Set on the calling thread, so Changed is raised there before the task starts.
            Set(Stage.Downloading);

            // Only the download and its checks leave the calling thread.
            return Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    FileStream? mine = null;
                    try
                    {
                        // Held for the whole download, so a second copy of the add-in finds
                        // it taken and leaves the download alone.
                        try
                        {
                            // With FileShare.None, a second copy gets an IOException here and mine
                            // stays null.
                            mine = new FileStream(Path.Combine(Dir, Busy), FileMode.OpenOrCreate,
                                FileAccess.ReadWrite, FileShare.None);
                        }
                        catch (IOException)
                        {
                        }

                        // Checked again under the lock, since another copy may have armed an
                        // installer after the check in Heard.
                        if (mine is null || Armed())
                        {
                            Set(Armed() ? Stage.Waiting : Stage.None);
                            return;
                        }

                        // ConfigureAwait(false) keeps Arm, which sleeps, on a pool thread.
                        await Download(version, hash, cancel).ConfigureAwait(false);
                        // Armed while the fetching lock is still held, so no other copy starts a
                        // fetch before the script holds the waiting lock.
                        Arm();
                    }
                    finally
                    {
                        mine?.Dispose();
                    }

                    Set(Stage.Waiting);
                    Log.Info("update: version " + version.ToString(3) + " downloaded and checked, it installs when Revit closes");
                }
                catch (Exception error)
                {
                    Log.Error("update: download", error);
                    Set(Stage.Failed);
                }
            });
        }

        /// <summary>
        /// Take the one installer out of the downloaded archive, refusing anything larger than
        /// <see cref="MaxBytes"/> or anything that is not an installer package.
        /// </summary>
        private static void Unpack(string zip, string installer)
        {
            using var archive = ZipFile.OpenRead(zip);
            // Matched by the .msi ending. An archive with none of them, or with several, is
            // refused.
            var named = archive.Entries.Where(e => e.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count != 1 || named[0].Length <= 0 || named[0].Length > MaxBytes)
            {
                throw new InvalidDataException("the download is not the DalriBex for Revit installer");
            }

            using var entry = named[0].Open();
            using var file = File.Create(installer);
            var inflated = new byte[64 * 1024];
            long written = 0;
            int read;
            // The Length checked above is what the archive declares. The bytes are counted again
            // as they inflate, so an entry that inflates past MaxBytes stops here.
            while ((read = entry.Read(inflated, 0, inflated.Length)) > 0)
            {
                if ((written += read) > MaxBytes)
                {
                    throw new InvalidDataException("the download is not the DalriBex for Revit installer");
                }
                file.Write(inflated, 0, read);
            }
            // Written out before the file is read back from the start.
            file.Flush();

            // A file of the right size can still be nothing the installer can run: it has to
            // start with the header of an installer package.
            file.Position = 0;
            var header = new byte[8];
            if (file.Read(header, 0, 8) != 8
                || !header.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
            {
                throw new InvalidDataException("the download is not the DalriBex for Revit installer");
            }
        }

        /// <summary>
        /// Whether an installer is waiting: it is on disk and the script that will run it
        /// holds the lock file.
        /// </summary>
        private static bool Armed()
        {
            var marker = Path.Combine(Dir, Lock);
            try
            {
                if (!File.Exists(marker) || !File.Exists(Path.Combine(Dir, Installer)))
                {
                    return false;
                }

                // Opening the marker exclusively succeeds only when no script holds it. Success
                // therefore means nothing is waiting, even when a marker was left by a script that
                // has ended.
                using (new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }

                return false;
            }
            catch (IOException)
            {
                // Any IOException counts as waiting, including the sharing violation of a held
                // marker.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // A file that cannot be opened at all is not a script waiting to install.
                return false;
            }
        }

        /// <summary>
        /// Keep the installer, and a script to run it, until Revit closes. The installer runs
        /// unattended and keeps a log of what it did.
        /// </summary>
        private static void Arm()
        {
            // The script is rewritten on every arm. It holds the marker through the whole wait by
            // redirecting handle 9 to it around :wait. It starts msiexec only after :wait returns
            // and the handle closes.
            var script = Path.Combine(Dir, Script);

            // Waiting is a lock on a marker file held by the script for as long as it waits.
            //
            // ASCII, so the script reads the same whatever the system code page is.
            File.WriteAllLines(script, new[]
            {
                "@echo off",
                // The system tools, by absolute path, so the script does not depend on %PATH%.
                "set SYS=%SystemRoot%\\System32",
                "call :wait 9>\"%~dp0" + Lock + "\"",
                "start \"\" \"%SYS%\\msiexec.exe\" /i \"%~dp0" + Installer + "\" /passive /l*v \"%~dp0install.log\"",
                "exit /b",
                ":wait",
                // Revit has to be missing from the task list twice in a row before it counts as closed.
                "set GONE=0",
                ":look",
                "\"%SYS%\\tasklist.exe\" /FI \"IMAGENAME eq Revit.exe\" /NH > \"%~dp0tasks.txt\" 2>nul",
                // A task list that could not be read counts as Revit still running.
                "if errorlevel 1 goto running",
                "\"%SYS%\\find.exe\" /I \"Revit.exe\" \"%~dp0tasks.txt\" >nul",
                "if not errorlevel 1 goto running",
                "set /a GONE+=1",
                "if %GONE% GEQ 2 exit /b",
                "goto pause",
                ":running",
                "set GONE=0",
                ":pause",
                // About ten seconds; timeout needs a console, which this script does not have.
                "\"%SYS%\\PING.EXE\" -n 11 127.0.0.1 >nul",
                "goto look",
            }, new System.Text.ASCIIEncoding());

            // /c because it has to end once the wait and the install have started.
            var cmd = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/c \"\"" + script + "\"\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Dir,
            };

            // Give the script up to two seconds to take the lock.
            Process.Start(cmd)?.Dispose();
            // This makes 20 tries of 100 ms, two seconds at most. The method returns whether or
            // not the lock was seen.
            for (var i = 0; i < 20 && !Armed(); i++)
            {
                Thread.Sleep(100);
            }
        }

        // A geometry rather than a picture, so the mark stays sharp at every icon size.
        private static readonly Geometry Bell = Geometry.Parse(
            "M 0.5,0.02 C 0.24,0.02 0.2,0.28 0.2,0.46 L 0.2,0.62 L 0.04,0.8 L 0.96,0.8 " +
            "L 0.8,0.62 L 0.8,0.46 C 0.8,0.28 0.76,0.02 0.5,0.02 Z M 0.36,0.86 A 0.14,0.14 0 0 0 0.64,0.86 Z");

        /// <summary>
        /// The window icon with a small bell on it, for the ribbons to offer an update.
        /// </summary>
        public static BitmapSource Belled(BitmapSource icon)
        {
            var size = icon.PixelWidth;
            var height = icon.PixelHeight;
            // Bell is drawn in a 0..1 square, so scaling by mark makes it 46% of the icon width.
            // For a 32 px icon: mark 14.72, offset x 32 - 14.72 - 0.64 = 16.64, y 0.64, outline
            // pen 2.88.
            var mark = size * 0.46;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(icon, new System.Windows.Rect(0, 0, size, height));
                // A copy takes the transform, so the shared Bell stays unscaled for the next icon.
                var bell = Bell.Clone();
                bell.Transform = new TransformGroup
                {
                    Children =
                    {
                        new ScaleTransform(mark, mark),
                        new TranslateTransform(size - mark - size * 0.02, size * 0.02),
                    },
                };
                // White under the colour, so the bell stands out from the icon behind it.
                context.DrawGeometry(System.Windows.Media.Brushes.White,
                    new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, Math.Max(1.5, size * 0.09))
                        { LineJoin = PenLineJoin.Round },
                    bell);
                context.DrawGeometry(Ui.Danger, null, bell);
            }

            // At 96 dpi one drawing unit is one pixel, matching the sizes above.
            var bitmap = new RenderTargetBitmap(size, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Frozen so it can be handed to the UI from any thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
