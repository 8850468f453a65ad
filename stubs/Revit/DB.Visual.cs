// Stands in for Revit's API (Autodesk.Revit.DB.Visual and appearance assets): assets are named
// property sets; a property may carry connected assets such as a bitmap.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    /// <summary>
    /// Assets and their properties form a tree in which any property may carry connected assets.
    /// Copy rebuilds the whole tree, connected assets included. An edit scope therefore hands out a
    /// copy, and only Commit puts it on the element, after the document has accepted the change.
    /// </summary>
    public enum AssetType { Appearance }

    public abstract class AssetProperty
    {
        private readonly List<AssetProperty> connected = new List<AssetProperty>();

        protected AssetProperty(string name) => Name = name;
        public string Name { get; }
        public int NumberOfConnectedProperties => connected.Count;
        public AssetProperty GetConnectedProperty(int index) => connected[index];
        public void AddConnectedAsset(string schema) => connected.Add(Asset.OfSchema(schema));
        public void RemoveConnectedAsset() => connected.Clear();
        internal abstract AssetProperty Copy();
        internal T Copied<T>(T into) where T : AssetProperty
        {
            foreach (var c in connected) into.connected.Add(c.Copy());
            return into;
        }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value = "") : base(name) => Value = value;
        public string Value { get; set; }
        internal override AssetProperty Copy() => Copied(new AssetPropertyString(Name, Value));
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value = 0) : base(name) => Value = value;
        public double Value { get; set; }
        internal override AssetProperty Copy() => Copied(new AssetPropertyDouble(Name, Value));
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value = 0) : base(name) => Value = value;
        public double Value { get; set; }
        public bool IsValidValue(double value) => value > 0 && !double.IsInfinity(value);
        internal override AssetProperty Copy() => Copied(new AssetPropertyDistance(Name, Value));
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value = false) : base(name) => Value = value;
        public bool Value { get; set; }
        internal override AssetProperty Copy() => Copied(new AssetPropertyBoolean(Name, Value));
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private IList<double> value = new List<double> { 0.8, 0.8, 0.8, 1 };
        public AssetPropertyDoubleArray4d(string name) : base(name) { }
        public void SetValueAsDoubles(IList<double> v) => value = v.ToList();
        internal override AssetProperty Copy() => Copied(new AssetPropertyDoubleArray4d(Name) { value = value.ToList() });
    }

    /// <summary>A named set of properties.</summary>
    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> properties = new List<AssetProperty>();

        public Asset(string name, params AssetProperty[] properties) : base(name) => this.properties.AddRange(properties);

        public int Size => properties.Count;
        public AssetProperty Get(int index) => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);
        internal override AssetProperty Copy() => Copied(new Asset(Name, properties.Select(p => p.Copy()).ToArray()));

        /// <summary>A fresh asset of a known schema, as Revit's library holds it.</summary>
        internal static Asset OfSchema(string schema)
        {
            // UnifiedBitmap gets its bitmap and texture properties. Any other schema name gets the
            // same small generic opaque set, not the properties Revit's library holds for that
            // schema.
            if (schema == "UnifiedBitmap")
                return new Asset("UnifiedBitmap",
                    new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap),
                    new AssetPropertyBoolean("texture_ScaleLock", true),
                    new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, 12),
                    new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, 12),
                    new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetX),
                    new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetY),
                    new AssetPropertyDouble(UnifiedBitmap.TextureWAngle));
            return new Asset(schema,
                new AssetPropertyString("BaseSchema", schema),
                new AssetPropertyDoubleArray4d("opaque_albedo"),
                new AssetPropertyDouble("surface_roughness", 0.5),
                new AssetPropertyDoubleArray4d(AdvancedOpaque.SurfaceCutout));
        }
    }

    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
        public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
        public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
        public const string TextureRealWorldOffsetX = "texture_RealWorldOffsetX";
        public const string TextureRealWorldOffsetY = "texture_RealWorldOffsetY";
        public const string TextureWAngle = "texture_WAngle";
    }

    public static class AdvancedOpaque
    {
        public const string SurfaceCutout = "surface_cutout";
    }

    /// <summary>Edits an appearance element's asset; Commit keeps the changes.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset editing;

        public AppearanceAssetEditScope(Document document) => this.document = document;

        public Asset Start(ElementId id)
        {
            element = (AppearanceAssetElement)document.GetElement(id) ?? throw new Exceptions.ArgumentException("No appearance asset with this id.");
            return editing = (Asset)element.GetRenderingAsset().Copy();
        }

        public void Commit(bool updateVisual)
        {
            document.Modified("edit an appearance asset");
            element.SetRenderingAsset(editing);
            element = null;
        }

        public void Cancel() => element = null;
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        private Asset asset;

        public Asset GetRenderingAsset() => asset;
        public void SetRenderingAsset(Asset value) => asset = value;

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            document.Modified("create an appearance asset");
            if (GetAppearanceAssetElementByName(document, name) != null) throw new Exceptions.ArgumentException("The name is in use.");
            return document.Add(new AppearanceAssetElement { Name = name, asset = (Asset)asset.Copy() });
        }

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name) =>
            document.Elements.OfType<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);

        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, asset);
    }
}
