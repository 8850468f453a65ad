// Stands in for Revit's API (Autodesk.Revit.DB views): views keep their settings, orientation,
// overrides and filters as set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Views keep their settings in plain fields and collections. The category, filter, orientation
    /// and rendering setters first call Document.Modified, so they throw when no transaction is
    /// open; a view that is in no document skips that check. Plain property setters such as
    /// DisplayStyle never check at all.
    /// </summary>
    public enum ViewType { FloorPlan, Elevation, ThreeD }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

    public class View : Element
    {
        internal readonly HashSet<ElementId> hidden = new HashSet<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> filters = new HashSet<ElementId>();

        /// <summary>
        /// Every view starts as ThreeD unless this is set, ViewPlan and ViewSection included,
        /// whereas Revit reports the view's real kind.
        /// </summary>
        public ViewType ViewType { get; set; } = ViewType.ThreeD;
        public bool IsTemplate { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public XYZ ViewDirection { get; set; } = -XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public bool CanModifyDisplayStyle() => !IsTemplate;
        /// <summary>
        /// Both checks answer true for any category, whereas Revit's answer depends on the category
        /// and the view.
        /// </summary>
        public bool IsCategoryOverridable(ElementId category) => true;
        public bool CanCategoryBeHidden(ElementId category) => true;
        public bool GetCategoryHidden(ElementId category) => hidden.Contains(category);
        public void SetCategoryHidden(ElementId category, bool hide)
        {
            Document?.Modified("hide a category");
            if (hide) hidden.Add(category); else hidden.Remove(category);
        }
        public OverrideGraphicSettings GetCategoryOverrides(ElementId category) =>
            overrides.TryGetValue(category, out var o) ? o : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId category, OverrideGraphicSettings settings)
        {
            Document?.Modified("override a category");
            overrides[category] = settings;
        }
        public bool IsFilterApplied(ElementId filter) => filters.Contains(filter);
        public void RemoveFilter(ElementId filter) { Document?.Modified("remove a filter"); filters.Remove(filter); }
        public ICollection<ElementId> GetTemplateParameterIds() => parameters.Select(p => p.Id).ToList();
        private List<ElementId> nonControlled = new List<ElementId>();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => nonControlled.ToList();
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids) => nonControlled = ids.ToList();
        public void ApplyViewTemplateParameters(View template)
        {
            // Only the display style is copied, whereas Revit applies every parameter the template
            // controls.
            DisplayStyle = template.DisplayStyle;
        }
        public View CreateViewTemplate()
        {
            var template = (View)MemberwiseClone();
            template.IsTemplate = true;
            return Document.Add(template);
        }
    }

    public class ViewPlan : View { }

    public class ViewSection : View { }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward)
        {
            EyePosition = eye;
            UpDirection = up;
            ForwardDirection = forward;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(10, -10, 10), new XYZ(-0.408, 0.408, 0.816), new XYZ(-0.577, 0.577, -0.577));
        private RenderingSettings rendering = new RenderingSettings();

        public bool IsPerspective { get; set; }
        public bool IsLocked { get; set; }

        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D value)
        {
            if (IsLocked) throw new Exceptions.InvalidOperationException("The view is locked.");
            Document?.Modified("turn a view");
            orientation = value;
            ViewDirection = value.ForwardDirection;
            UpDirection = value.UpDirection;
            Origin = value.EyePosition;
        }

        public RenderingSettings GetRenderingSettings() => rendering;
        public void SetRenderingSettings(RenderingSettings settings) { Document?.Modified("change rendering"); rendering = settings; }

    }

    public class RenderingSettings
    {
        private RenderingQualitySettings quality = new RenderingQualitySettings();
        private RenderingImageExposureSettings exposure = new RenderingImageExposureSettings();
        public LightingSource LightingSource { get; set; } = LightingSource.ExteriorSun;
        public RenderingQualitySettings GetRenderingQualitySettings() => quality;
        public void SetRenderingQualitySettings(RenderingQualitySettings value) => quality = value;
        public RenderingImageExposureSettings GetRenderingImageExposureSettings() => exposure;
        public void SetRenderingImageExposureSettings(RenderingImageExposureSettings value) => exposure = value;
    }

    public enum RenderingQuality { Draft, Low, Medium, High, Best, Custom }
    public enum RenderDuration { ByLevel, ByTime, UntilSatisfactory }
    public enum LightAndMaterialAccuracyMode { Simplified, Advanced }

    public class RenderingQualitySettings
    {
        public RenderingQuality RenderingQuality { get; set; } = RenderingQuality.Draft;
        public RenderDuration RenderDuration { get; set; }
        public int RenderLevel { get; set; } = 1;
        public int RenderTime { get; set; } = 1;
        public LightAndMaterialAccuracyMode LightAndMaterialAccuracyMode { get; set; }
    }

    public class RenderingImageExposureSettings
    {
        public double ExposureValue { get; set; } = 14;
        public double Highlights { get; set; }
        public double Shadows { get; set; }
        public double Saturation { get; set; } = 1;
        public double WhitePoint { get; set; } = 6500;
    }

    public enum LightingSource { ExteriorSun, ExteriorSunAndArtificial, InteriorSun, InteriorSunAndArtificial, ExteriorArtificial, InteriorArtificial }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
    }

    public class Color
    {
        /// <summary>
        /// Green and blue are dropped, whereas Revit's Color keeps all three channels.
        /// </summary>
        public Color(byte red, byte green, byte blue) => Red = red;
        public byte Red { get; }
    }

    public class ParameterFilterElement : Element
    {
    }

    public class LinePatternElement : Element
    {
        public LinePattern Pattern { get; set; }
        /// <summary>
        /// Like the creators of SketchPlane, FilledRegion and FreeFormElement, this goes straight
        /// to Document.Add without Document.Modified, so it succeeds with no transaction open,
        /// which Revit refuses.
        /// </summary>
        public static LinePatternElement Create(Document document, LinePattern pattern) =>
            document.Add(new LinePatternElement { Name = pattern.Name, Pattern = pattern });
        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            document.Elements.OfType<LinePatternElement>().FirstOrDefault(p => p.Name == name);
    }

    public class LinePattern
    {
        public LinePattern(string name) => Name = name;
        public string Name { get; }
        private IList<LinePatternSegment> segments = new List<LinePatternSegment>();
        public void SetSegments(IList<LinePatternSegment> s) => segments = s;
    }

    public enum LinePatternSegmentType { Dash, Space, Dot }

    public class LinePatternSegment
    {
        /// <summary>
        /// The type and length are ignored, so a segment carries nothing.
        /// </summary>
        public LinePatternSegment(LinePatternSegmentType type, double length) { }
    }

    public class SketchPlane : Element
    {
        public Plane Plane { get; private set; }
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
    }

    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; }
        public XYZ FreeEnd { get; set; }
    }

    public enum ReferenceType { NONE, LINEAR }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public SketchPlane SketchPlane { get; set; }
    }

    public class SymbolicCurve : CurveElement
    {
        public bool IsDrawnInForeground { get; set; }
        public ReferenceType ReferenceType { get; set; }
    }

    public class FilledRegion : Element
    {
        private ElementId lineStyle = ElementId.InvalidElementId;
        public IList<CurveLoop> Boundaries { get; private set; } = new List<CurveLoop>();
        public bool IsMasking { get; private set; }
        public static FilledRegion CreateMaskingRegion(Document document, SketchPlane sketch, IList<CurveLoop> loops) =>
            document.Add(new FilledRegion { Boundaries = loops, IsMasking = true });
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>().Select(s => s.Id).ToList();
        public void SetLineStyleId(ElementId id) => lineStyle = id;
    }

    public class Extrusion : Element
    {
        public CurveArrArray Sketch { get; set; }
        public bool IsSolid { get; set; }
        public double EndOffset { get; set; }
    }

    public class FreeFormElement : Element
    {
        public Solid Solid { get; private set; }
        public static FreeFormElement Create(Document document, Solid solid) => document.Add(new FreeFormElement { Solid = solid });
    }

    public class ImportInstance : Element
    {
        public FamilyElementVisibility Visibility { get; private set; }
        public void SetVisibility(FamilyElementVisibility visibility) => Visibility = visibility;
    }

    public enum FamilyElementVisibilityType { Model, ViewSpecific }

    public class FamilyElementVisibility
    {
        public FamilyElementVisibility(FamilyElementVisibilityType type) { }
        public bool IsShownInTopBottom { get; set; } = true;
        public bool IsShownInFrontBack { get; set; } = true;
        public bool IsShownInLeftRight { get; set; } = true;
        public bool IsShownInCoarse { get; set; } = true;
        public bool IsShownInMedium { get; set; } = true;
        public bool IsShownInFine { get; set; } = true;
    }

    public class DirectShape : Element { }
}
