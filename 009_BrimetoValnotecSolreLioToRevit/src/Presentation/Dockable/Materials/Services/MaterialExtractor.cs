/*
 * Turns Revit materials into the panel's list rows and detail models. Both paths go through
 * ReadAppearance, which gathers the material's appearance asset properties into a case-insensitive
 * dictionary and wraps them in Appearance. Appearance answers each lookup with a fallback when a
 * property is absent or has another type. Built-in parameters of the material and its physical and
 * thermal assets are read through Text and Number, which give empty or 0 when a parameter is
 * missing. The one shared state is the static schema cache keyed by asset element id, which
 * InvalidateAppearanceLibraryCache empties so the next read detects schemas again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Reads Revit materials into the panel's models: the list rows (<see cref="MaterialInfoModel"/>)
/// and the full detail of one material (<see cref="MaterialDetailModel"/>) — identity, graphics,
/// appearance asset, physical and thermal assets and custom parameters. Read-only; runs on the
/// Revit API thread.
/// </summary>
internal static class MaterialExtractor
{
    /// <summary>
    /// The schema found for each appearance asset element, by element id. Ids are only unique within
    /// a document, so the cache is dropped whenever a document is opened.
    /// </summary>
    private static readonly ConcurrentDictionary<long, SchemaDefinition> SchemaByAssetId = new();

    /// <summary>
    /// The cache key is only the element id, so editing an asset in place keeps its old schema
    /// until this is called.
    /// </summary>
    public static void InvalidateAppearanceLibraryCache() => SchemaByAssetId.Clear();

    /// <summary>Every material of the document, by name.</summary>
    public static IReadOnlyList<MaterialInfoModel> GetAllProjectMaterials(Document? doc)
    {
        // A null document gives an empty list rather than an exception, so callers need no null
        // check.
        if (doc is null) return [];
        // The collector is disposed when the method returns. The ToList below must run before
        // that, or a lazy sequence would enumerate a disposed collector.
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(Material));
        // Names are sorted case-insensitively, so "brick" and "Brick" sit together. Each row also
        // reads the material's appearance asset through ToInfo.
        return collector.Cast<Material>()
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(m => ToInfo(doc, m))
            .ToList();
    }

    /// <summary>
    /// The materials an element uses: those of its geometry and those its own or its type's
    /// material parameters name, by name.
    /// </summary>
    public static IReadOnlyList<MaterialInfoModel> GetMaterials(Document? doc, Element element)
    {
        // A null document gives an empty list, as in GetAllProjectMaterials.
        if (doc is null) return [];
        // The argument false leaves out painted-on materials. The set removes ids that appear both
        // in the geometry and in a parameter.
        var ids = new HashSet<ElementId>(element.GetMaterialIds(false));
        // An element without a type yields InvalidElementId, which gives null here. The null is
        // then dropped by OfType below.
        Element? type = element.GetTypeId() is { } typeId && typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
        // Any ElementId parameter of the instance or its type that resolves to a Material is
        // added. Parameters naming other kinds of elements are skipped.
        foreach (Element holder in new[] { element, type }.OfType<Element>())
            foreach (Parameter p in holder.Parameters)
                if (p.StorageType == StorageType.ElementId && doc.GetElement(p.AsElementId()) is Material)
                    ids.Add(p.AsElementId());
        // Ids that no longer resolve to a material are dropped by OfType<Material>.
        return ids.Select(doc.GetElement).OfType<Material>()
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(m => ToInfo(doc, m))
            .ToList();
    }

    /// <summary>The list row of one material; null when the id is not a material.</summary>
    public static MaterialInfoModel? GetMaterialInfo(Document doc, ElementId materialId) =>
        doc.GetElement(materialId) is Material material ? ToInfo(doc, material) : null;

    /// <summary>The Keywords parameter of a material or asset element, or null when it has none.</summary>
    public static Parameter? FindKeywordsParameter(Element element) =>
        element.Parameters.Cast<Parameter>()
            .FirstOrDefault(p => string.Equals(p.Definition?.Name, "Keywords", StringComparison.OrdinalIgnoreCase));

    /// <summary>The full detail of one material; a model with only the id when it is not a material.</summary>
    public static MaterialDetailModel GetMaterialDetail(Document? doc, ElementId materialId)
    {
        // A null document or a non-material id gives a model where only MaterialId is set and
        // every other field keeps its default.
        if (doc?.GetElement(materialId) is not Material m)
            return new MaterialDetailModel { MaterialId = materialId.Value };

        // The appearance is read once here and feeds every Appear* field below.
        var appearance = ReadAppearance(doc, m);
        // A material with no physical asset has an id that resolves to nothing, so this is null.
        // Text then gives empty strings and Number gives 0 for every physical field.
        var physical = doc.GetElement(m.StructuralAssetId) as PropertySetElement;
        // As with the physical asset, a missing thermal asset leaves this null and its fields
        // empty or 0.
        var thermal = doc.GetElement(m.ThermalAssetId) as PropertySetElement;
        StructuralAsset? structural = physical?.GetStructuralAsset();
        ThermalAsset? thermalAsset = thermal?.GetThermalAsset();
        // These local functions bind the asset element, so each field below names only the
        // parameter and the unit to convert into.
        double Phys(BuiltInParameter bip, ForgeTypeId? unit) => Number(physical, bip, unit);
        // Same as Phys, but reading from the thermal asset element.
        double Therm(BuiltInParameter bip, ForgeTypeId? unit) => Number(thermal, bip, unit);
        // Many strength and modulus fields share this unit, so it is named once here.
        var mpa = UnitTypeId.Megapascals;

        // For the directional values, an isotropic asset reads the unsuffixed parameter. Any other
        // behaviour reads the variant ending in 1 as the first direction. The Y and Z fields
        // always read the 2 and 3 variants and are 0 when those are absent. Self-illumination
        // counts as enabled only above 0.001 luminance. Yes/no fields are true only when the
        // parameter exists and holds 1.
        return new MaterialDetailModel
        {
            MaterialId = m.Id.Value,
            Name = m.Name,
            Description = Text(m, BuiltInParameter.ALL_MODEL_DESCRIPTION),
            Class = m.MaterialClass ?? string.Empty,
            Comments = Text(m, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
            Manufacturer = Text(m, BuiltInParameter.ALL_MODEL_MANUFACTURER),
            Model = Text(m, BuiltInParameter.ALL_MODEL_MODEL),
            Cost = Text(m, BuiltInParameter.ALL_MODEL_COST),
            Url = Text(m, BuiltInParameter.ALL_MODEL_URL),
            Keynote = Text(m, BuiltInParameter.KEYNOTE_PARAM),
            Mark = Text(m, BuiltInParameter.ALL_MODEL_MARK),

            ColorR = m.Color.Red, ColorG = m.Color.Green, ColorB = m.Color.Blue,
            UseRenderAppearance = m.UseRenderAppearanceForShading,
            Transparency = m.Transparency,
            Shininess = m.Shininess,
            Smoothness = m.Smoothness,
            SurfaceFgPatternId = PatternId(m.SurfaceForegroundPatternId), SurfaceFgPatternName = PatternName(doc, m.SurfaceForegroundPatternId),
            SurfaceFgColorR = m.SurfaceForegroundPatternColor.Red, SurfaceFgColorG = m.SurfaceForegroundPatternColor.Green, SurfaceFgColorB = m.SurfaceForegroundPatternColor.Blue,
            SurfaceBgPatternId = PatternId(m.SurfaceBackgroundPatternId), SurfaceBgPatternName = PatternName(doc, m.SurfaceBackgroundPatternId),
            SurfaceBgColorR = m.SurfaceBackgroundPatternColor.Red, SurfaceBgColorG = m.SurfaceBackgroundPatternColor.Green, SurfaceBgColorB = m.SurfaceBackgroundPatternColor.Blue,
            CutFgPatternId = PatternId(m.CutForegroundPatternId), CutFgPatternName = PatternName(doc, m.CutForegroundPatternId),
            CutFgColorR = m.CutForegroundPatternColor.Red, CutFgColorG = m.CutForegroundPatternColor.Green, CutFgColorB = m.CutForegroundPatternColor.Blue,
            CutBgPatternId = PatternId(m.CutBackgroundPatternId), CutBgPatternName = PatternName(doc, m.CutBackgroundPatternId),
            CutBgColorR = m.CutBackgroundPatternColor.Red, CutBgColorG = m.CutBackgroundPatternColor.Green, CutBgColorB = m.CutBackgroundPatternColor.Blue,

            AppearGenericIsMetal = appearance.IsMetal,
            AppearGenericColorR = appearance.R, AppearGenericColorG = appearance.G, AppearGenericColorB = appearance.B,
            AppearGenericImagePath = appearance.ImagePath,
            AppearGenericImageFade = appearance.Double("generic_diffuse_image_fade", 1.0),
            AppearGenericGlossiness = appearance.Double("generic_glossiness", 0.5),
            AppearSelfIlluminationLuminanceValue = appearance.Double("generic_self_illum_luminance", 0.0),
            AppearSelfIlluminationEnabled = appearance.Double("generic_self_illum_luminance", 0.0) > 0.001,
            AppearTransparencyRefractionValue = appearance.Double("generic_refraction_index", 1.5),
            AppearSelfIlluminationColorTemperatureValue = appearance.Double("generic_self_illum_color_temperature", 6500.0),
            AppearSelfIlluminationFilterColorR = appearance.Channel("generic_self_illum_filter_map", 0, 255),
            AppearSelfIlluminationFilterColorG = appearance.Channel("generic_self_illum_filter_map", 1, 255),
            AppearSelfIlluminationFilterColorB = appearance.Channel("generic_self_illum_filter_map", 2, 255),
            AppearanceName = appearance.Name,
            AppearanceDescription = appearance.String(SchemaCommon.Description),
            AppearanceKeywords = KeywordsFormatter.ToDisplay(appearance.String(SchemaCommon.Keyword)),
            AppearSchemaId = appearance.Schema.SchemaId,
            AppearSchemaDisplayName = appearance.Schema.DisplayName,
            AppearanceProperties = appearance.Values,
            AppearanceRawProperties = appearance.Raw,

            HasPhysicalAsset = physical is not null,
            PhysicalName = structural?.Name ?? string.Empty,
            PhysicalDescription = Text(physical, BuiltInParameter.PROPERTY_SET_DESCRIPTION),
            PhysicalKeywords = KeywordsFormatter.ToDisplay(physical is null ? string.Empty : FindKeywordsParameter(physical)?.AsString() ?? string.Empty),
            HasPhysicalKeywords = physical is not null && FindKeywordsParameter(physical) is not null,
            PhysicalSubclass = Text(physical, BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS),
            HasPhysicalSubclass = physical?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS) is not null,
            PhysicalSource = Text(physical, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE),
            PhysicalSourceUrl = Text(physical, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE_URL),
            PhysicalType = structural?.StructuralAssetClass.ToString() ?? string.Empty,
            PhysicalTypeLabel = structural is null ? string.Empty : MaterialAssetLabels.PhysicalClass(structural.StructuralAssetClass),
            PhysicalBehavior = structural?.Behavior.ToString() ?? string.Empty,
            PhysicalBehaviorLabel = structural is null ? string.Empty : MaterialAssetLabels.Behavior(structural.Behavior),
            HasMechanicalProperties = physical?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD) is not null
                || physical?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD1) is not null,
            PhysicalDensity = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_STRUCTURAL_DENSITY, UnitTypeId.KilogramsPerCubicMeter),
            PhysicalThermalExpansionCoeff = Phys(structural?.Behavior is StructuralBehavior.Isotropic ? BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF : BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF1, UnitTypeId.InverseDegreesCelsius),
            PhysicalThermalExpansionCoeffY = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF2, UnitTypeId.InverseDegreesCelsius),
            PhysicalThermalExpansionCoeffZ = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF3, UnitTypeId.InverseDegreesCelsius),
            YoungModulus = Phys(structural?.Behavior is StructuralBehavior.Isotropic ? BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD : BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD1, mpa),
            YoungModulusY = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD2, mpa),
            YoungModulusZ = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD3, mpa),
            PoissonRatio = Phys(structural?.Behavior is StructuralBehavior.Isotropic ? BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD : BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD1, null),
            PoissonRatioY = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD2, null),
            PoissonRatioZ = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD3, null),
            ShearModulus = Phys(structural?.Behavior is StructuralBehavior.Isotropic ? BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD : BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD1, mpa),
            ShearModulusY = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD2, mpa),
            ShearModulusZ = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD3, mpa),
            YieldStrength = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS, mpa),
            TensileStrength = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH, mpa),
            ThermallyTreated = physical?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_THERMALLY_TREATED)?.AsInteger() == 1,
            WoodSpecies = Text(physical, BuiltInParameter.PHY_MATERIAL_PARAM_SPECIES),
            WoodGrade = Text(physical, BuiltInParameter.PHY_MATERIAL_PARAM_GRADE),
            WoodBending = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_BENDING, mpa),
            WoodCompressionParallel = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSION_PARALLEL, mpa),
            WoodCompressionPerpendicular = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSION_PERPENDICULAR, mpa),
            WoodShearParallel = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_PARALLEL, mpa),
            WoodTensionParallel = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_TENSION_PARALLEL, mpa),
            WoodTensionPerpendicular = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_TENSION_PERPENDICULAR, mpa),
            WoodAverageModulus = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_AVERAGE_MODULUS, mpa),
            ConcreteCompression = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION, mpa),
            ConcreteShearStrengthReduction = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_STRENGTH_REDUCTION, null),
            ConcreteBendingReinforcement = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_BENDING_REINFORCEMENT, mpa),
            ConcreteShearReinforcement = Phys(BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_SHEAR_REINFORCEMENT, mpa),
            ConcreteLightweight = physical?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_LIGHT_WEIGHT)?.AsInteger() == 1,

            HasThermalAsset = thermal is not null,
            ThermalName = thermalAsset?.Name ?? string.Empty,
            ThermalDescription = Text(thermal, BuiltInParameter.PROPERTY_SET_DESCRIPTION),
            ThermalKeywords = KeywordsFormatter.ToDisplay(thermal is null ? string.Empty : FindKeywordsParameter(thermal)?.AsString() ?? string.Empty),
            HasThermalKeywords = thermal is not null && FindKeywordsParameter(thermal) is not null,
            ThermalSubclass = Text(thermal, BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS),
            HasThermalSubclass = thermal?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS) is not null,
            ThermalSource = Text(thermal, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE),
            ThermalSourceUrl = Text(thermal, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE_URL),
            ThermalType = thermalAsset?.ThermalMaterialType.ToString() ?? string.Empty,
            ThermalTypeLabel = thermalAsset is null ? string.Empty : MaterialAssetLabels.ThermalType(thermalAsset.ThermalMaterialType),
            ThermalConductivity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_THERMAL_CONDUCTIVITY, UnitTypeId.WattsPerMeterKelvin),
            SpecificHeat = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_SPECIFIC_HEAT, UnitTypeId.JoulesPerGramDegreeCelsius),
            ThermalDensity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_STRUCTURAL_DENSITY, UnitTypeId.KilogramsPerCubicMeter),
            Emissivity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_EMISSIVITY, null),
            GasViscosity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_GAS_VISCOSITY, UnitTypeId.PascalSeconds),
            Compressibility = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSIBILITY, null),
            TransmitsLight = thermal?.get_Parameter(BuiltInParameter.PHY_MATERIAL_PARAM_TRANSMITS_LIGHT)?.AsInteger() == 1,
            Permeability = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_PERMEABILITY, UnitTypeId.NanogramsPerPascalSecondSquareMeter),
            Porosity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_POROSITY, null),
            Reflectivity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_REFLECTIVITY, null),
            ElectricalResistivity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_ELECTRICAL_RESISTIVITY, UnitTypeId.OhmMeters),
            LiquidViscosity = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_LIQUID_VISCOSITY, UnitTypeId.PascalSeconds),
            VaporPressure = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_VAPOR_PRESSURE, UnitTypeId.Pascals),
            SpecificHeatOfVaporization = Therm(BuiltInParameter.PHY_MATERIAL_PARAM_SPECIFIC_HEAT_OF_VAPORIZATION, UnitTypeId.JoulesPerGram),

            // Parameters that are not built in are the material's own (project or shared) parameters.
            CustomParameters = m.Parameters.Cast<Parameter>()
                .Where(p => p.Definition is InternalDefinition { BuiltInParameter: BuiltInParameter.INVALID })
                .OrderBy(p => p.Definition.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new NameValuePair(p.Definition.Name, p.AsValueString() ?? p.AsString() ?? string.Empty))
                .ToList(),
        };
    }

    /// <summary>
    /// Builds the list row, a subset of the detail fields: identity, shading colours and the
    /// appearance colour and image.
    /// </summary>
    private static MaterialInfoModel ToInfo(Document doc, Material m)
    {
        // This read happens for every row, so listing all materials reads every appearance asset.
        // The schema detection within it is cached per asset id.
        var appearance = ReadAppearance(doc, m);
        // The row keeps only the fields the list shows. Everything else comes from
        // GetMaterialDetail when one material is opened.
        return new MaterialInfoModel
        {
            MaterialId = m.Id.Value,
            Name = m.Name,
            ColorR = m.Color.Red, ColorG = m.Color.Green, ColorB = m.Color.Blue,
            MaterialClass = m.MaterialClass ?? string.Empty,
            UseRenderAppearance = m.UseRenderAppearanceForShading,
            Transparency = m.Transparency,
            Shininess = m.Shininess,
            Smoothness = m.Smoothness,
            AppearGenericColorR = appearance.R, AppearGenericColorG = appearance.G, AppearGenericColorB = appearance.B,
            AppearGenericImagePath = appearance.ImagePath,
        };
    }

    /// <summary>
    /// Reads a built-in parameter as display text. String parameters are taken raw; other storage
    /// types go through AsValueString, which formats them in the document's units.
    /// </summary>
    private static string Text(Element? element, BuiltInParameter bip)
    {
        // The element may be null for an absent asset, and get_Parameter may find nothing. Both
        // cases end in an empty string.
        Parameter? p = element?.get_Parameter(bip);
        if (p is null) return string.Empty;
        // AsString or AsValueString can return null, which is turned into an empty string here.
        return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? string.Empty;
    }

    /// <summary>A numeric asset parameter in the unit the panel shows it in (stored as is without a unit); 0 when absent.</summary>
    private static double Number(Element? element, BuiltInParameter bip, ForgeTypeId? unit)
    {
        // A null asset element or a missing parameter falls through to 0.
        Parameter? p = element?.get_Parameter(bip);
        // Parameters not stored as double, such as integer flags, also give 0 rather than a cast
        // value.
        if (p is null || p.StorageType != StorageType.Double) return 0.0;
        // With a unit, the stored internal value is converted by ConvertFromInternalUnits, for
        // example a modulus into megapascals. Without one, the raw value is returned, which suits
        // unitless ratios.
        return unit is null ? p.AsDouble() : UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unit);
    }

    /// <summary>
    /// -1 marks "no pattern" so the panel can tell it from a real id.
    /// </summary>
    private static long PatternId(ElementId id) => id == ElementId.InvalidElementId ? -1L : id.Value;

    /// <summary>
    /// An invalid id, or one whose element is gone, gives an empty name.
    /// </summary>
    private static string PatternName(Document doc, ElementId id) =>
        id == ElementId.InvalidElementId ? string.Empty : doc.GetElement(id)?.Name ?? string.Empty;

    /// <summary>
    /// Loads the rendering asset behind the material and picks the schema that describes its
    /// properties.
    /// </summary>
    private static Appearance ReadAppearance(Document doc, Material m)
    {
        // Without an appearance asset, the result has an empty name, no properties and the Raw
        // schema. Every Appearance lookup then returns its fallback, for example 128 for each
        // colour channel.
        if (doc.GetElement(m.AppearanceAssetId) is not AppearanceAssetElement element)
            return new Appearance(string.Empty, new Dictionary<string, AssetProperty>(StringComparer.OrdinalIgnoreCase), AppearanceSchemaRegistry.Raw);
        // GetRenderingAsset is read here and never modified.
        Asset asset = element.GetRenderingAsset();
        // Names are compared case-insensitively, so every later Find ignores case as well.
        var props = new Dictionary<string, AssetProperty>(StringComparer.OrdinalIgnoreCase);
        // If two properties differ only in case, the later one overwrites the earlier.
        for (int i = 0; i < asset.Size; i++)
            props[asset[i].Name] = asset[i];
        // Detection runs only the first time an asset id is seen; later reads reuse the cached
        // schema. When detection finds nothing, Raw is used. GetOrAdd may run the factory more
        // than once under concurrency, but only one result is stored.
        SchemaDefinition schema = SchemaByAssetId.GetOrAdd(element.Id.Value, _ => AppearanceSchemaDetector.Detect(props) ?? AppearanceSchemaRegistry.Raw);
        // The schema is passed on so Values can lay out its sections.
        return new Appearance(element.Name, props, schema);
    }

    /// <summary>What the panel shows of an appearance asset.</summary>
    private sealed class Appearance
    {
        /// <summary>
        /// The asset's properties by name, shared by every lookup of this instance.
        /// </summary>
        private readonly Dictionary<string, AssetProperty> _props;
        /// <summary>
        /// The name of the colour property used for R, G, B and ImagePath. Null when none was
        /// chosen.
        /// </summary>
        private readonly string? _diffuseName;

        /// <summary>
        /// Built only by ReadAppearance, once per material read.
        /// </summary>
        public Appearance(string name, Dictionary<string, AssetProperty> props, SchemaDefinition schema)
        {
            Name = name;
            _props = props;
            Schema = schema;
            // The tag is the BaseSchema string property, or empty when it is missing or not a
            // string.
            string tag = props.TryGetValue("BaseSchema", out var baseSchema) && baseSchema is AssetPropertyString s ? s.Value : string.Empty;
            // The choice is made from the names of all four-component colour properties plus the
            // tag. A null result makes R, G and B fall back to 128 and ImagePath empty.
            _diffuseName = AppearanceSchemaRegistry.ChooseDiffusePropertyName(
                props.Values.OfType<AssetPropertyDoubleArray4d>().Select(p => p.Name).ToList(), tag);
        }

        /// <summary>
        /// The asset element's name; empty when the material has no appearance asset.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Either the detected schema or Raw; never null.
        /// </summary>
        public SchemaDefinition Schema { get; }

        /// <summary>
        /// Falls back to 128 when no diffuse colour is found.
        /// </summary>
        public byte R => Channel(_diffuseName, 0, 128);

        /// <summary>
        /// Same rule as R, for the second channel.
        /// </summary>
        public byte G => Channel(_diffuseName, 1, 128);

        /// <summary>
        /// Same rule as R, for the third channel.
        /// </summary>
        public byte B => Channel(_diffuseName, 2, 128);

        /// <summary>
        /// True only for a boolean property holding true. A missing property or one of another type
        /// gives false.
        /// </summary>
        public bool IsMetal => Find("generic_is_metal") is AssetPropertyBoolean { Value: true };

        /// <summary>
        /// The texture path comes from the same property that gives the diffuse colour.
        /// </summary>
        public string ImagePath => _diffuseName is null ? string.Empty : TexturePath(Find(_diffuseName));

        /// <summary>
        /// A property of another type also gives the fallback, not an exception.
        /// </summary>
        public double Double(string name, double fallback) => Find(name) is AssetPropertyDouble d ? d.Value : fallback;

        /// <summary>
        /// A null string value becomes empty.
        /// </summary>
        public string String(string name) => Find(name) is AssetPropertyString s ? s.Value ?? string.Empty : string.Empty;

        /// <summary>A colour channel as 0–255, e.g. 0.5 gives 128.</summary>
        public byte Channel(string? name, int index, byte fallback) =>
            name is not null && Find(name) is AssetPropertyDoubleArray4d c && c.GetValueAsDoubles() is { Count: > 2 } values
                ? (byte)Math.Round(Math.Clamp(values[index], 0.0, 1.0) * 255)
                : fallback;

        /// <summary>The values of the schema's rows, with each switchable section's enabled flag as a row of order -1.</summary>
        public IReadOnlyList<AppearancePropertyValue> Values =>
            Schema.Sections.SelectMany(section =>
            {
                // ValueOf returns null for properties that are absent or whose type doesn't match
                // the row's kind. OfType drops those, so a section lists only rows the asset
                // actually has.
                var values = section.Properties.Select(d => ValueOf(d, Find(d.RevitPropertyName))).OfType<AppearancePropertyValue>().ToList();
                // The flag row is added only when the asset holds that boolean. Sections without
                // an enabled property get none.
                if (section.EnabledPropertyName is { } enabledName && Find(enabledName) is AssetPropertyBoolean enabled)
                {
                    // Order -1 puts the flag before the section's own rows. The header is passed
                    // as a delegate, as the descriptors expect.
                    var flag = new SchemaPropertyDescriptor(enabledName, () => section.Header, AppearancePropertyKind.Boolean, section.Section, -1);
                    // Inserting at 0 also keeps it first in the list before any ordering.
                    values.Insert(0, new AppearancePropertyValue(flag, BoolValue: enabled.Value));
                }
                // Sections can come back empty when the asset has none of their properties.
                return values;
            }).ToList();

        /// <summary>
        /// Ordinal sorting is case-sensitive, so uppercase names come before lowercase ones.
        /// </summary>
        public IReadOnlyList<NameValuePair> Raw =>
            _props.Values.OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new NameValuePair(p.Name, Describe(p))).ToList();

        /// <summary>
        /// Null when the name is absent. Every typed getter above treats null as "use the
        /// fallback".
        /// </summary>
        private AssetProperty? Find(string name) => _props.TryGetValue(name, out var p) ? p : null;

        /// <summary>
        /// Each row kind accepts only its own property type. A Color4 row needs at least three
        /// components; any other mismatch gives null.
        /// </summary>
        private static AppearancePropertyValue? ValueOf(SchemaPropertyDescriptor d, AssetProperty? p) => d.Kind switch
        {
            AppearancePropertyKind.Double when p is AssetPropertyDouble v => new AppearancePropertyValue(d, NumberValue: v.Value),
            AppearancePropertyKind.Boolean when p is AssetPropertyBoolean v => new AppearancePropertyValue(d, BoolValue: v.Value),
            AppearancePropertyKind.Integer when p is AssetPropertyInteger v => new AppearancePropertyValue(d, IntValue: v.Value),
            AppearancePropertyKind.Color4 when p is AssetPropertyDoubleArray4d v && v.GetValueAsDoubles() is { Count: > 2 } c =>
                new AppearancePropertyValue(d, ColorR: ToByte(c[0]), ColorG: ToByte(c[1]), ColorB: ToByte(c[2])),
            AppearancePropertyKind.Texture when p is not null => new AppearancePropertyValue(d, TextureImagePath: TexturePath(p)),
            _ => null,
        };

        /// <summary>
        /// Same mapping as Channel: 1.2 clamps to 1.0 and gives 255, and -0.1 gives 0.
        /// </summary>
        private static byte ToByte(double channel) => (byte)Math.Round(Math.Clamp(channel, 0.0, 1.0) * 255);

        /// <summary>The bitmap file of the texture connected to a property; empty when none is.</summary>
        private static string TexturePath(AssetProperty? p) =>
            p?.GetSingleConnectedAsset()?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString bitmap ? bitmap.Value ?? string.Empty : string.Empty;

        /// <summary>
        /// The invariant culture keeps a decimal point whatever the user's locale. G6 turns
        /// 0.123456789 into "0.123457", and a colour prints as its four components joined by
        /// spaces, each to four significant digits. Property types not listed give an empty string.
        /// </summary>
        private static string Describe(AssetProperty p) => p switch
        {
            AssetPropertyString s => s.Value ?? string.Empty,
            AssetPropertyBoolean b => b.Value.ToString(),
            AssetPropertyInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
            AssetPropertyDouble d => d.Value.ToString("G6", CultureInfo.InvariantCulture),
            AssetPropertyDoubleArray4d c => string.Join(" ", c.GetValueAsDoubles().Select(v => v.ToString("G4", CultureInfo.InvariantCulture))),
            _ => string.Empty,
        };
    }
}
