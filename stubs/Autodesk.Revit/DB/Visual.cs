// Stand-in for the Revit host API (Autodesk.Revit.DB / .Visual), written from this project's callers; not the API itself.
// An appearance asset is a named bag of typed properties; a property can have one connected asset
// (a texture bitmap). The property names of the "Generic" asset and the bitmap are the ones the
// callers read; the stand-in holds no rendering.

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance, Structural, Thermal }

    public enum AssetPropertyType { Unknown, Boolean, Double1, Double4, String, Distance, Asset, Integer }

    public class AssetProperty
    {
        internal AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }

        public string Name { get; }

        public AssetPropertyType Type { get; }

        /// <summary>
        /// Every property reports itself writable here, while Revit reports true for properties
        /// that cannot be edited.
        /// </summary>
        public bool IsReadOnly => false;

        internal Asset Connected { get; set; }

        public Asset GetSingleConnectedAsset() => Connected;

        /// <summary>Connects a texture bitmap (the only schema the callers name).</summary>
        public void AddConnectedAsset(string schemaId) => Connected = Asset.Bitmap();

        internal virtual AssetProperty Copy() => CopyConnected(new AssetProperty(Name, Type));

        internal T CopyConnected<T>(T copy) where T : AssetProperty
        {
            copy.Connected = Connected?.Copy();
            return copy;
        }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.Double1) { Value = value; }

        public double Value { get; set; }

        public bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyDouble(Name, Value));
    }

    public class AssetPropertyDistance : AssetPropertyDouble
    {
        internal AssetPropertyDistance(string name, double value) : base(name, value) { }

        /// <summary>
        /// Always inches here; in Revit the unit belongs to each distance property and can differ.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Inches;

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyDistance(Name, Value));
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private double[] values;

        internal AssetPropertyDoubleArray4d(string name, double[] values) : base(name, AssetPropertyType.Double4) { this.values = values; }

        public IList<double> GetValueAsDoubles() => values.ToList();

        public void SetValueAsDoubles(IList<double> newValues) => values = newValues.ToArray();

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyDoubleArray4d(Name, values.ToArray()));
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        internal AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.Boolean) { Value = value; }

        public bool Value { get; set; }

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyBoolean(Name, Value));
    }

    public partial class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name, string value) : base(name, AssetPropertyType.String) { Value = value; }

        public string Value { get; set; }

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyString(Name, Value));
    }

    public class Asset
    {
        private readonly List<AssetProperty> properties;

        internal Asset(string name, IEnumerable<AssetProperty> properties)
        {
            Name = name;
            this.properties = properties.ToList();
        }

        public string Name { get; }

        public int Size => properties.Count;

        public AssetProperty this[int index] => properties[index];

        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal Asset Copy() => new Asset(Name, properties.Select(p => p.Copy()));

        /// <summary>The application's "Generic" appearance asset.</summary>
        internal static Asset Generic() => new Asset("Generic", new AssetProperty[]
        {
            new AssetPropertyDoubleArray4d("generic_diffuse", new[] { 0.5, 0.5, 0.5, 1.0 }),
            new AssetPropertyDouble("generic_transparency", 0),
            new AssetPropertyDouble("generic_glossiness", 0.5),
            new AssetPropertyBoolean("generic_is_metal", false),
            new AssetPropertyDoubleArray4d("generic_cutout_opacity", new[] { 1.0, 1.0, 1.0, 1.0 }),
        });

        internal static Asset Bitmap() => new Asset("UnifiedBitmapSchema", new AssetProperty[]
        {
            new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, ""),
            new AssetPropertyBoolean(UnifiedBitmap.TextureScaleLock, true),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, 12),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, 12),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetX, 0),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetY, 0),
            new AssetPropertyDouble(UnifiedBitmap.TextureWAngle, 0),
            new AssetPropertyBoolean(UnifiedBitmap.TextureURepeat, true),
            new AssetPropertyBoolean(UnifiedBitmap.TextureVRepeat, true),
        });
    }

    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string TextureScaleLock => "texture_ScaleLock";
        public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
        public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
        public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
        public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";
        public static string TextureWAngle => "texture_WAngle";
        public static string TextureURepeat => "texture_URepeat";
        public static string TextureVRepeat => "texture_VRepeat";
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Visual;

    public class AppearanceAssetElement : Element
    {
        internal Asset Asset { get; set; }

        /// <summary>
        /// There is no check here that the name is unused, and a null asset gives an empty asset
        /// instead, where Revit throws for both.
        /// </summary>
        public static AppearanceAssetElement Create(Document document, string name, Asset asset) =>
            document.AddCreated(new AppearanceAssetElement { Name = name, Asset = asset?.Copy() ?? new Asset(name, Array.Empty<AssetProperty>()) });

        public Asset GetRenderingAsset() => Asset.Copy();
    }

    /// <summary>Edits a copy of an appearance asset; Commit puts the copy back.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset editable;

        public AppearanceAssetEditScope(Document document) { this.document = document; }

        public bool IsActive => editable != null;

        public Asset Start(ElementId assetElementId)
        {
            element = document.GetElement(assetElementId) as AppearanceAssetElement
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an appearance asset element.");
            return editable = element.Asset.Copy();
        }

        /// <summary>
        /// Commit does not check that Start ran, where Revit throws for a scope that is not active.
        /// The flag is ignored because there is no editing dialog to refresh.
        /// </summary>
        public void Commit(bool updateAssetEditingDialog)
        {
            Asset old = element.Asset;
            document.Changed(() => element.Asset = old);
            element.Asset = editable;
            editable = null;
        }

        public void Cancel() => editable = null;

        public void Dispose() => editable = null;
    }
}
