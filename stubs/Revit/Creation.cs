// Stands in for Revit's API (Autodesk.Revit.Creation): factories that add plain elements to a document.
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
    }

    public class FamilyItemFactory
    {
        private readonly DB.Document document;
        internal FamilyItemFactory(DB.Document document) => this.document = document;

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketch, double end)
        {
            document.Modified("make an extrusion");
            if (profile.Size == 0 || profile.Any(a => a.Size == 0)) throw new Exceptions.ArgumentException("The profile is empty.");
            return document.Add(new Extrusion { Sketch = profile, IsSolid = isSolid, EndOffset = end });
        }

        public SymbolicCurve NewSymbolicCurve(Curve curve, SketchPlane sketch)
        {
            document.Modified("draw a line");
            return document.Add(new SymbolicCurve { GeometryCurve = curve, SketchPlane = sketch });
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVector, View view)
        {
            document.Modified("make a reference plane");
            return document.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd });
        }
    }
}
