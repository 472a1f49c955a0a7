// Stand-in for the Revit host API (Autodesk.Revit.DB materials, their physical and thermal assets, fill patterns),
// written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public partial class Material
    {
        private string materialClass = "";
        private int shininess;
        private int smoothness;
        private ElementId structuralAssetId = ElementId.InvalidElementId;
        private ElementId thermalAssetId = ElementId.InvalidElementId;
        private readonly Dictionary<string, object> graphics = new();

        /// <summary>As in the host, two materials of a document cannot share a name: a taken name is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Elements.OfType<Material>().Any(m => m != this && m.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"A material named {value} already exists.");
                base.Name = value;
            }
        }

        public string MaterialClass
        {
            get => materialClass;
            set { string old = materialClass; Document?.Changed(() => materialClass = old); materialClass = value; }
        }

        public string MaterialCategory { get; set; } = "";

        public int Shininess
        {
            get => shininess;
            // Any int is stored here, unlike Revit, where a shininess outside 0 to 128 throws an
            // ArgumentOutOfRangeException.
            set { int old = shininess; Document?.Changed(() => shininess = old); shininess = value; }
        }

        public int Smoothness
        {
            get => smoothness;
            // Any int is stored here, unlike Revit, where a smoothness outside 0 to 100 throws an
            // ArgumentOutOfRangeException.
            set { int old = smoothness; Document?.Changed(() => smoothness = old); smoothness = value; }
        }

        public ElementId StructuralAssetId
        {
            get => structuralAssetId;
            set { ElementId old = structuralAssetId; Document?.Changed(() => structuralAssetId = old); structuralAssetId = value; }
        }

        public ElementId ThermalAssetId
        {
            get => thermalAssetId;
            set { ElementId old = thermalAssetId; Document?.Changed(() => thermalAssetId = old); thermalAssetId = value; }
        }

        public Color SurfaceForegroundPatternColor { get => Graphic<Color>(); set => SetGraphic(value); }

        public Color SurfaceBackgroundPatternColor { get => Graphic<Color>(); set => SetGraphic(value); }

        public Color CutForegroundPatternColor { get => Graphic<Color>(); set => SetGraphic(value); }

        public Color CutBackgroundPatternColor { get => Graphic<Color>(); set => SetGraphic(value); }

        public ElementId SurfaceForegroundPatternId { get => Graphic<ElementId>(); set => SetGraphic(value); }

        public ElementId SurfaceBackgroundPatternId { get => Graphic<ElementId>(); set => SetGraphic(value); }

        public ElementId CutForegroundPatternId { get => Graphic<ElementId>(); set => SetGraphic(value); }

        public ElementId CutBackgroundPatternId { get => Graphic<ElementId>(); set => SetGraphic(value); }

        /// <summary>Pattern colours start black and pattern slots empty.</summary>
        private T Graphic<T>([System.Runtime.CompilerServices.CallerMemberName] string slot = "") =>
            graphics.TryGetValue(slot, out object value) ? (T)value
                : typeof(T) == typeof(Color) ? (T)(object)new Color(0, 0, 0) : (T)(object)ElementId.InvalidElementId;

        private void SetGraphic(object value, [System.Runtime.CompilerServices.CallerMemberName] string slot = "")
        {
            if (value is ElementId id && id != ElementId.InvalidElementId && Document?.GetElement(id) is not FillPatternElement)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a fill pattern of the document.");
            bool had = graphics.TryGetValue(slot, out object old);
            Document?.Changed(() => { if (had) graphics[slot] = old; else graphics.Remove(slot); });
            graphics[slot] = value;
        }
    }

    public enum StructuralBehavior { Isotropic, Orthotropic, TransverseIsotropic }

    public enum StructuralAssetClass { Undefined, Basic, Generic, Metal, Concrete, Wood, Liquid, Gas, Plastic }

    public enum ThermalMaterialType { Undefined, Solid, Liquid, Gas }

    /// <summary>The physical properties of a material; its values are the parameters of its PropertySetElement.</summary>
    public class StructuralAsset
    {
        public StructuralAsset(string name, StructuralAssetClass assetClass)
        {
            Name = name;
            StructuralAssetClass = assetClass;
        }

        public string Name { get; set; }

        public StructuralAssetClass StructuralAssetClass { get; }

        public StructuralBehavior Behavior { get; set; }

        internal StructuralAsset Copy() => (StructuralAsset)MemberwiseClone();
    }

    /// <summary>The thermal properties of a material; its values are the parameters of its PropertySetElement.</summary>
    public class ThermalAsset
    {
        public ThermalAsset(string name, ThermalMaterialType thermalMaterialType)
        {
            Name = name;
            ThermalMaterialType = thermalMaterialType;
        }

        public string Name { get; set; }

        public ThermalMaterialType ThermalMaterialType { get; }

        internal ThermalAsset Copy() => (ThermalAsset)MemberwiseClone();
    }

    /// <summary>A physical or thermal asset element; the getters hand out copies that Set… stores back.</summary>
    public class PropertySetElement : Element
    {
        private StructuralAsset structural;
        private ThermalAsset thermal;

        public static PropertySetElement Create(Document document, StructuralAsset structuralAsset) =>
            document.AddCreated(new PropertySetElement { Name = structuralAsset.Name, structural = structuralAsset.Copy() });

        public static PropertySetElement Create(Document document, ThermalAsset thermalAsset) =>
            document.AddCreated(new PropertySetElement { Name = thermalAsset.Name, thermal = thermalAsset.Copy() });

        public StructuralAsset GetStructuralAsset() => structural?.Copy();

        public ThermalAsset GetThermalAsset() => thermal?.Copy();

        public void SetStructuralAsset(StructuralAsset structuralAsset)
        {
            StructuralAsset old = structural;
            Document?.Changed(() => structural = old);
            structural = structuralAsset.Copy();
        }

        public void SetThermalAsset(ThermalAsset thermalAsset)
        {
            ThermalAsset old = thermal;
            Document?.Changed(() => thermal = old);
            thermal = thermalAsset.Copy();
        }
    }

    public enum FillPatternTarget { Drafting, Model }

    public class FillGrid
    {
        private readonly List<double> segments;

        public FillGrid(double angle, double offset, double shift, IEnumerable<double> segments)
        {
            Angle = angle;
            Offset = offset;
            Shift = shift;
            this.segments = segments.ToList();
        }

        public double Angle { get; }

        public double Offset { get; }

        public double Shift { get; }

        public IList<double> GetSegments() => segments.ToList();
    }

    public class FillPattern
    {
        private readonly List<FillGrid> grids;

        /// <summary>A pattern without grids is a solid fill.</summary>
        public FillPattern(string name, FillPatternTarget target, IEnumerable<FillGrid> grids)
        {
            Name = name;
            Target = target;
            this.grids = grids.ToList();
        }

        public string Name { get; }

        public FillPatternTarget Target { get; }

        public bool IsSolidFill => grids.Count == 0;

        public IList<FillGrid> GetFillGrids() => grids.ToList();
    }

    public class FillPatternElement : Element
    {
        private FillPattern pattern;

        public static FillPatternElement Create(Document document, FillPattern fillPattern) =>
            document.AddCreated(new FillPatternElement { Name = fillPattern.Name, pattern = fillPattern });

        public FillPattern GetFillPattern() => pattern;
    }

    public class LinePatternElement : Element
    {
    }
}
