/*
 * Holds everything the Materials details panel shows for one material as an immutable snapshot
 * whose values are all set through object initializers. It covers identity and text fields, the
 * graphics colors and fill patterns, appearance-asset values, physical (structural) and thermal
 * asset values, and custom parameters. Any value a builder leaves out keeps a default: strings are
 * empty, ids are -1, lists are empty arrays, and numbers are zero unless the initializer gives
 * another value. Several groups come in raw/label pairs or behind Has* flags, so the view can tell
 * an absent asset from one whose values happen to be zero.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Init-only setters mean a new instance has to be built whenever the displayed material changes.
/// </summary>
public sealed class MaterialDetailModel
{
    /// <summary>
    /// Defaults to -1 when the builder supplies no id.
    /// </summary>
    public long MaterialId { get; init; } = -1;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Class { get; init; } = string.Empty;
    public string Comments { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string Cost { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Keynote { get; init; } = string.Empty;
    public string Mark { get; init; } = string.Empty;

    /// <summary>
    /// The shading color defaults to 128/128/128, a mid gray, rather than black when no color is
    /// read.
    /// </summary>
    public byte ColorR { get; init; } = 128;
    public byte ColorG { get; init; } = 128;
    public byte ColorB { get; init; } = 128;

    public bool UseRenderAppearance { get; init; }
    public int Transparency { get; init; }
    public int Shininess { get; init; }
    public int Smoothness { get; init; }

    /// <summary>
    /// Each of the four pattern slots (surface/cut, foreground/background) groups an id that
    /// defaults to -1, a name and an RGB color that defaults to black (0,0,0).
    /// </summary>
    public long SurfaceFgPatternId { get; init; } = -1;
    public string SurfaceFgPatternName { get; init; } = string.Empty;
    public byte SurfaceFgColorR { get; init; }
    public byte SurfaceFgColorG { get; init; }
    public byte SurfaceFgColorB { get; init; }

    public long SurfaceBgPatternId { get; init; } = -1;
    public string SurfaceBgPatternName { get; init; } = string.Empty;
    public byte SurfaceBgColorR { get; init; }
    public byte SurfaceBgColorG { get; init; }
    public byte SurfaceBgColorB { get; init; }

    public long CutFgPatternId { get; init; } = -1;
    public string CutFgPatternName { get; init; } = string.Empty;
    public byte CutFgColorR { get; init; }
    public byte CutFgColorG { get; init; }
    public byte CutFgColorB { get; init; }

    public long CutBgPatternId { get; init; } = -1;
    public string CutBgPatternName { get; init; } = string.Empty;
    public byte CutBgColorR { get; init; }
    public byte CutBgColorG { get; init; }
    public byte CutBgColorB { get; init; }

    /// <summary>
    /// The generic appearance color also starts at 128/128/128, the same as the shading color.
    /// </summary>
    public bool AppearGenericIsMetal { get; init; }
    public byte AppearGenericColorR { get; init; } = 128;
    public byte AppearGenericColorG { get; init; } = 128;
    public byte AppearGenericColorB { get; init; } = 128;
    public string AppearGenericImagePath { get; init; } = string.Empty;
    /// <summary>
    /// Non-zero defaults apply whenever the appearance asset does not supply these values: image
    /// fade 1.0, glossiness 0.5 and refraction 1.5.
    /// </summary>
    public double AppearGenericImageFade { get; init; } = 1.0;
    public double AppearGenericGlossiness { get; init; } = 0.5;
    public bool AppearSelfIlluminationEnabled { get; init; }
    public double AppearSelfIlluminationLuminanceValue { get; init; }
    public double AppearTransparencyRefractionValue { get; init; } = 1.5;

    /// <summary>
    /// The self-illumination filter color defaults to 255/255/255 and the color temperature to
    /// 6500.0.
    /// </summary>
    public byte AppearSelfIlluminationFilterColorR { get; init; } = 255;
    public byte AppearSelfIlluminationFilterColorG { get; init; } = 255;
    public byte AppearSelfIlluminationFilterColorB { get; init; } = 255;
    public double AppearSelfIlluminationColorTemperatureValue { get; init; } = 6500.0;

    public string AppearanceName { get; init; } = string.Empty;
    public string AppearanceDescription { get; init; } = string.Empty;
    public string AppearanceKeywords { get; init; } = string.Empty;

    /// <summary>
    /// With no schema set, the id and display name come from AppearanceSchemaRegistry.Raw, so the
    /// pair always names a registry entry.
    /// </summary>
    public string AppearSchemaId { get; init; } = AppearanceSchemaRegistry.Raw.SchemaId;
    public string AppearSchemaDisplayName { get; init; } = AppearanceSchemaRegistry.Raw.DisplayName;

    /// <summary>
    /// Both appearance lists default to empty arrays rather than null, so the view can enumerate
    /// them without null checks.
    /// </summary>
    public IReadOnlyList<AppearancePropertyValue> AppearanceProperties { get; init; } =
        Array.Empty<AppearancePropertyValue>();

    public IReadOnlyList<NameValuePair> AppearanceRawProperties { get; init; } = Array.Empty<NameValuePair>();

    public double PhysicalDensity { get; init; }
    public double PhysicalThermalExpansionCoeff { get; init; }
    public double PhysicalThermalExpansionCoeffY { get; init; }
    public double PhysicalThermalExpansionCoeffZ { get; init; }
    public double YoungModulus { get; init; }
    public double YoungModulusY { get; init; }
    public double YoungModulusZ { get; init; }
    public double PoissonRatio { get; init; }
    public double PoissonRatioY { get; init; }
    public double PoissonRatioZ { get; init; }
    public double ShearModulus { get; init; }
    public double ShearModulusY { get; init; }
    public double ShearModulusZ { get; init; }
    public double YieldStrength { get; init; }
    public double TensileStrength { get; init; }
    public bool ThermallyTreated { get; init; }

    public double WoodBending { get; init; }
    public double WoodCompressionParallel { get; init; }
    public double WoodCompressionPerpendicular { get; init; }
    public double WoodShearParallel { get; init; }
    public double WoodTensionParallel { get; init; }
    public double WoodTensionPerpendicular { get; init; }
    public double WoodAverageModulus { get; init; }

    public double ConcreteCompression { get; init; }
    public double ConcreteShearStrengthReduction { get; init; }
    public double ConcreteBendingReinforcement { get; init; }
    public double ConcreteShearReinforcement { get; init; }
    public bool ConcreteLightweight { get; init; }

    /// <summary>
    /// These flags are separate from the values below, because a zero density or modulus cannot
    /// show whether the physical asset or its optional groups exist.
    /// </summary>
    public bool HasMechanicalProperties { get; init; }
    public bool HasPhysicalKeywords { get; init; }
    public bool HasPhysicalSubclass { get; init; }
    public bool HasPhysicalAsset { get; init; }

    public string PhysicalName { get; init; } = string.Empty;
    public string PhysicalDescription { get; init; } = string.Empty;
    public string PhysicalKeywords { get; init; } = string.Empty;
    /// <summary>
    /// PhysicalType and PhysicalBehavior keep the raw values, and their *Label counterparts hold
    /// display text such as the output of MaterialAssetLabels.PhysicalClass or Behavior.
    /// </summary>
    public string PhysicalType { get; init; } = string.Empty;
    public string PhysicalTypeLabel { get; init; } = string.Empty;
    public string PhysicalSubclass { get; init; } = string.Empty;
    public string PhysicalSource { get; init; } = string.Empty;
    public string PhysicalSourceUrl { get; init; } = string.Empty;
    public string PhysicalBehavior { get; init; } = string.Empty;
    public string PhysicalBehaviorLabel { get; init; } = string.Empty;

    public string WoodSpecies { get; init; } = string.Empty;
    public string WoodGrade { get; init; } = string.Empty;
    public string WoodConstruction { get; init; } = string.Empty;

    public double ThermalConductivity { get; init; }
    public double SpecificHeat { get; init; }
    public double ThermalDensity { get; init; }
    public double Emissivity { get; init; }
    public double GasViscosity { get; init; }
    public double Compressibility { get; init; }
    public bool TransmitsLight { get; init; }
    public double Permeability { get; init; }
    public double Porosity { get; init; }
    public double Reflectivity { get; init; }
    public double ElectricalResistivity { get; init; }
    public double LiquidViscosity { get; init; }
    public double VaporPressure { get; init; }
    public double SpecificHeatOfVaporization { get; init; }

    /// <summary>
    /// Thermal flags play the same role as the physical ones: HasThermalAsset marks whether the
    /// thermal values are meaningful at all.
    /// </summary>
    public bool HasThermalAsset { get; init; }
    public bool HasThermalKeywords { get; init; }
    public bool HasThermalSubclass { get; init; }

    public string ThermalName { get; init; } = string.Empty;
    public string ThermalDescription { get; init; } = string.Empty;
    public string ThermalKeywords { get; init; } = string.Empty;
    /// <summary>
    /// ThermalTypeLabel is the display form of ThermalType, for example text from
    /// MaterialAssetLabels.ThermalType, which is empty for Undefined.
    /// </summary>
    public string ThermalType { get; init; } = string.Empty;
    public string ThermalTypeLabel { get; init; } = string.Empty;
    public string ThermalSubclass { get; init; } = string.Empty;
    public string ThermalSource { get; init; } = string.Empty;
    public string ThermalSourceUrl { get; init; } = string.Empty;
    public string ThermalBehaviorLabel { get; init; } = string.Empty;

    /// <summary>
    /// Custom parameters are name/value pairs and default to an empty array.
    /// </summary>
    public IReadOnlyList<NameValuePair> CustomParameters { get; init; } = Array.Empty<NameValuePair>();

}
