/*
 * Reads and writes the rendering settings of a 3D view, and detects an open render dialog of the
 * running process. UseDefaults overwrites quality, lighting and exposure with fixed values.
 * Remember packs the current values into a semicolon-separated string, and Restore parses that
 * string back by position, so both methods must keep the same field order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.DB;

namespace Ralmetec.Revit.Graphics
{
    internal static partial class LiveRender
    {
        /// <summary>
        /// Control ids that must both exist in a dialog for Holding to treat it as the render
        /// dialog.
        /// </summary>
        private const int RenderButton = 2033;
        private const int RegionButton = 2034;
        private const double ExposureInside = 10.0;
        private const double ExposureOutside = 14.0;

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc proc, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", EntryPoint = "GetDlgItem")]
        private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

        // True while a visible render dialog of this process is up.
        public static bool Holding
        {
            get
            {
                var process = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
                var found = false;
                EnumWindows((h, _) =>
                {
                    GetWindowThreadProcessId(h, out uint pid);
                    if (pid != process || !IsWindowVisible(h)) return true;
                    var cls = new StringBuilder(16);
                    GetClassName(h, cls, cls.Capacity);
                    // The callback returns false once found is true, which stops EnumWindows
                    // before a later window can reset found to false.
                    found = cls.ToString() == "#32770" && GetDlgItem(h, RenderButton) != IntPtr.Zero && GetDlgItem(h, RegionButton) != IntPtr.Zero;
                    return !found;
                }, IntPtr.Zero);
                return found;
            }
        }

        // Fresh settings: best quality, sun and artificial light inside, sun alone outside, fixed exposure.
        public static void UseDefaults(View3D view)
        {
            var r = view.GetRenderingSettings();
            var q = r.GetRenderingQualitySettings();
            q.RenderingQuality = RenderingQuality.Best;
            r.SetRenderingQualitySettings(q);
            // Inside picks both the lighting source and the exposure value, 10.0 for an inside
            // view or 14.0 for an outside one.
            var inside = Inside(view);
            r.LightingSource = inside ? LightingSource.InteriorSunAndArtificial : LightingSource.ExteriorSun;

            var exposure = r.GetRenderingImageExposureSettings();
            exposure.ExposureValue = inside ? ExposureInside : ExposureOutside;
            exposure.Highlights = 0.25;
            exposure.Shadows = 0.20;
            exposure.Saturation = 1.0;
            exposure.WhitePoint = 6500.0;
            r.SetRenderingImageExposureSettings(exposure);
            view.SetRenderingSettings(r);
        }

        // Settings to put back once a screen is taken.
        public static string Remember(View3D view)
        {
            var r = view.GetRenderingSettings();
            var q = r.GetRenderingQualitySettings();
            var exposure = r.GetRenderingImageExposureSettings();
            // Field order is the contract with Restore: quality, duration, level, time, accuracy
            // mode and lighting source, then exposure value, highlights, shadows, saturation and
            // white point; enums are stored as their integer values.
            object[] parts = { (int)q.RenderingQuality, (int)q.RenderDuration, q.RenderLevel, q.RenderTime, (int)q.LightAndMaterialAccuracyMode, (int)r.LightingSource, exposure.ExposureValue, exposure.Highlights, exposure.Shadows, exposure.Saturation, exposure.WhitePoint };
            // Invariant culture writes 0.25 as 0.25 in any locale, which matches the invariant
            // parsing in Restore.
            return string.Join(";", parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)));
        }

        public static void Restore(View3D view, string kept)
        {
            var p = (kept ?? "").Split(';');
            int Whole(int i) { return int.Parse(p[i], CultureInfo.InvariantCulture); }
            double Number(int i) { return double.Parse(p[i], CultureInfo.InvariantCulture); }
            // The local functions run only after this check, so p is never indexed past its end;
            // null or empty input splits into one field and returns here without changes.
            if (p.Length != 11) return;
            var r = view.GetRenderingSettings();
            var q = r.GetRenderingQualitySettings();
            q.RenderingQuality = (RenderingQuality)Whole(0);
            // Indices 1 to 4 are applied only for Custom quality, and level or time only when the
            // duration mode matches.
            if (q.RenderingQuality == RenderingQuality.Custom)
            {
                q.RenderDuration = (RenderDuration)Whole(1);
                if (q.RenderDuration == RenderDuration.ByLevel) q.RenderLevel = Whole(2);
                if (q.RenderDuration == RenderDuration.ByTime) q.RenderTime = Whole(3);
                q.LightAndMaterialAccuracyMode = (LightAndMaterialAccuracyMode)Whole(4);
            }
            r.SetRenderingQualitySettings(q);
            r.LightingSource = (LightingSource)Whole(5);

            var exposure = r.GetRenderingImageExposureSettings();
            exposure.ExposureValue = Number(6);
            exposure.Highlights = Number(7);
            exposure.Shadows = Number(8);
            exposure.Saturation = Number(9);
            exposure.WhitePoint = Number(10);
            r.SetRenderingImageExposureSettings(exposure);
            view.SetRenderingSettings(r);
        }

        /// <summary>
        /// Returning true keeps the enumeration going and false stops it.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);
    }
}
