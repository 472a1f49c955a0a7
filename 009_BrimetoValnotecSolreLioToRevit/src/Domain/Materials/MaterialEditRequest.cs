/*
 * A plain mutable carrier for one requested change to a material: the target id, a section value,
 * and the new values grouped as identity, appearance, physical and thermal. It holds no logic and
 * validates nothing. Every string property starts as empty, the material id and the four pattern
 * ids start at -1, and the rest start at their type defaults. Anything that reads a request has to
 * decide for itself which of these values apply.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

/// <summary>
/// One change the user wants to make to a single Revit material, addressed by the
/// material's id.
/// </summary>
public class MaterialEditRequest
{
    /// <summary>
    /// Defaults to -1 rather than 0, so a request whose id was never assigned can be told apart
    /// from one aimed at id 0.
    /// </summary>
    public long MaterialId { get; set; } = -1;

    /// <summary>
    /// Left unset, this holds the enum's default (zero) value.
    /// </summary>
    public MaterialEditSection Section { get; set; }

    // Identity.
    public string NewMaterialName { get; set; } = string.Empty;
    /// <summary>
    /// Like every text property here, this starts as string.Empty rather than null, so a freshly
    /// built request can be read without null checks.
    /// </summary>
    public string NewDescription { get; set; } = string.Empty;
    public string NewMaterialClass { get; set; } = string.Empty;
    public string NewComments { get; set; } = string.Empty;
    public string NewManufacturer { get; set; } = string.Empty;
    public string NewModel { get; set; } = string.Empty;
    /// <summary>
    /// Cost is kept as text, not as a number; any parsing or culture handling happens wherever the
    /// request is consumed.
    /// </summary>
    public string NewCost { get; set; } = string.Empty;
    public string NewUrl { get; set; } = string.Empty;
    public string NewKeynote { get; set; } = string.Empty;
    public string NewMark { get; set; } = string.Empty;

    // Appearance.
    public bool NewUseRenderAppearance { get; set; }
    /// <summary>
    /// Each colour channel is a byte, so values outside 0 to 255 cannot be stored. An unset colour
    /// reads as 0, 0, 0.
    /// </summary>
    public byte NewColorR { get; set; }
    public byte NewColorG { get; set; }
    public byte NewColorB { get; set; }
    /// <summary>
    /// Transparency, shininess and smoothness are plain ints with no range enforced here, and they
    /// default to 0.
    /// </summary>
    public int NewTransparency { get; set; }
    public int NewShininess { get; set; }
    public int NewSmoothness { get; set; }
    /// <summary>
    /// Each pattern id defaults to -1, like MaterialId. The surface and cut foreground and
    /// background each pair one pattern id with three colour bytes, so four pattern ids in all.
    /// </summary>
    public long NewSurfaceFgPatternId { get; set; } = -1;
    public byte NewSurfaceFgColorR { get; set; }
    public byte NewSurfaceFgColorG { get; set; }
    public byte NewSurfaceFgColorB { get; set; }
    public long NewSurfaceBgPatternId { get; set; } = -1;
    public byte NewSurfaceBgColorR { get; set; }
    public byte NewSurfaceBgColorG { get; set; }
    public byte NewSurfaceBgColorB { get; set; }
    public long NewCutFgPatternId { get; set; } = -1;
    public byte NewCutFgColorR { get; set; }
    public byte NewCutFgColorG { get; set; }
    public byte NewCutFgColorB { get; set; }
    public long NewCutBgPatternId { get; set; } = -1;
    public byte NewCutBgColorR { get; set; }
    public byte NewCutBgColorG { get; set; }
    public byte NewCutBgColorB { get; set; }

    // Physical.
    public string NewPhysicalName { get; set; } = string.Empty;
    public string NewPhysicalDescription { get; set; } = string.Empty;
    public string NewPhysicalKeywords { get; set; } = string.Empty;
    public string NewPhysicalSubclass { get; set; } = string.Empty;
    public bool NewThermallyTreated { get; set; }
    public bool NewConcreteLightweight { get; set; }
    public bool NewTransmitsLight { get; set; }
    /// <summary>
    /// Physical quantities are held as raw strings, with empty as the default, and are not parsed
    /// or unit-checked here.
    /// </summary>
    public string NewPhysicalDensity { get; set; } = string.Empty;
    public string NewPhysicalThermalExpansionCoeff { get; set; } = string.Empty;
    public string NewPhysicalSource { get; set; } = string.Empty;
    public string NewPhysicalSourceUrl { get; set; } = string.Empty;
    /// <summary>
    /// The unsuffixed property is paired with Y and Z variants for direction-dependent values. The
    /// same pattern applies to Poisson ratio, shear modulus and thermal expansion.
    /// </summary>
    public string NewYoungModulus { get; set; } = string.Empty;
    public string NewYoungModulusY { get; set; } = string.Empty;
    public string NewYoungModulusZ { get; set; } = string.Empty;
    public string NewPoissonRatio { get; set; } = string.Empty;
    public string NewPoissonRatioY { get; set; } = string.Empty;
    public string NewPoissonRatioZ { get; set; } = string.Empty;
    public string NewShearModulus { get; set; } = string.Empty;
    public string NewShearModulusY { get; set; } = string.Empty;
    public string NewShearModulusZ { get; set; } = string.Empty;
    public string NewPhysicalThermalExpansionCoeffY { get; set; } = string.Empty;
    public string NewPhysicalThermalExpansionCoeffZ { get; set; } = string.Empty;
    public string NewYieldStrength { get; set; } = string.Empty;
    public string NewTensileStrength { get; set; } = string.Empty;
    public string NewWoodSpecies { get; set; } = string.Empty;
    public string NewWoodGrade { get; set; } = string.Empty;
    public string NewWoodBending { get; set; } = string.Empty;
    public string NewWoodCompressionParallel { get; set; } = string.Empty;
    public string NewWoodCompressionPerpendicular { get; set; } = string.Empty;
    public string NewWoodShearParallel { get; set; } = string.Empty;
    public string NewWoodTensionParallel { get; set; } = string.Empty;
    public string NewWoodTensionPerpendicular { get; set; } = string.Empty;
    public string NewWoodAverageModulus { get; set; } = string.Empty;
    /// <summary>
    /// The concrete values follow the same rule as the wood ones: plain text that defaults to
    /// empty.
    /// </summary>
    public string NewConcreteCompression { get; set; } = string.Empty;
    public string NewConcreteShearStrengthReduction { get; set; } = string.Empty;
    public string NewConcreteBendingReinforcement { get; set; } = string.Empty;
    public string NewConcreteShearReinforcement { get; set; } = string.Empty;

    // Thermal.
    public string NewThermalName { get; set; } = string.Empty;
    public string NewThermalDescription { get; set; } = string.Empty;
    public string NewThermalKeywords { get; set; } = string.Empty;
    public string NewThermalSubclass { get; set; } = string.Empty;
    public string NewThermalSource { get; set; } = string.Empty;
    public string NewThermalSourceUrl { get; set; } = string.Empty;
    /// <summary>
    /// Thermal quantities are also kept as unparsed strings that default to empty, the same as the
    /// physical block.
    /// </summary>
    public string NewThermalConductivity { get; set; } = string.Empty;
    public string NewSpecificHeat { get; set; } = string.Empty;
    public string NewThermalDensity { get; set; } = string.Empty;
    public string NewEmissivity { get; set; } = string.Empty;
    public string NewGasViscosity { get; set; } = string.Empty;
    public string NewCompressibility { get; set; } = string.Empty;
    public string NewPermeability { get; set; } = string.Empty;
    public string NewPorosity { get; set; } = string.Empty;
    public string NewReflectivity { get; set; } = string.Empty;
    public string NewElectricalResistivity { get; set; } = string.Empty;
    public string NewLiquidViscosity { get; set; } = string.Empty;
    public string NewVaporPressure { get; set; } = string.Empty;
    /// <summary>
    /// This is the last property; the class has no constructor or methods beyond these
    /// auto-properties.
    /// </summary>
    public string NewSpecificHeatOfVaporization { get; set; } = string.Empty;
}
