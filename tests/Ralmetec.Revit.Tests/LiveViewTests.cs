/*
 * Runs Live View's private LiveViewSwitch members through reflection, together with LiveLook.Limit
 * and LiveRender.Inside, on a Document built in memory. The first test checks that turning a 3D
 * view live saves its camera, zoom rectangle, display style and crop state in an extensible
 * storage entity before it changes them. The second checks that Inside needs a perspective view
 * with a floor below the eye and a roof above it.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ralmetec.Revit.Graphics;

namespace Ralmetec.Revit.Tests;

/// <summary>What of Live View runs without WPF and Revit's engine.</summary>
[Collection("add-in folders")]
public class LiveViewTests
{
    /// <summary>
    /// A private static property is tried first and its value returned, ignoring the arguments;
    /// otherwise the private static method of that name is invoked. A name that matches neither
    /// throws.
    /// </summary>
    private static T Call<T>(string member, params object[] arguments)
    {
        var property = typeof(LiveViewSwitch).GetProperty(member, BindingFlags.NonPublic | BindingFlags.Static);
        return (T)(property != null ? property.GetValue(null)
            : typeof(LiveViewSwitch).GetMethod(member, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments));
    }

    [Fact]
    public void AViewTurnedLiveKeepsItsCameraZoomAndLookToPutBack()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var view = doc.Add(new View3D { DisplayStyle = DisplayStyle.HLR, CropBoxActive = true });
        var camera = new ViewOrientation3D(new XYZ(1.5, -20, 5.25), XYZ.BasisZ, XYZ.BasisY);
        view.SetOrientation(camera);
        var window = new UIDocument(doc).GetOpenUIViews().Single();
        // The window's zoom rectangle is one of the things TurnOn has to keep.
        window.ZoomAndCenterRectangle(new XYZ(-3, -4, 0), new XYZ(7.125, 8, 0));

        // Turning the view live switches it to Realistic and turns its crop box off.
        Call<object>("TurnOn", view);

        Assert.Equal(DisplayStyle.Realistic, view.DisplayStyle);
        Assert.False(view.CropBoxActive);
        var kept = view.GetEntity(Call<Autodesk.Revit.DB.ExtensibleStorage.Schema>("Memory"));
        // Points reads the stored text back as a list of XYZ: the eye, then up, then forward.
        var points = Call<System.Collections.Generic.List<XYZ>>("Points", kept.Get<string>("Camera"));
        Assert.Equal(3, points.Count);
        Assert.True(points[0].IsAlmostEqualTo(camera.EyePosition) && points[1].IsAlmostEqualTo(XYZ.BasisZ) && points[2].IsAlmostEqualTo(XYZ.BasisY));
        var zoom = Call<System.Collections.Generic.List<XYZ>>("Points", kept.Get<string>("Zoom"));
        Assert.True(zoom[0].IsAlmostEqualTo(new XYZ(-3, -4, 0)) && zoom[1].IsAlmostEqualTo(new XYZ(7.125, 8, 0)));
        // The style is kept as an int, beside the crop flag.
        Assert.Equal(((int)DisplayStyle.HLR, true), (kept.Get<int>("Style"), kept.Get<bool>("CropOn")));
        // A second turn on keeps the first memory, not Live View's own settings.
        Call<object>("TurnOn", view);
        Assert.Equal((int)DisplayStyle.HLR, view.GetEntity(Call<Autodesk.Revit.DB.ExtensibleStorage.Schema>("Memory")).Get<int>("Style"));
        // The view's own settings, kept to put back, leave its crop to it and hold its graphics.
        var graphics = view.get_Parameter(BuiltInParameter.VIS_GRAPHICS_MODEL).Id;
        var crop = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP).Id;
        var keep = view.CreateViewTemplate();
        LiveLook.Limit(keep);
        // The template leaves the crop parameter to the view but controls the model graphics.
        Assert.Equal((true, false), (keep.GetNonControlledTemplateParameterIds().Contains(crop), keep.GetNonControlledTemplateParameterIds().Contains(graphics)));
    }

    [Fact]
    public void AnEyeUnderARoofAndOverAFloorIsInside()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var view = doc.Add(new View3D { IsPerspective = true });
        // The eye is at (5, 5, 5) in a perspective view.
        view.SetOrientation(new ViewOrientation3D(new XYZ(5, 5, 5), XYZ.BasisZ, XYZ.BasisX));
        Element Box(BuiltInCategory category, double low, double high) => doc.Add(new Element
        {
            Category = Category.GetCategory(doc, category),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, low), Max = new XYZ(10, 10, high) },
        });

        // A floor from z -1 to 0 across the eye's x and y, and nothing above it yet.
        Box(BuiltInCategory.OST_Floors, -1, 0);
        Assert.False(LiveRender.Inside(view));
        // A roof from z 9 to 10 over the same area.
        Box(BuiltInCategory.OST_Roofs, 9, 10);
        Assert.True(LiveRender.Inside(view));
        // An orthographic view is not inside, even between a floor and a roof.
        view.IsPerspective = false;
        Assert.False(LiveRender.Inside(view));
    }
}
