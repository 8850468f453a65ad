using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.Exceptions;

namespace Ralmetec.Revit.Materials;

/// <summary>Builds Prism-schema appearance assets: a plain colour tint, or a diffuse texture
/// (UnifiedBitmap) + a plain tint for the lighting/heat model.</summary>
internal static class Appearance
{
    /// <summary>Create (or replace) a renderable appearance asset.
    /// <paramref name="color"/> is linear 0..1 RGB (null = light grey); <paramref name="texture"/> a file path (null = none).</summary>
    public static AppearanceAssetElement CreatePrism(Document doc, Application app,
        string name, string? texture, float[]? color, float? roughness,
        // Revit's default tile is 12".
        double tileInchesX = 12, double tileInchesY = 12)
    {
        // The cached library asset may have gone stale; if creating from it fails,
        // look the library up again.
        AppearanceAssetElement element;
        // The first attempt uses the memoised library; only the retry forces a fresh lookup, so a
        // stale cache costs one failed create rather than a lookup per material.
        try { element = AppearanceAssetElement.Create(doc, UniqueName(doc, name), PrismLibrary(app, false)); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { element = AppearanceAssetElement.Create(doc, UniqueName(doc, name), PrismLibrary(app, true)); }

        using var scope = new AppearanceAssetEditScope(doc);
        Asset asset = scope.Start(element.Id);

        var albedo = (AssetPropertyDoubleArray4d)asset.FindByName("opaque_albedo");
        if (texture != null)
        {
            // A fresh asset may carry no bitmap on the albedo; one is connected so the texture has
            // somewhere to go, while an existing one is reused in place.
            if (albedo.NumberOfConnectedProperties == 0) albedo.AddConnectedAsset("UnifiedBitmap");
            var bitmap = (Asset)albedo.GetConnectedProperty(0);
            ((AssetPropertyString)bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value = texture;
            // Unlocked first so X and Y can differ; with the lock on, a non-uniform tile is
            // refused.
            if (bitmap.FindByName("texture_ScaleLock") is AssetPropertyBoolean scaleLock) scaleLock.Value = false;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX)).Value = tileInchesX;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY)).Value = tileInchesY;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetX)).Value = 0;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetY)).Value = 0;
            ((AssetPropertyDouble)bitmap.FindByName(UnifiedBitmap.TextureWAngle)).Value = 0;
        }
        else
        {
            // Dropping the bitmap lets the plain colour show; a leftover texture would override
            // the tint.
            if (albedo.NumberOfConnectedProperties > 0) albedo.RemoveConnectedAsset();
            // A colour array shorter than three entries throws here; the alpha is always written
            // as 1, so the tint is opaque.
            float[] c = color ?? new[] { 0.8f, 0.8f, 0.8f };
            albedo.SetValueAsDoubles(new[] { (double)c[0], c[1], c[2], 1 });
        }

        if (roughness.HasValue)
        {
            // Drive the scalar only where nothing is connected: a fixed roughness,
            // not a per-pixel map.
            var rough = asset.FindByName("surface_roughness") as AssetPropertyDouble;
            // A roughness map connected to the property wins over the scalar, so it is left alone
            // rather than overwritten.
            if (rough != null && rough.NumberOfConnectedProperties == 0)
                rough.Value = NetFramework.Clamp((double)roughness.Value, 0d, 1d);
        }

        // Until the commit, edits stay inside the scope; disposing without committing discards
        // them.
        scope.Commit(true);
        return element;
    }

    // Memoising Application.GetAssets: hundreds of materials, every one asking for the same library
    private static Asset? prismLibrary;

    /// <summary>Load the Prism library once up front.</summary>
    public static void Warm(Application app) => PrismLibrary(app, false);

    private static Asset PrismLibrary(Application app, bool refresh)
    {
        // The cache is static, so it outlives a single document and is shared by every call in the
        // session.
        if (!refresh && prismLibrary != null) return prismLibrary;
        // First throws if no appearance asset uses the opaque Prism schema; nothing here catches
        // that.
        return prismLibrary = app.GetAssets(AssetType.Appearance)
            .First(a => BaseSchema(a) == "PrismOpaqueSchema");
    }

    private static string? BaseSchema(Asset asset)
        => (asset.FindByName("BaseSchema") as AssetPropertyString)?.Value;

    /// <summary>Does an appearance asset carry any bitmap (a real pattern) anywhere in
    /// its tree? Colour-only assets have none.</summary>
    public static bool HasBitmaps(AppearanceAssetElement element)
        => Bitmaps(element.GetRenderingAsset()).Any();

    /// <summary>Walk an asset tree collecting the UnifiedBitmaps connected anywhere in it.</summary>
    private static IEnumerable<Asset> Bitmaps(Asset asset)
    {
        // Recursion descends through every connected asset, so bitmaps nested inside other maps
        // are found too.
        for (int i = 0; i < asset.Size; i++)
        {
            AssetProperty property = asset.Get(i);
            for (int n = 0; n < property.NumberOfConnectedProperties; n++)
            {
                var connected = property.GetConnectedProperty(n) as Asset;
                if (connected == null) continue;
                // A connected asset counts as a bitmap only if it has a real-world X scale; other
                // connected maps are walked but not returned.
                if (connected.FindByName(UnifiedBitmap.TextureRealWorldScaleX) != null) yield return connected;
                foreach (Asset nested in Bitmaps(connected)) yield return nested;
            }
        }
    }

    /// <summary>A copy of <paramref name="source"/> whose textures tile <paramref name="fx"/>×
    /// and <paramref name="fy"/>× further — same file, only the placement changes, so the copy
    /// costs no texture memory. Named variants are kept; <paramref name="fresh"/>
    /// renames collisions, for swatches that are tiled up front.</summary>
    public static AppearanceAssetElement ScaledCopy(Document doc, AppearanceAssetElement source,
        string name, double fx, double fy, bool fresh = false)
    {
        AppearanceAssetElement? existing = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name);
        // Without fresh, an existing name is reused as is, so repeated calls with the same factors
        // share one asset.
        if (existing != null && !fresh) return existing;
        // Numbering goes before the suffix: "Oak (RALMETEC)" becomes "Oak 2 (RALMETEC)", then "Oak
        // 3 (RALMETEC)".
        string baseName = name.EndsWith(" (RALMETEC)") ? name.Substring(0, name.Length - " (RALMETEC)".Length) : name;
        int n = 2;
        while (AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name) != null)
            name = $"{baseName} {n++}{" (RALMETEC)"}";

        AppearanceAssetElement element = source.Duplicate(name);

        using var scope = new AppearanceAssetEditScope(doc);
        Asset asset = scope.Start(element.Id);
        // Materialised first so the edits below do not run while the tree is still being
        // enumerated.
        foreach (Asset bitmap in Bitmaps(asset).ToList())
        {
            if (bitmap.FindByName("texture_ScaleLock") is AssetPropertyBoolean scaleLock)
                scaleLock.Value = false;   // else the y edit below is simply refused as non-uniform
            Scale(bitmap, UnifiedBitmap.TextureRealWorldScaleX, fx);
            Scale(bitmap, UnifiedBitmap.TextureRealWorldScaleY, fy);
            // Offsets scale with the tile so the pattern keeps its anchor: a 3" offset on a 12"
            // tile becomes 6" on a 24" tile at factor 2.
            Scale(bitmap, UnifiedBitmap.TextureRealWorldOffsetX, fx);
            Scale(bitmap, UnifiedBitmap.TextureRealWorldOffsetY, fy);
        }
        scope.Commit(true);
        return element;
    }

    /// <summary>The real tile size, in place on this material's own asset. Cancels and
    /// returns false if the albedo carries no bitmap.</summary>
    public static bool SetTile(Document doc, AppearanceAssetElement element, double inchesX, double inchesY)
    {
        using var scope = new AppearanceAssetEditScope(doc);
        var albedo = scope.Start(element.Id).FindByName("opaque_albedo") as AssetPropertyDoubleArray4d;
        // Only the first bitmap on the albedo is resized; bitmaps elsewhere in the tree keep their
        // size.
        if (albedo == null || albedo.NumberOfConnectedProperties == 0 || albedo.GetConnectedProperty(0) is not Asset bitmap)
        { scope.Cancel(); return false; }
        if (bitmap.FindByName("texture_ScaleLock") is AssetPropertyBoolean scaleLock)
            scaleLock.Value = false;
        ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX)).Value = inchesX;
        ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY)).Value = inchesY;
        scope.Commit(true);
        return true;
    }

    /// <summary>A placement property times a factor (the tiling factor divides the tile,
    /// so it multiplies the scale). Unchanged if Revit refuses the value.</summary>
    private static void Scale(Asset bitmap, string property, double factor)
    {
        if (bitmap.FindByName(property) is not AssetPropertyDistance p) return;
        double v = p.Value * factor;
        // A scaled value Revit rejects leaves that property at its old value, so X and Y can end
        // up scaled unevenly.
        if (p.IsValidValue(v)) p.Value = v;
    }

    /// <summary>Surface + cut graphics.</summary>
    public static void CopyGraphics(Material from, Material to)
    {
        // The render appearance itself is not copied, only shading and pattern graphics.
        to.Color = from.Color;
        to.Transparency = from.Transparency;
        to.Shininess = from.Shininess;
        to.Smoothness = from.Smoothness;
        to.UseRenderAppearanceForShading = from.UseRenderAppearanceForShading;

        to.SurfaceForegroundPatternId = from.SurfaceForegroundPatternId;
        to.SurfaceForegroundPatternColor = from.SurfaceForegroundPatternColor;
        to.SurfaceBackgroundPatternId = from.SurfaceBackgroundPatternId;
        to.SurfaceBackgroundPatternColor = from.SurfaceBackgroundPatternColor;
        to.CutForegroundPatternId = from.CutForegroundPatternId;
        to.CutForegroundPatternColor = from.CutForegroundPatternColor;
        to.CutBackgroundPatternId = from.CutBackgroundPatternId;
        to.CutBackgroundPatternColor = from.CutBackgroundPatternColor;
    }

    /// <summary>Assets keep their names independent of the element, and names must be unique.</summary>
    public static string UniqueName(Document doc, string name)
    {
        string unique = name;
        int n = 2;
        while (AppearanceAssetElement.GetAppearanceAssetElementByName(doc, unique) != null)
            unique = $"{name} ({n++})";
        return unique;
    }
}
