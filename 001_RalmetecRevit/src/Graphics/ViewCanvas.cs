/*
 * Locates the native window of a 3D view and toggles a toolbox child window inside it, by
 * enumerating the windows of the current process through user32. Find and Search pick the canvas
 * by its exact screen rectangle plus the parent's title, and Matches rechecks that handle later.
 * HideToolbox and ShowToolbox share the static toolbox handle, so ShowToolbox undoes the last
 * hide.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Graphics
{
    // Finds the native window that shows a 3D view and hides the toolbox drawn over it. The canvas is matched by
    // the rectangle Revit reports for the view's window.
    internal static class ViewCanvas
    {
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc proc, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "GetParent")]
        private static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr h, int show);

        private const int SwHide = 0;
        private const int SwShowNoActivate = 8;
        /// <summary>
        /// Handle of the toolbox that is currently hidden, or zero when none is; at most one is
        /// tracked at a time.
        /// </summary>
        private static IntPtr toolbox;

        public static void HideToolbox(IntPtr canvas)
        {
            var found = IntPtr.Zero;
            EnumChildWindows(canvas, (h, _) =>
            {
                var n = new StringBuilder(64);
                GetWindowText(h, n, n.Capacity);
                // The toolbox is matched by its window text, and the first match ends the
                // enumeration.
                if (n.ToString() != "RhLayeredCanvasToolbox") return true;
                found = h;
                return false;
            }, IntPtr.Zero);
            if (found == IntPtr.Zero) return;
            // A toolbox that differs from the tracked one would otherwise stay hidden with no
            // handle kept, so the old one is shown again first.
            if (toolbox != found) ShowToolbox();
            toolbox = found;
            // The toolbox is hidden only while it is visible, so repeated calls issue no extra
            // hide.
            if (IsWindowVisible(found)) ShowWindow(found, SwHide);
        }

        public static void ShowToolbox()
        {
            if (toolbox == IntPtr.Zero) return;
            ShowWindow(toolbox, SwShowNoActivate);
            toolbox = IntPtr.Zero;
        }

        /// <summary>
        /// Checks that a handle found earlier still fits: it must be visible, and its rectangle
        /// must equal the view's window rectangle edge for edge.
        /// </summary>
        public static bool Matches(IntPtr canvas, Rectangle window)
        {
            return canvas != IntPtr.Zero
                && IsWindowVisible(canvas)
                && GetWindowRect(canvas, out RECT r)
                && r.Left == window.Left
                && r.Top == window.Top
                && r.Right == window.Right
                && r.Bottom == window.Bottom;
        }

        public static IntPtr Find(IntPtr main, UIDocument uidoc, View3D view)
        {
            foreach (var u in uidoc.GetOpenUIViews().Where(u => u.ViewId == view.Id))
            {
                var window = u.GetWindowRectangle();
                // The main window's descendants are searched first.
                var found = Search(main, window, view.Name);
                if (found != IntPtr.Zero) return found;

                var process = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
                // Otherwise every other visible top-level window of this process is searched, and
                // the search stops at the first hit.
                EnumWindows((top, _) =>
                {
                    GetWindowThreadProcessId(top, out uint pid);
                    if (pid == process && top != main && IsWindowVisible(top))
                        found = Search(top, window, view.Name);
                    return found == IntPtr.Zero;
                }, IntPtr.Zero);
                if (found != IntPtr.Zero) return found;
            }
            return IntPtr.Zero;
        }

        private static IntPtr Search(IntPtr parent, Rectangle window, string viewName)
        {
            var found = IntPtr.Zero;
            // For a view named East the mark is ": East - ", which must appear in the parent's
            // title.
            var mark = ": " + viewName + " - ";
            EnumChildWindows(parent, (h, _) =>
            {
                var cls = new StringBuilder(64);
                GetClassName(h, cls, cls.Capacity);
                // A candidate needs a class name starting with this prefix, must be visible, and
                // must have a rectangle equal to the view's; the title check below then tells
                // apart windows with equal rectangles.
                if (cls.ToString().StartsWith("AfxFrameOrView", StringComparison.Ordinal)
                    && IsWindowVisible(h)
                    && GetWindowRect(h, out RECT r)
                    && r.Left == window.Left
                    && r.Top == window.Top
                    && r.Right == window.Right
                    && r.Bottom == window.Bottom)
                {
                    var title = new StringBuilder(512);
                    GetWindowText(GetParent(h), title, title.Capacity);
                    if (title.ToString().IndexOf(mark, StringComparison.Ordinal) < 0) return true;
                    found = h;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);

        /// <summary>
        /// The fields are in the Win32 RECT order, so GetWindowRect can fill the struct through its
        /// out parameter.
        /// </summary>
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
    }
}
