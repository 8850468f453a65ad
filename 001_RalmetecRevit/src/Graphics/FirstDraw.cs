using System;
using System.Diagnostics;
using System.Threading;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// Covers Revit's stretch after the view has opened.
    /// </summary>
    internal static class FirstDraw
    {
        // A probe with a short timeout tells whether the Revit window is answering its messages. A sample of the
        // process's cpu tells whether it is still working. The watch runs on its own background thread.
        private const uint WM_NULL = 0x0000;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private const long ShowAfterMs = 700;     // unanswered this long, show the cover.
        private const long GiveUpMs = 3000;       // no cover by now, none is needed.
        private const long AnsweringMs = 800;     // answering and idle this long, uncover.
        private const double WorkingCores = 0.5;  // cpu above this share of one core counts as working.
        private const long SampleMs = 400;        // how often the cpu is sampled.
        private const long AnsweringForSureMs = 10000; // answering this long, uncover even while the cpu is busy.
        private const long LongestMs = 5 * 60 * 1000; // past this, stop watching.

        /// <summary>
        /// An int so Interlocked.Exchange can claim it: 0 means free, 1 means a watch is running.
        /// </summary>
        private static int watching;       // one first draw at a time, whoever asked.
        private static bool ghostingOff;    // told once, the first time there is anything to watch.
        private static IntPtr revit;        // the Revit main window, set by Start.
        private static string atOnce;       // title for a cover shown at once, if any.

        public static void Start(IntPtr mainWindow)
        {
            revit = mainWindow;
        }

        /// <summary>
        /// Readiness counts from this moment.
        /// </summary>
        public static void Expect(string title = null)
        {
            try
            {
                if (!ghostingOff)
                {
                    ghostingOff = true;
                    DisableProcessWindowsGhosting();
                }
                // With no window from Start, nothing is watched. A second Expect during a running
                // watch returns here, and its title is dropped.
                if (revit == IntPtr.Zero || Interlocked.Exchange(ref watching, 1) != 0)
                {
                    return;
                }
                atOnce = title;
                // The thread is a background thread, so the watch never holds the process open on
                // exit.
                new Thread(Watch) { IsBackground = true, Name = "DalriBex first draw" }.Start();
            }
            catch (Exception ex)
            {
                Log.Error("live view: first draw", ex);
            }
        }

        // With no disable, Aero ghosts a window that stops answering and keeps the last frame of it,
        // barred as not responding, until the thread comes back.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void DisableProcessWindowsGhosting();

        // Short timeout and abort if hung: an unanswered probe comes back empty instead of parking this
        // thread the way SendMessage would, for as long as Revit stays cold.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeoutW(IntPtr h, uint message, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr result);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr h);

        private static void Watch()
        {
            Busy.Status cover = null;
            try
            {
                var since = Stopwatch.StartNew();
                // With a title the cover shows at once, and GiveUpMs then never applies because
                // cover is already set.
                if (atOnce != null)
                {
                    cover = Busy.Show(atOnce, "This can take a moment.");
                }

                // Answering alone is not ready: Revit answered in gaps while the views were still coming up.
                // So two signals must agree long enough: the window answers, and the process runs no more
                // than half a core meanwhile.
                long howSoon = 0;
                long busy = -1;
                long sentAt = 0;
                long heard = 0;
                // This local shadows the window field, so the window is reached as
                // FirstDraw.revit.
                using (var revit = Process.GetCurrentProcess())
                {
                    var cpu = revit.TotalProcessorTime;
                    bool asleep = false;
                    // Watching stops after LongestMs (300000 ms) or once the main window is gone.
                    while (since.ElapsedMilliseconds < LongestMs && IsWindow(FirstDraw.revit))
                    {
                        // A nonzero return means the window answered within 100 ms. The reply
                        // itself is unused.
                        bool hears = SendMessageTimeoutW(FirstDraw.revit, WM_NULL, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 100, out var probe) != IntPtr.Zero;
                        long elapsed = since.ElapsedMilliseconds;
                        // The cpu is sampled only every SampleMs. In between, asleep keeps the
                        // last result, and it stays false until the first sample.
                        if (elapsed - sentAt >= SampleMs)
                        {
                            // Cpu time over wall time is how many cores were running.
                            revit.Refresh();
                            var now = revit.TotalProcessorTime;
                            // For example, 300 ms of cpu over 400 ms of wall time is 0.75 cores,
                            // above 0.5, so asleep is true.
                            asleep = (now - cpu).TotalMilliseconds / (elapsed - sentAt) > WorkingCores;
                            cpu = now;
                            sentAt = elapsed;
                        }

                        // howSoon is the last time the probe answered and heard the last time it
                        // did not. Both start at 0.
                        if (hears) { howSoon = elapsed; } else { heard = elapsed; }
                        // busy marks when answering with asleep false began, and is -1 while that
                        // does not hold.
                        if (!hears || asleep) { busy = -1; } else if (busy < 0) { busy = elapsed; }

                        // Answering steadily this long uncovers even while the cpu stays busy.
                        if (cover != null && elapsed - heard >= AnsweringForSureMs) { break; }

                        if (cover == null)
                        {
                            // Unanswered for ShowAfterMs shows the cover, so a window that never
                            // answers gets it at 700 ms.
                            if (elapsed - howSoon >= ShowAfterMs) { cover = Busy.Show("Preparing this view", "This can take a moment."); }
                            // No cover yet and answering all along: nothing here needs one.
                            else if (elapsed >= GiveUpMs) { break; }
                        }
                        else if (busy >= 0 && elapsed - busy >= AnsweringMs)
                        {
                            break;
                        }
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("live view: first draw window", ex);
            }
            finally
            {
                cover?.Dispose();
                // This sits in finally so a failed watch still frees the slot for the next Expect.
                Interlocked.Exchange(ref watching, 0);
            }
        }
    }
}
