/*
 * Turns Revit enum values and material edit-field identifiers into localized display text for the
 * Materials details panel, reading every string from UiStrings. The four enum mappers share one
 * pattern: each known member gets a localized label, any member the switch does not list falls
 * back to its enum name through ToString, and "Undefined" members, where handled, become an empty
 * string so nothing is shown. The field-name helpers run in sequence: EditFieldLabel matches an
 * exact identifier, EditFieldName wraps the match with UiStrings.FieldName or passes unknown
 * identifiers through unchanged, and EditFieldList joins several names for one message.
 */
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Maps Revit DB enum values to localized display labels for the Materials details panel.
/// </summary>
internal static class MaterialAssetLabels
{
    /// <summary>
    /// Undefined yields an empty string rather than a label, so a blank cell is shown; an enum
    /// member not listed here (for example one added by a newer API) displays as its raw enum name
    /// instead of throwing.
    /// </summary>
    public static string PhysicalClass(StructuralAssetClass assetClass) => assetClass switch
    {
        StructuralAssetClass.Basic => UiStrings.MaterialsPhysicalClassBasic,
        StructuralAssetClass.Generic => UiStrings.MaterialsPhysicalClassGeneric,
        StructuralAssetClass.Metal => UiStrings.MaterialsPhysicalClassMetal,
        StructuralAssetClass.Concrete => UiStrings.MaterialsPhysicalClassConcrete,
        StructuralAssetClass.Wood => UiStrings.MaterialsPhysicalClassWood,
        StructuralAssetClass.Liquid => UiStrings.MaterialsPhysicalClassLiquid,
        StructuralAssetClass.Gas => UiStrings.MaterialsPhysicalClassGas,
        StructuralAssetClass.Plastic => UiStrings.MaterialsPhysicalClassPlastic,
        StructuralAssetClass.Undefined => string.Empty,
        _ => assetClass.ToString()
    };

    /// <summary>
    /// Only the three listed behaviors are localized; any other value falls back to its enum name.
    /// </summary>
    public static string Behavior(StructuralBehavior behavior) => behavior switch
    {
        StructuralBehavior.Isotropic => UiStrings.MaterialsBehaviorIsotropic,
        StructuralBehavior.Orthotropic => UiStrings.MaterialsBehaviorOrthotropic,
        StructuralBehavior.TransverseIsotropic => UiStrings.MaterialsBehaviorTransverseIsotropic,
        _ => behavior.ToString()
    };

    /// <summary>
    /// Undefined maps to an empty string, the same as in PhysicalClass, so callers can treat an
    /// empty result as "nothing to display".
    /// </summary>
    public static string ThermalType(ThermalMaterialType type) => type switch
    {
        ThermalMaterialType.Undefined => string.Empty,
        ThermalMaterialType.Solid => UiStrings.MaterialsThermalTypeSolid,
        ThermalMaterialType.Liquid => UiStrings.MaterialsThermalTypeLiquid,
        ThermalMaterialType.Gas => UiStrings.MaterialsThermalTypeGas,
        _ => type.ToString()
    };

    /// <summary>
    /// Only Drafting and Model are localized; any other target is shown by its enum name.
    /// </summary>
    public static string PatternTarget(FillPatternTarget target) => target switch
    {
        FillPatternTarget.Drafting => UiStrings.FillPatternTargetDrafting,
        FillPatternTarget.Model => UiStrings.FillPatternTargetModel,
        _ => target.ToString()
    };

    /// <summary>
    /// Turns one edit-field identifier into display text, for example "Thermal Name" into the name
    /// label passed through UiStrings.FieldName, while an unrecognized identifier such as "Foo"
    /// comes back unchanged.
    /// </summary>
    public static string EditFieldName(string fieldId)
    {
        var labelKey = EditFieldLabel(fieldId);
        // A null label means the identifier is not in the table, so the raw identifier is the only
        // text available.
        if (labelKey is null)
            return fieldId;

        return UiStrings.FieldName(labelKey);
    }

    /// <summary>
    /// Order follows the input sequence and duplicates are kept. For ["Name", "Foo"] the result is
    /// the localized name label, then the separator, then "Foo". An empty sequence gives an empty
    /// string, and a null sequence makes Select throw ArgumentNullException.
    /// </summary>
    public static string EditFieldList(IEnumerable<string> fieldIds)
        => string.Join(UiStrings.CommonListSeparator, fieldIds.Select(EditFieldName));

    /// <summary>
    /// Matching is exact and case-sensitive, so "name" or "Name " fall to the null branch. "Name",
    /// "Physical Name" and "Thermal Name" share one label, and so do the three description
    /// identifiers, so a joined list can show the same text more than once. "Strength" uses the
    /// section heading string rather than a field label.
    /// </summary>
    private static string? EditFieldLabel(string fieldId) => fieldId switch
    {
        "Name" or "Physical Name" or "Thermal Name" => UiStrings.MaterialsNameLabel,
        "Description" or "Physical Description" or "Thermal Description" => UiStrings.MaterialsDescriptionLabel,
        "Class" => UiStrings.MaterialsClassLabel,
        "Comments" => UiStrings.MaterialsCommentsLabel,
        "Manufacturer" => UiStrings.MaterialsManufacturerLabel,
        "Model" => UiStrings.MaterialsModelLabel,
        "URL" => UiStrings.MaterialsUrlLabel,
        "Mark" => UiStrings.MaterialsMarkLabel,
        "Keynote" => UiStrings.MaterialsKeynoteLabel,
        "Cost" => UiStrings.MaterialsCostLabel,
        "Color" => UiStrings.MaterialsColorLabel,
        "Transparency" => UiStrings.MaterialsTransparencyLabel,
        "Shininess" => UiStrings.MaterialsShininessLabel,
        "Smoothness" => UiStrings.MaterialsSmoothnessLabel,
        "Use Render Appearance" => UiStrings.MaterialsUseRenderAppLabel,
        "Surface Foreground Pattern" => UiStrings.MaterialsSurfaceForegroundPatternField,
        "Surface Background Pattern" => UiStrings.MaterialsSurfaceBackgroundPatternField,
        "Cut Foreground Pattern" => UiStrings.MaterialsCutForegroundPatternField,
        "Cut Background Pattern" => UiStrings.MaterialsCutBackgroundPatternField,
        "Surface Foreground Pattern Color" => UiStrings.MaterialsSurfaceForegroundPatternColorField,
        "Surface Background Pattern Color" => UiStrings.MaterialsSurfaceBackgroundPatternColorField,
        "Cut Foreground Pattern Color" => UiStrings.MaterialsCutForegroundPatternColorField,
        "Cut Background Pattern Color" => UiStrings.MaterialsCutBackgroundPatternColorField,
        "Keywords" => UiStrings.MaterialsKeywordsLabel,
        "Subclass" => UiStrings.MaterialsAssetSubclassLabel,
        "Source" => UiStrings.MaterialsAssetSourceLabel,
        "Source URL" => UiStrings.MaterialsAssetSourceUrlLabel,
        "Density" => UiStrings.MaterialsDensityLabel,
        "Thermal Expansion Coefficient" => UiStrings.MaterialsThermalExpLabel,
        "Thermal Expansion Coefficient Y" => UiStrings.MaterialsThermalExpYLabel,
        "Thermal Expansion Coefficient Z" => UiStrings.MaterialsThermalExpZLabel,
        "Young's Modulus" => UiStrings.MaterialsYoungModulusLabel,
        "Young's Modulus Y" => UiStrings.MaterialsYoungModulusYLabel,
        "Young's Modulus Z" => UiStrings.MaterialsYoungModulusZLabel,
        "Poisson's Ratio" => UiStrings.MaterialsPoissonRatioLabel,
        "Poisson's Ratio Y" => UiStrings.MaterialsPoissonRatioYLabel,
        "Poisson's Ratio Z" => UiStrings.MaterialsPoissonRatioZLabel,
        "Shear Modulus" => UiStrings.MaterialsShearModulusLabel,
        "Shear Modulus Y" => UiStrings.MaterialsShearModulusYLabel,
        "Shear Modulus Z" => UiStrings.MaterialsShearModulusZLabel,
        "Strength" => UiStrings.MaterialsStrengthSection,
        "Yield Strength" => UiStrings.MaterialsYieldStrengthLabel,
        "Tensile Strength" => UiStrings.MaterialsTensileStrengthLabel,
        "Thermally Treated" => UiStrings.MaterialsThermallyTreatedLabel,
        "Species" => UiStrings.MaterialsSpeciesLabel,
        "Strength Grade" => UiStrings.MaterialsStrengthGradeLabel,
        "Bending" => UiStrings.MaterialsBendingLabel,
        "Compression Parallel to Grain" => UiStrings.MaterialsCompressionParallelLabel,
        "Compression Perpendicular to Grain" => UiStrings.MaterialsCompressionPerpendicularLabel,
        "Shear Parallel to Grain" => UiStrings.MaterialsShearParallelLabel,
        "Tension Parallel to Grain" => UiStrings.MaterialsTensionParallelLabel,
        "Tension Perpendicular to Grain" => UiStrings.MaterialsTensionPerpendicularLabel,
        "Average Modulus" => UiStrings.MaterialsAverageModulusLabel,
        "Concrete Compression" => UiStrings.MaterialsConcreteCompressionLabel,
        "Shear Strength Reduction" => UiStrings.MaterialsShearStrengthReductionLabel,
        "Bending Reinforcement" => UiStrings.MaterialsBendingReinforcementLabel,
        "Shear Reinforcement" => UiStrings.MaterialsShearReinforcementLabel,
        "Lightweight" => UiStrings.MaterialsLightweightLabel,
        "Thermal Conductivity" => UiStrings.MaterialsConductivityLabel,
        "Specific Heat" => UiStrings.MaterialsSpecificHeatLabel,
        "Emissivity" => UiStrings.MaterialsEmissivityLabel,
        "Gas Viscosity" => UiStrings.MaterialsGasViscosityLabel,
        "Compressibility" => UiStrings.MaterialsCompressibilityLabel,
        "Transmits Light" => UiStrings.MaterialsTransmitsLightLabel,
        "Permeability" => UiStrings.MaterialsPermeabilityLabel,
        "Porosity" => UiStrings.MaterialsPorosityLabel,
        "Reflectivity" => UiStrings.MaterialsReflectivityLabel,
        "Electrical Resistivity" => UiStrings.MaterialsElectricalResistivityLabel,
        "Liquid Viscosity" => UiStrings.MaterialsLiquidViscosityLabel,
        "Vapor Pressure" => UiStrings.MaterialsVaporPressureLabel,
        "Specific Heat of Vaporization" => UiStrings.MaterialsHeatOfVaporizationLabel,
        _ => null
    };
}
