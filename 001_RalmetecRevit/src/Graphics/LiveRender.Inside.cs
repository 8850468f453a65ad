using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Ralmetec.Revit.Graphics
{
    internal static partial class LiveRender
    {
        // What covers a room from above, and what it stands on.
        private static readonly BuiltInCategory[] Over = { BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors };
        private static readonly BuiltInCategory[] Under = { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Topography, BuiltInCategory.OST_Toposolid };

        /// <summary>
        /// Whether the view's camera stands inside the building: a perspective eye with a roof,
        /// ceiling or floor above it and a floor below it, each spanning the eye's place in plan.
        /// Reads only, so it is safe inside transactions and updaters; any failure reads as outside.
        /// </summary>
        public static bool Inside(View3D view)
        {
            try
            {
                if (view == null || !view.IsValidObject || !view.IsPerspective) return false;
                var eye = view.GetOrientation().EyePosition;
                var boxes = new FilteredElementCollector(view.Document)
                    .WherePasses(new ElementMulticategoryFilter(Over.Concat(Under).Distinct().ToList()))
                    .WhereElementIsNotElementType()
                    .Select(e => (Category: e.Category.BuiltInCategory, Box: e.get_BoundingBox(null)))
                    .Where(e => e.Box != null && Spans(e.Box, eye)).ToList();
                return boxes.Any(e => Over.Contains(e.Category) && e.Box.Min.Z > eye.Z)
                    && boxes.Any(e => Under.Contains(e.Category) && e.Box.Max.Z <= eye.Z);
            }
            catch (Exception) { return false; }
        }

        private static bool Spans(BoundingBoxXYZ box, XYZ eye) =>
            box.Min.X <= eye.X && eye.X <= box.Max.X && box.Min.Y <= eye.Y && eye.Y <= box.Max.Y;
    }
}
