/*
 * Shows a brief message in a borderless, topmost WPF window that runs on its own background STA
 * thread with its own dispatcher. Say converts the canvas rectangle from device pixels to
 * device-independent units and starts that thread on first use. It then queues the update onto the
 * thread, which sets the text, shows the window centred near the canvas's bottom edge and restarts
 * a timer that hides it. Extended window styles added once the handle exists make the window pass
 * clicks through, never take focus and stay out of the taskbar.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// Shows a short message in a small window of its own over the lower edge of the canvas.
    /// Click-through, never activated, and out of the taskbar.
    /// </summary>
    internal static class Toast
    {
        /// <summary>
        /// ShownMs counts from the latest Say, and GapFromBottom is in device-independent units.
        /// </summary>
        const int ShownMs = 1600, GapFromBottom = 16;
        const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Stays null until Start has created every object, so a non-null value means the toast
        /// thread is ready.
        /// </summary>
        static Dispatcher dispatcher;
        static Window window;
        static TextBlock text;
        static DispatcherTimer timer;

        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int index, int value);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr h);

        public static void Say(string message, IntPtr canvas, int left, int top, int width, int height)
        {
            double scale;
            try
            {
                // The canvas position is in device pixels, the window's in device-independent
                // units; take the conversion from the canvas's DPI.
                scale = GetDpiForWindow(canvas) / 96.0;
                if (scale <= 0) scale = 1;
                // If Start fails or times out, dispatcher stays null, this message is skipped, and
                // the next Say calls Start again.
                if (dispatcher == null)
                    Start();
                // The window and its controls belong to the toast thread, so every access is
                // queued onto its dispatcher, and Say returns without waiting.
                dispatcher?.BeginInvoke(() =>
                {
                    try
                    {
                        text.Text = message;
                        window.Show();  // sized to its text, so the size is known once it is shown
                        window.UpdateLayout();
                        // For a canvas at left 200 and width 1000 with scale 1.5, the centre is
                        // 700 / 1.5 ≈ 466.7, minus half the window's width.
                        window.Left = (left + width / 2.0) / scale - window.ActualWidth / 2;
                        // For a canvas at top 100 and height 600 with scale 1.5, the bottom edge
                        // is 700 / 1.5 ≈ 466.7, minus the window height and the 16-unit gap.
                        window.Top = (top + height) / scale - window.ActualHeight - GapFromBottom;
                        // Restarting the timer gives each new message the full display time, even
                        // while an earlier one is still showing.
                        timer.Stop();
                        timer.Start();
                    }
                    catch (Exception e) { Log.Error("toast", e); }
                });
            }
            catch (Exception e) { Log.Error("toast", e); }
        }

        static void Start()
        {
            // The event lets Start block until the new thread has finished creating its objects or
            // has failed.
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        text = new TextBlock
                        {
                            Foreground = Ui.Ground, FontFamily = new FontFamily("Segoe UI"), FontSize = 13
                        };
                        window = new Window
                        {
                            WindowStyle = WindowStyle.None, AllowsTransparency = true,
                            Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight,
                            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
                            Focusable = false, IsHitTestVisible = false, Topmost = true,
                            Left = -32000, Top = -32000,
                            Content = new Border
                            {
                                Background = Ui.Ink, Opacity = 0.85, CornerRadius = new CornerRadius(6),
                                Padding = new Thickness(12, 6, 12, 7), Child = text
                            }
                        };
                        // The native handle exists only from SourceInitialized on, so the extended
                        // styles are added there.
                        window.SourceInitialized += (s, e) =>
                        {
                            var h = new WindowInteropHelper(window).Handle;
                            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE)
                                | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                        };
                        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ShownMs) };
                        timer.Tick += (s, e) => { timer.Stop(); window.Hide(); };
                        // Assigned last, so dispatcher becomes non-null only after every other
                        // object has been created.
                        dispatcher = Dispatcher.CurrentDispatcher;
                    }
                    catch (Exception e) { Log.Error("toast window failed", e); }
                    finally { ready.Set(); }
                    if (dispatcher != null)
                        Dispatcher.Run();
                }) { IsBackground = true, Name = "DalriBex toast" };
                // WPF windows need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // The wait is capped at 2 seconds; on timeout, Say may find dispatcher still null
                // and skip that message.
                ready.Wait(2000);
            }
        }
    }
}
