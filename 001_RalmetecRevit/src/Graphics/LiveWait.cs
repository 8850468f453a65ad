using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElementId = Autodesk.Revit.DB.ElementId;
using View3D = Autodesk.Revit.DB.View3D;

namespace Ralmetec.Revit.Graphics
{
    /// <summary>
    /// What other open live views show while the user works in one of them. When the document
    /// changes, every other open 3D view that has Live View on gets its canvas hidden and a
    /// screenshot of that canvas laid over the same spot. The view comes back when it is
    /// activated, when the pointer rests on it or clicks it, when its frame moves or hides,
    /// or when the document closes.
    /// </summary>
    internal static class LiveWait
    {
        /// <summary>
        /// There is at most one wait per view id. An entry exists exactly while its overlay covers
        /// a hidden canvas.
        /// </summary>
        private static readonly Dictionary<ElementId, Still> waiting = new Dictionary<ElementId, Still>();
        private const int SwHide = 0;
        private const int SwShowNoActivate = 8;
        private const int GaRoot = 2;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int SRCCOPY = 0x00CC0020;
        private const int CAPTUREBLT = 0x40000000;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int command);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr h, int flags);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] private static extern bool IsChild(IntPtr parent, IntPtr h);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint process);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr h, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr h, int index, IntPtr value);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr bitmap);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, int op);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr bitmap);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// This is compared with the owner of the window under the canvas centre before any screen
        /// copy is made.
        /// </summary>
        private static readonly uint self = (uint)Process.GetCurrentProcess().Id;
        private static IntPtr main;

        public static void Start(UIControlledApplication app)
        {
            main = app.MainWindowHandle;
            app.ControlledApplication.DocumentChanged += Changed;
            app.ControlledApplication.DocumentClosing += (sender, e) => Guard(() =>
            {
                // The document is going, so every waiting view is put back without a redraw.
                foreach (var id in waiting.Keys.ToList()) Show(id, draw: false);
            });
            // Activating a covered view puts it back.
            app.ViewActivated += (sender, e) => Guard(() =>
            {
                Show(e.CurrentActiveView?.Id);
            });
        }

        public static void Show(ElementId view, bool draw = true)
        {
            if (view == null || !waiting.TryGetValue(view, out var still)) return;
            // The entry is removed before Resume, so a later click, rest tick, watch tick or
            // activation finds nothing and each wait is resumed at most once.
            waiting.Remove(view);
            still.Resume(draw);
        }

        /// <summary>
        /// Every path in this class runs straight off Revit, on the API thread or on a
        /// DispatcherTimer, and an exception that escapes there must not reach Revit.
        /// A failure here only costs the picture.
        /// </summary>
        private static void Guard(Action work)
        {
            try { work(); }
            catch (Exception ex) { Log.Error("live view: waiting", ex); }
        }

        private static void Changed(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            Guard(() =>
            {
                if (!LiveViewSwitch.Enabled) return;
                var doc = e.GetDocument();
                if (doc == null || doc.IsFamilyDocument) return;
                var uiApp = new UIApplication((Autodesk.Revit.ApplicationServices.Application)sender);
                var ui = uiApp.ActiveUIDocument;
                // Only a change to the document in the active window is handled; edits in a
                // background document leave its views alone.
                if (ui == null || !ui.Document.Equals(doc)) return;
                var idle = ui.ActiveView?.Id;
                foreach (var view in ui.GetOpenUIViews())
                {
                    // The view being worked in is never covered, and a view already waiting is
                    // skipped, so further changes neither stack a second overlay nor photograph an
                    // overlay.
                    if (view.ViewId == idle || waiting.ContainsKey(view.ViewId)) continue;
                    var open = doc.GetElement(view.ViewId) as View3D;
                    if (open == null || !LiveViewSwitch.IsOn(open)) continue;
                    var onScreen = ViewCanvas.Find(main, ui, open);
                    // A view whose canvas cannot be found stays live and is not recorded, so a
                    // later change tries it again.
                    if (onScreen == IntPtr.Zero) continue;
                    // A canvas behind another tab of its pane is not what shows at its spot: covering
                    // it would lay the picture over the view in front, which no frame check undoes.
                    GetWindowRect(onScreen, out var spot);
                    var atSpot = WindowFromPoint(new POINT { X = (spot.Left + spot.Right) / 2, Y = (spot.Top + spot.Bottom) / 2 });
                    if (atSpot != onScreen && !IsChild(onScreen, atSpot)) continue;
                    waiting[open.Id] = new Still(open.Id, onScreen);
                    Log.Info("live view: a view waits while another is worked in");
                }
            });
        }

        /// <summary>
        /// One view's wait. It takes a picture of the canvas, hides that window and overlays the
        /// picture on its screen spot. It checks the frame every half second and puts the view
        /// back the moment the canvas is gone or the frame moves or hides.
        /// </summary>
        private sealed class Still : Window
        {
            private readonly ElementId view;
            private readonly IntPtr canvas;
            private readonly IntPtr frame;
            private readonly RECT frameAt;
            private readonly DispatcherTimer watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            private readonly DispatcherTimer rest = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            private bool resuming;

            public Still(ElementId id, IntPtr onCanvas)
            {
                view = id;
                canvas = onCanvas;
                frame = GetAncestor(canvas, GaRoot);
                // The frame's rectangle is recorded once, so any later move or resize of the
                // frame, however small, restores the view.
                GetWindowRect(frame, out frameAt);
                GetWindowRect(canvas, out var bounds);
                // Screen pixels become WPF units. At 144 DPI the ratio is 1.5, so a canvas 1500 px
                // wide gets an overlay 1000 units wide. GetDpiForWindow returns 0 for a handle it
                // cannot use, and the ratio then falls back to 1.
                var dpi = GetDpiForWindow(canvas) / 96.0;
                if (dpi <= 0) dpi = 1;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                // Combined with WS_EX_NOACTIVATE, this keeps focus in the view the user is
                // editing.
                ShowActivated = false;
                Background = Ui.Ink;
                Left = bounds.Left / dpi;
                Top = bounds.Top / dpi;
                Width = (bounds.Right - bounds.Left) / dpi;
                Height = (bounds.Bottom - bounds.Top) / dpi;
                // Owned by the canvas's top-level window, so it stays above that window.
                new WindowInteropHelper(this).Owner = frame;
                SourceInitialized += (s, e) =>
                {
                    // It takes no focus and stays out of the task switcher.
                    var h = new WindowInteropHelper(this).Handle;
                    // The extended style is combined with the existing bits, so the styles WPF set
                    // are kept.
                    SetWindowLongPtr(h, GWL_EXSTYLE, (IntPtr)(GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64()
                        | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
                };
                var face = new Grid();
                var image = Picture(bounds);
                if (image != null)
                    face.Children.Add(new Image { Source = image, Stretch = Stretch.Fill });
                face.Children.Add(new Border
                {
                    Background = Ui.Hex("#D91D1D20"), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14, 6, 14, 6),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 18),
                    Child = new TextBlock
                    {
                        Text = "Live View catches up when you point here",
                        Foreground = Brushes.White, FontSize = 13
                    }
                });
                Content = face;
                // The pointer has to rest on the overlay for 400 ms. Leaving earlier stops the
                // timer and the wait goes on.
                rest.Tick += (s, e) => { rest.Stop(); LiveWait.Show(view); };
                MouseEnter += (s, e) => rest.Start();
                MouseLeave += (s, e) => rest.Stop();
                MouseDown += (s, e) => LiveWait.Show(view);
                watch.Tick += (s, e) =>
                {
                    if (resuming) return;
                    if (!IsWindow(canvas)
                        || !GetWindowRect(frame, out var now)
                        || now.Left != frameAt.Left || now.Top != frameAt.Top
                        || now.Right != frameAt.Right || now.Bottom != frameAt.Bottom
                        || !IsWindowVisible(frame)) { LiveWait.Show(view); return; }
                };
                // The overlay is shown before the canvas is hidden, so the spot is never left
                // empty between the two steps.
                Show();
                ShowWindow(canvas, SwHide);
                watch.Start();
            }

            public void Resume(bool draw)
            {
                // Flipped first, so a watch tick already queued does nothing.
                resuming = true;
                watch.Stop();
                rest.Stop();
                if (IsWindow(canvas)) ShowWindow(canvas, SwShowNoActivate);
                if (draw) FirstDraw.Expect(null);
                // The picture stays over the canvas for 800 ms after the canvas is shown again,
                // giving it time to repaint under the picture before the overlay closes.
                var until = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                until.Tick += (s, e) => { until.Stop(); Close(); };
                until.Start();
            }

            private BitmapSource Picture(RECT at)
            {
                var width = at.Right - at.Left;
                var height = at.Bottom - at.Top;
                // A canvas with no area gives no picture, and the overlay then shows only its
                // background and the hint.
                if (width <= 0 || height <= 0) return null;
                // Copies what is on screen, so it refuses when the window at the centre belongs
                // to another application rather than baking that window into the picture.
                var probe = new POINT { X = at.Left + width / 2, Y = at.Top + height / 2 };
                // The window under the centre point decides the check. For bounds from 100 to 900
                // the probe x is 500.
                GetWindowThreadProcessId(WindowFromPoint(probe), out var owner);
                if (owner != self) return null;
                var source = GetDC(IntPtr.Zero);
                var memory = CreateCompatibleDC(source);
                var image = CreateCompatibleBitmap(source, width, height);
                try
                {
                    var old = SelectObject(memory, image);
                    // The screen itself is copied at the canvas's screen position, so this must
                    // run while the canvas is still visible; the constructor takes the picture
                    // before it hides the canvas. CAPTUREBLT takes layered windows over that spot
                    // as well.
                    BitBlt(memory, 0, 0, width, height, source, at.Left, at.Top, SRCCOPY | CAPTUREBLT);
                    // The old bitmap goes back into the memory DC before the finally deletes them,
                    // because GDI does not delete a bitmap that is still selected into a DC.
                    SelectObject(memory, old);
                    var shot = Imaging.CreateBitmapSourceFromHBitmap(image, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    shot.Freeze();
                    return shot;
                }
                finally
                {
                    DeleteObject(image);
                    DeleteDC(memory);
                    ReleaseDC(IntPtr.Zero, source);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
    }
}
