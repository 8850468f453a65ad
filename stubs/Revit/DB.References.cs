// Stands in for Revit's API (Autodesk.Revit.DB ray casting): with no geometry engine a ray meets
// nothing, so FindNearest answers null.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget { Face, All }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted = false) => this.inverted = inverted;
        public override bool PassesFilter(Element element) => (element is ElementType) != inverted;
    }

    public class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget target, View3D view) { }
        public ReferenceIntersector(ICollection<ElementId> ids, FindReferenceTarget target, View3D view) { }
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
    }

    public class ReferenceWithContext
    {
        private readonly Reference reference;
        public double Proximity { get; }
        public Reference GetReference() => reference;
    }
}
