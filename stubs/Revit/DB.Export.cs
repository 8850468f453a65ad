// Stands in for Revit's API (Autodesk.Revit.DB custom export): the context interfaces and nodes;
// with no drawing engine, an export starts and finishes the context and emits nothing.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public class RenderNode { }
    public class ElementNode : RenderNode { public ElementId ElementId { get; set; } = ElementId.InvalidElementId; }
    public class FaceEdgeNode : RenderNode { }
    public class FaceSilhouetteNode : RenderNode { }
    public class CurveNode : RenderNode { }
    public class PolylineNode : RenderNode { }
    public class TextNode : RenderNode { }
    public class ViewNode : RenderNode { }
    public class InstanceNode : RenderNode { }
    public class LinkNode : RenderNode { }
    public class FaceNode : RenderNode { }
    public class RPCNode : RenderNode { }
    public class LightNode : RenderNode { }
    public class MaterialNode : RenderNode { }
    public class PolymeshTopology : RenderNode { }

    public class LineSegment
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    public class PolylineSegments
    {
        private readonly IList<XYZ> vertices;
        public IList<XYZ> GetVertices() => vertices;
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public class CustomExporter : System.IDisposable
    {
        private readonly IExportContext context;
        public CustomExporter(Document document, IExportContext context) => this.context = context;
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }
        public DisplayStyle Export2DForceDisplayStyle { get; set; }
        public void Export(View view)
        {
            if (context.Start()) context.Finish();
        }
        public void Dispose() { }
    }
}
