/*
 * Builds and edits Revit appearance assets based on the Prism opaque schema. CreatePrism
 * duplicates a cached library asset, then in one edit scope points its albedo, and optionally its
 * cutout, at a picture file or a flat color, and sets roughness. Picture, ScaledCopy and SetTile
 * all work on the real-world scale and offset properties of connected bitmap assets, which Bitmaps
 * finds by walking the connected-property tree. The library asset is held in a static field, so
 * Warm can load it ahead of use and later calls reuse it until a refresh is asked for. New names
 * come from UniqueName or ScaledCopy's own numbering, so they do not collide with existing
 * appearances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Ralmetec.Revit.Materials
{
    // Prism appearance assets, shared by materials import and the family materials tool.
    internal static class Appearance
    {
        /// <summary>
        /// Reads the asset's BaseSchema string, or null when that property is absent or is not a
        /// string property.
        /// </summary>
        private static string BaseSchema(Asset asset)
        {
            return ((asset.FindByName("BaseSchema") as AssetPropertyString))?.Value;
        }

        /// <summary>
        /// A Prism opaque asset: a picture (or color) driving albedo, and a roughness value.
        /// If creating it fails, retried once against a freshly loaded library asset.
        /// </summary>
        public static AppearanceAssetElement CreatePrism(Document doc, Autodesk.Revit.ApplicationServices.Application app,
                                                         string name, string texture, float[] color, float? roughness,
                                                         double tileInchesX = 12, double tileInchesY = 12, string cutout = null)
        {
            AppearanceAssetElement element;
            try
            {
                // The first library load can throw (see PrismLibrary); the catch below reloads
                // with refresh and tries once more, and a second failure propagates to the caller.
                element = AppearanceAssetElement.Create(doc, UniqueName(doc, name), PrismLibrary(app));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                element = AppearanceAssetElement.Create(doc, UniqueName(doc, name), PrismLibrary(app, refresh: true));
            }

            using (var edit = new AppearanceAssetEditScope(doc))
            {
                // Changes below are made on the asset returned by Start and are applied by the
                // Commit at the end.
                var asset = edit.Start(element.Id);

                var albedo = (AssetPropertyDoubleArray4d)asset.FindByName("opaque_albedo");
                if (texture != null)
                {
                    // A bitmap is added only when albedo has none, so an existing one is reused
                    // and connected property 0 is the one edited.
                    if (albedo.NumberOfConnectedProperties == 0) albedo.AddConnectedAsset("UnifiedBitmap");
                    Picture((Asset)albedo.GetConnectedProperty(0), texture, tileInchesX, tileInchesY);
                }
                else
                {
                    // A flat color needs the bitmap detached. A null color falls back to 0.8 gray,
                    // only the first three entries of color are read, and alpha is fixed at 1.0.
                    if (albedo.NumberOfConnectedProperties > 0) albedo.RemoveConnectedAsset();
                    var c = color ?? new[] { 0.8f, 0.8f, 0.8f };
                    albedo.SetValueAsDoubles(new[] { c[0], c[1], c[2], 1.0 });
                }

                // Roughness is left alone when not given, when the asset lacks the property, or
                // when a map already drives it.
                if (roughness.HasValue
                    && asset.FindByName("surface_roughness") is AssetPropertyDouble rough
                    && rough.NumberOfConnectedProperties == 0)
                {
                    rough.Value = NetFramework.Clamp(roughness.Value, 0.0, 1.0);
                }

                if (cutout != null)
                {
                    // Any cutout failure, including a missing property, is logged and swallowed,
                    // so the appearance is still committed without a cutout; failures in the
                    // albedo picture above are not caught here.
                    try
                    {
                        var property = asset.FindByName(AdvancedOpaque.SurfaceCutout);
                        if (property.NumberOfConnectedProperties == 0) property.AddConnectedAsset("UnifiedBitmap");
                        Picture((Asset)property.GetConnectedProperty(0), cutout, tileInchesX, tileInchesY);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"cutout of '{name}'", ex);
                    }
                }

                edit.Commit(true);
                return element;
            }
        }

        /// <summary>
        /// Writes the file path into the bitmap, sets its real-world tile size, and resets both
        /// offsets and the rotation to zero. Each cast or Value access throws when its property is
        /// missing or of another kind.
        /// </summary>
        private static void Picture(Asset bitmap, string file, double inchesX, double inchesY)
        {
            ((AssetPropertyString)bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value = file;
            // Unlocked axes let tiling be set independently of each other.
            if (bitmap.FindByName("texture_ScaleLock") is AssetPropertyBoolean lock_) lock_.Value = false;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX)).Value = inchesX;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY)).Value = inchesY;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetX)).Value = 0;
            ((AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldOffsetY)).Value = 0;
            ((AssetPropertyDouble)bitmap.FindByName(UnifiedBitmap.TextureWAngle)).Value = 0;
        }

        /// <summary>
        /// Loads the Prism library asset ahead of time, so the long initial load
        /// happens now rather than beside the first family placement.
        /// </summary>
        public static void Warm(Autodesk.Revit.ApplicationServices.Application app)
        {
            // The returned asset is discarded; the call only fills the static cache.
            PrismLibrary(app);
        }

        /// <summary>
        /// Shared by every call in the process, across documents; it is replaced only when refresh
        /// is passed or it is still null.
        /// </summary>
        private static Asset prismLibrary;

        private static Asset PrismLibrary(Autodesk.Revit.ApplicationServices.Application app, bool refresh = false)
        {
            // The first load of these assets outruns the application's Dispatcher timeout;
            // the attempt fails, but the assets come in behind it, and stay loaded.
            if (refresh || prismLibrary == null)
            {
                // First throws when no appearance asset has the PrismOpaqueSchema base schema, and
                // the cache then keeps its previous value.
                prismLibrary = app.GetAssets(AssetType.Appearance).First(a => BaseSchema(a) == "PrismOpaqueSchema");
            }

            return prismLibrary;
        }

        /// <summary>True when any bitmap in the appearance's asset carries a scale.</summary>
        public static bool HasBitmaps(AppearanceAssetElement element)
        {
            // Any stops at the first match, since Bitmaps yields lazily.
            return Bitmaps(element.GetRenderingAsset()).Any();
        }

        /// <summary>
        /// Depth-first walk: each connected asset that has a real-world X scale is yielded, then
        /// its own connected assets are searched too, so bitmaps nested inside other maps are
        /// found. Connected assets without the scale are still descended into.
        /// </summary>
        private static IEnumerable<Asset> Bitmaps(Asset asset)
        {
            for (int i = 0; i < asset.Size; i++)
            {
                var property = asset.Get(i);
                for (int k = 0; k < property.NumberOfConnectedProperties; k++)
                {
                    if (!(property.GetConnectedProperty(k) is Asset connected)) continue;
                    if (connected.FindByName(UnifiedBitmap.TextureRealWorldScaleX) != null) yield return connected;
                    foreach (var nested in Bitmaps(connected)) yield return nested;
                }
            }
        }

        /// <summary>
        /// The model's own duplicate of an appearance, its tiling scaled.
        /// </summary>
        public static AppearanceAssetElement ScaledCopy(Document doc, AppearanceAssetElement source, string name, double fx, double fy, bool fresh = false)
        {
            // Without fresh, an appearance already bearing the name is returned as it is, with no
            // further scaling.
            var existing = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name);
            if (existing != null && !fresh) return existing;

            // Numbering always goes before the suffix, e.g. "Oak (RALMETEC)" or "Oak" taken gives
            // "Oak 2 (RALMETEC)", then "Oak 3 (RALMETEC)".
            var stem = name.EndsWith(" (RALMETEC)") ? name.Substring(0, name.Length - " (RALMETEC)".Length) : name;
            // When the name is free, the loop does not run and the name is kept unchanged, even if
            // it lacks the suffix.
            int n = 2;
            while (AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name) != null)
            {
                name = $"{stem} {n}{" (RALMETEC)"}";
                n++;
            }

            // Edits below target copy.Id only, so source keeps its own tiling.
            var copy = source.Duplicate(name);
            using (var edit = new AppearanceAssetEditScope(doc))
            {
                // ToList finishes the lazy walk before any value is changed. Offsets scale by the
                // same factor as the tile size on their axis, e.g. scale 12 and offset 3 with fx 2
                // become 24 and 6.
                foreach (var bitmap in Bitmaps(edit.Start(copy.Id)).ToList())
                {
                    if (bitmap.FindByName("texture_ScaleLock") is AssetPropertyBoolean lock_) lock_.Value = false;
                    Scale(bitmap, UnifiedBitmap.TextureRealWorldScaleX, fx);
                    Scale(bitmap, UnifiedBitmap.TextureRealWorldScaleY, fy);
                    Scale(bitmap, UnifiedBitmap.TextureRealWorldOffsetX, fx);
                    Scale(bitmap, UnifiedBitmap.TextureRealWorldOffsetY, fy);
                }
                edit.Commit(true);
                return copy;
            }
        }

        /// <summary>
        /// Sets the pitch of an existing tiled appearance, its albedo and cutout,
        /// without retexturing it.
        /// </summary>
        public static bool SetTile(Document doc, AppearanceAssetElement element, double inchesX, double inchesY)
        {
            using (var edit = new AppearanceAssetEditScope(doc))
            {
                var asset = edit.Start(element.Id);
                // With no connected bitmap on albedo there is nothing tiled to resize, so the
                // scope is cancelled and false is returned.
                if (!(asset.FindByName("opaque_albedo") is AssetPropertyDoubleArray4d albedo)
                    || albedo.NumberOfConnectedProperties == 0
                    || !(albedo.GetConnectedProperty(0) is Asset bitmap))
                {
                    edit.Cancel();
                    return false;
                }

                var bitmaps = new List<Asset> { bitmap };
                // The cutout is optional, and only its first connected asset is resized; the
                // offsets of neither bitmap are touched.
                var cutout = asset.FindByName(AdvancedOpaque.SurfaceCutout);
                if (cutout != null && cutout.NumberOfConnectedProperties > 0
                    && cutout.GetConnectedProperty(0) is Asset extra) bitmaps.Add(extra);

                foreach (var b in bitmaps)
                {
                    if (b.FindByName("texture_ScaleLock") is AssetPropertyBoolean lock_) lock_.Value = false;
                    ((AssetPropertyDistance)b.FindByName(UnifiedBitmap.TextureRealWorldScaleX)).Value = inchesX;
                    ((AssetPropertyDistance)b.FindByName(UnifiedBitmap.TextureRealWorldScaleY)).Value = inchesY;
                }
                edit.Commit(true);
                return true;
            }
        }

        /// <summary>
        /// Multiplies one distance property in place. A missing property, or a product rejected by
        /// IsValidValue, leaves the old value; e.g. 12 with factor 0.5 becomes 6.
        /// </summary>
        private static void Scale(Asset bitmap, string property, double factor)
        {
            if (!(bitmap.FindByName(property) is AssetPropertyDistance d)) return;
            double value = d.Value * factor;
            if (d.IsValidValue(value)) d.Value = value;
        }

        /// <summary>
        /// Copies the Material Browser's graphic settings from one material onto another,
        /// leaving its name, its appearance, and its classification untouched.
        /// </summary>
        public static void CopyGraphics(Material from, Material to)
        {
            to.Color = from.Color;
            to.Transparency = from.Transparency;
            to.Shininess = from.Shininess;
            to.Smoothness = from.Smoothness;
            to.UseRenderAppearanceForShading = from.UseRenderAppearanceForShading;
            // Pattern ids are copied as ids, and an ElementId only refers to an element within its
            // own document.
            to.SurfaceForegroundPatternId = from.SurfaceForegroundPatternId;
            to.SurfaceForegroundPatternColor = from.SurfaceForegroundPatternColor;
            to.SurfaceBackgroundPatternId = from.SurfaceBackgroundPatternId;
            to.SurfaceBackgroundPatternColor = from.SurfaceBackgroundPatternColor;
            to.CutForegroundPatternId = from.CutForegroundPatternId;
            to.CutForegroundPatternColor = from.CutForegroundPatternColor;
            to.CutBackgroundPatternId = from.CutBackgroundPatternId;
            to.CutBackgroundPatternColor = from.CutBackgroundPatternColor;
        }

        /// <summary>
        /// Appends " (n)" counting from 2 until no appearance bears the name: "Oak" and "Oak (2)"
        /// both taken gives "Oak (3)". This format differs from ScaledCopy's numbering.
        /// </summary>
        public static string UniqueName(Document doc, string name)
        {
            string candidate = name;
            int n = 2;
            while (AppearanceAssetElement.GetAppearanceAssetElementByName(doc, candidate) != null)
            {
                candidate = $"{name} ({n})";
                n++;
            }
            return candidate;
        }
    }
}
