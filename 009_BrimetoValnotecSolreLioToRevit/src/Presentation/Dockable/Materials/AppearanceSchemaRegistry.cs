/*
 * Describes the appearance layouts that the materials panel can show, and picks one of them for a
 * given asset. Each public SchemaDefinition groups SchemaPropertyDescriptor rows into sections.
 * Headers, labels and enum labels are lambdas, so UiStrings is read each time a factory runs, not
 * once when the type initializes. An asset is matched by its schema tag through
 * ResolveBySchemaTag, or by its property names through ResolveByAvailableKeys, which walks
 * AllInProbeOrder and falls back to Raw. ChooseDiffusePropertyName reuses these tables, plus three
 * private name lists, to pick one colour property from a set of Color4 names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    /// <summary>
    /// Static fields initialize from top to bottom. Each schema must therefore sit above any field
    /// that lists it, or that field would capture null. TextureSection and TintSection read no
    /// fields, so the initializers can call them at any point.
    /// </summary>
    public static class AppearanceSchemaRegistry
    {
        /// <summary>
        /// ResolveBySchemaTag has no case for Generic, so it is reached only when
        /// ResolveByAvailableKeys finds "generic_diffuse". It is the only schema whose rows pass
        /// ZeroedWhenSectionDisabled: true: both reflectivity rows, the transparency amount and the
        /// bump amount. Yet every one of its sections leaves EnabledPropertyName null.
        /// </summary>
        public static readonly SchemaDefinition Generic = new SchemaDefinition
        {
            SchemaId = "Generic",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaGeneric,
            ProbeSignatureNames = new[] { "generic_diffuse" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // The integer after the section argument counts up from 0 within each section.
                    // These percentage rows pair the numbers 0 and 100 with DisplayScale 100.0.
                    // The string argument after them is null or another property name: the
                    // transparency amount names itself, and the bump amount names
                    // "generic_bump_map", which has no row of its own here.
                    Section = AppearanceSection.Reflectivity,
                    HeaderFactory = () => UiStrings.AppearanceSectionReflectivity,
                    EnabledPropertyName = null,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("generic_reflectivity_at_0deg",  () => UiStrings.AppearancePropDirect,    AppearancePropertyKind.Double, AppearanceSection.Reflectivity, 0, 0, 100, null, ZeroedWhenSectionDisabled: true,  DisplayScale: 100.0),
                        new SchemaPropertyDescriptor("generic_reflectivity_at_90deg", () => UiStrings.AppearancePropOblique,   AppearancePropertyKind.Double, AppearanceSection.Reflectivity, 1, 0, 100, null, ZeroedWhenSectionDisabled: true,  DisplayScale: 100.0)
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Transparency,
                    HeaderFactory = () => UiStrings.AppearanceSectionTransparency,
                    EnabledPropertyName = null,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("generic_transparency",                () => UiStrings.AppearancePropAmount,       AppearancePropertyKind.Double, AppearanceSection.Transparency, 0, 0, 100, "generic_transparency", ZeroedWhenSectionDisabled: true,  DisplayScale: 100.0),
                        new SchemaPropertyDescriptor("generic_transparency_image_fade",     () => UiStrings.AppearancePropImageFade,    AppearancePropertyKind.Double, AppearanceSection.Transparency, 1, 0, 100, null,                   ZeroedWhenSectionDisabled: false, DisplayScale: 100.0),
                        new SchemaPropertyDescriptor("generic_refraction_translucency_weight",() => UiStrings.AppearancePropTranslucency, AppearancePropertyKind.Double, AppearanceSection.Transparency, 2, 0, 100, null,                   ZeroedWhenSectionDisabled: false, DisplayScale: 100.0)
                    }
                },
                TextureSection(AppearanceSection.Cutouts, () => UiStrings.AppearanceSectionCutouts, "generic_cutout_opacity"),
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Bump,
                    HeaderFactory = () => UiStrings.AppearanceSectionBump,
                    EnabledPropertyName = null,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("generic_bump_amount", () => UiStrings.AppearancePropAmount, AppearancePropertyKind.Double, AppearanceSection.Bump, 0, 0, 100, "generic_bump_map", ZeroedWhenSectionDisabled: true, DisplayScale: 100.0)
                    }
                },
                TintSection()
            }
        };

        /// <summary>
        /// Reached by the tag "PrismOpaqueSchema" or the key "opaque_albedo". Its Translucency and
        /// SelfIllumination sections name toggle properties, "opaque_translucency" and
        /// "opaque_emission". Apart from the tint sections, they are the only sections that do.
        /// opaque_mfp scales by the millimetres-per-foot constant with an F3 format, rather than by
        /// 1.0 or 100.0.
        /// </summary>
        public static readonly SchemaDefinition AdvancedOpaque = new SchemaDefinition
        {
            SchemaId = "AdvancedOpaque",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaOpaqueAdvanced,
            ProbeSignatureNames = new[] { "opaque_albedo" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // Surface sections set ShowEnabledCheckbox to false explicitly. Sections built
                    // by TextureSection, and the Generic sections, leave it at whatever default
                    // SchemaSectionDefinition gives.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionSurface,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("opaque_albedo",     () => UiStrings.AppearancePropColor,      AppearancePropertyKind.Color4, AppearanceSection.Surface, 0, 0, 100, "opaque_albedo", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("opaque_f0",         () => UiStrings.AppearancePropReflectance,AppearancePropertyKind.Double,  AppearanceSection.Surface, 1, 0, 1,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("surface_roughness", () => UiStrings.AppearancePropRoughness,  AppearancePropertyKind.Double,  AppearanceSection.Surface, 2, 0, 1,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Translucency,
                    HeaderFactory = () => UiStrings.AppearanceSectionTranslucency,
                    EnabledPropertyName = "opaque_translucency",
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("opaque_mfp",          () => UiStrings.AppearancePropDepth,  AppearancePropertyKind.Double, AppearanceSection.Translucency, 0, 0, 1000, null, ZeroedWhenSectionDisabled: false, DisplayScale: Domain.UnitConversion.MillimetresPerFoot, NumberFormat: "F3"),
                        new SchemaPropertyDescriptor("opaque_mfp_modifier", () => UiStrings.AppearancePropWeight, AppearancePropertyKind.Color4, AppearanceSection.Translucency, 1, 0, 100, "opaque_mfp_modifier", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.SelfIllumination,
                    HeaderFactory = () => UiStrings.AppearanceSectionEmissivity,
                    EnabledPropertyName = "opaque_emission",
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("opaque_luminance",          () => UiStrings.AppearancePropLuminance,     AppearancePropertyKind.Double, AppearanceSection.SelfIllumination, 0, 0, 10000, null,                    ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("opaque_luminance_modifier", () => UiStrings.AppearancePropFilterColor,   AppearancePropertyKind.Color4, AppearanceSection.SelfIllumination, 1, 0, 100, "opaque_luminance_modifier", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                    }
                },
                TextureSection(AppearanceSection.Bump,    () => UiStrings.AppearanceSectionReliefPatternBump, "surface_normal"),
                TextureSection(AppearanceSection.Cutouts, () => UiStrings.AppearanceSectionCutout,            "surface_cutout")
            }
        };

        /// <summary>
        /// Reached by the tag "PrismMetalSchema" or the key "metal_f0". Here the reflectance row is
        /// a Color4, whereas AdvancedOpaque's opaque_f0 is a Double using 0 and 1.
        /// surface_roughness uses the same name in the AdvancedOpaque, AdvancedMetal and
        /// AdvancedTransparent schemas but sits at index 2, 1 and 3 respectively.
        /// </summary>
        public static readonly SchemaDefinition AdvancedMetal = new SchemaDefinition
        {
            SchemaId = "AdvancedMetal",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaMetalAdvanced,
            ProbeSignatureNames = new[] { "metal_f0" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // Only two rows, so the texture sections below make up the rest. They use the
                    // same "surface_normal" and "surface_cutout" names as AdvancedOpaque and
                    // AdvancedTransparent.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionSurface,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("metal_f0",          () => UiStrings.AppearancePropReflectance, AppearancePropertyKind.Color4, AppearanceSection.Surface, 0, 0, 100, "metal_f0", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("surface_roughness", () => UiStrings.AppearancePropRoughness,   AppearancePropertyKind.Double,  AppearanceSection.Surface, 1, 0, 1,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                TextureSection(AppearanceSection.Bump,    () => UiStrings.AppearanceSectionReliefPatternBump, "surface_normal"),
                TextureSection(AppearanceSection.Cutouts, () => UiStrings.AppearanceSectionCutout,            "surface_cutout")
            }
        };

        /// <summary>
        /// No tag maps to Glazing, so it is chosen only when the keys contain
        /// "glazing_reflectance". "glazing_transmittance_color" appears in KnownDiffuseNames, but
        /// in this schema it is an Integer row with seven enum labels, not a Color4. Stage two of
        /// ChooseDiffusePropertyName never sees it anyway, because that stage only consults schemas
        /// resolved by tag.
        /// </summary>
        public static readonly SchemaDefinition Glazing = new SchemaDefinition
        {
            SchemaId = "Glazing",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaGlazing,
            ProbeSignatureNames = new[] { "glazing_reflectance" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // glazing_no_levels is the only Integer row whose numbers are 1 and 6 instead
                    // of 0 and 100. The enum rows rely purely on the order of their label arrays,
                    // so reordering a label list changes which text stands at each position.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionGlazing,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("glazing_transmittance_color", () => UiStrings.AppearancePropColor, AppearancePropertyKind.Integer, AppearanceSection.Surface, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumGlazingColorClear, UiStrings.AppearanceEnumGlazingColorGreen, UiStrings.AppearanceEnumGlazingColorGray, UiStrings.AppearanceEnumGlazingColorBlue, UiStrings.AppearanceEnumGlazingColorBluegreen, UiStrings.AppearanceEnumGlazingColorBronze, UiStrings.AppearanceEnumGlazingColorCustom }),
                        new SchemaPropertyDescriptor("glazing_reflectance",         () => UiStrings.AppearancePropReflectance, AppearancePropertyKind.Double,  AppearanceSection.Surface, 1, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 100.0),
                        new SchemaPropertyDescriptor("glazing_no_levels",           () => UiStrings.AppearancePropGlazingSheetsOfGlass, AppearancePropertyKind.Integer, AppearanceSection.Surface, 2, 1, 6, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0")
                    }
                },
                TintSection()
            }
        };

        /// <summary>
        /// Reached by the tag "WallPaintSchema" or the key "wallpaint_color". Both Integer rows get
        /// their labels from EnumLabelsFactory: six finish labels and three application labels.
        /// Each call builds a fresh array from current UiStrings text.
        /// </summary>
        public static readonly SchemaDefinition WallPaint = new SchemaDefinition
        {
            SchemaId = "WallPaint",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaWallPaint,
            ProbeSignatureNames = new[] { "wallpaint_color" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // wallpaint_color is Color4 and also appears in KnownDiffuseNames.
                    // common_Tint_color from TintSection is this schema's other Color4 row, and
                    // stage two can reach it.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionWallPaint,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("wallpaint_color",       () => UiStrings.AppearancePropColor,       AppearancePropertyKind.Color4,  AppearanceSection.Surface, 0, 0, 100, "wallpaint_color", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("wallpaint_finish",      () => UiStrings.AppearancePropFinish,      AppearancePropertyKind.Integer, AppearanceSection.Surface, 1, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumWallPaintFinishFlat, UiStrings.AppearanceEnumWallPaintFinishEggshell, UiStrings.AppearanceEnumWallPaintFinishPlatinum, UiStrings.AppearanceEnumWallPaintFinishPearl, UiStrings.AppearanceEnumWallPaintFinishSemigloss, UiStrings.AppearanceEnumWallPaintFinishGloss }),
                        new SchemaPropertyDescriptor("wallpaint_application", () => UiStrings.AppearancePropApplication,    AppearancePropertyKind.Integer, AppearanceSection.Surface, 2, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumWallPaintApplicationRoller, UiStrings.AppearanceEnumWallPaintApplicationBrush, UiStrings.AppearanceEnumWallPaintApplicationSpray })
                    }
                },
                TintSection()
            }
        };

        /// <summary>
        /// Reached by the tag "PrismTransparentSchema" or the key "transparent_ior". The IOR row
        /// uses the numbers 1 and 3. transparent_distance, like opaque_mfp, scales by the
        /// millimetres-per-foot constant with an F3 format.
        /// </summary>
        public static readonly SchemaDefinition AdvancedTransparent = new SchemaDefinition
        {
            SchemaId = "AdvancedTransparent",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaTransparentAdvanced,
            ProbeSignatureNames = new[] { "transparent_ior" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // Four rows, indices 0 to 3. transparent_color is the only Color4 here, and it
                    // also heads KnownDiffuseNames' sixth entry.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionSurface,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("transparent_color",     () => UiStrings.AppearancePropColor,     AppearancePropertyKind.Color4, AppearanceSection.Surface, 0, 0, 100, "transparent_color", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("transparent_ior",       () => UiStrings.AppearancePropIor,       AppearancePropertyKind.Double, AppearanceSection.Surface, 1, 1, 3,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("transparent_distance",  () => UiStrings.AppearancePropDistance,  AppearancePropertyKind.Double, AppearanceSection.Surface, 2, 0, 1000, null, ZeroedWhenSectionDisabled: false, DisplayScale: Domain.UnitConversion.MillimetresPerFoot, NumberFormat: "F3"),
                        new SchemaPropertyDescriptor("surface_roughness",     () => UiStrings.AppearancePropRoughness, AppearancePropertyKind.Double, AppearanceSection.Surface, 3, 0, 1,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                TextureSection(AppearanceSection.Bump,    () => UiStrings.AppearanceSectionReliefPatternBump, "surface_normal"),
                TextureSection(AppearanceSection.Cutouts, () => UiStrings.AppearanceSectionCutout,            "surface_cutout")
            }
        };

        /// <summary>
        /// Reached by the tag "HardwoodSchema" or the key "hardwood_color". That key is a Texture
        /// row labelled with MaterialsImageRowLabel, so ChooseDiffusePropertyName's stage two skips
        /// it. The relief and tint sections are written out inline. The tint section repeats what
        /// TintSection builds, so editing TintSection does not change it.
        /// hardwood_imperfections_amount spans -10 to 10, the only negative lower number in the
        /// registry.
        /// </summary>
        public static readonly SchemaDefinition Hardwood = new SchemaDefinition
        {
            SchemaId = "Hardwood",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaHardwood,
            ProbeSignatureNames = new[] { "hardwood_color" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // Three rows. Two of them are Integer enums whose label arrays hold four and
                    // two entries.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionHardwood,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("hardwood_color",       () => UiStrings.MaterialsImageRowLabel,          AppearancePropertyKind.Texture,  AppearanceSection.Surface, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("hardwood_finish",      () => UiStrings.AppearancePropFinish,             AppearancePropertyKind.Integer, AppearanceSection.Surface, 1, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumHardwoodFinishGloss, UiStrings.AppearanceEnumHardwoodFinishSemigloss, UiStrings.AppearanceEnumHardwoodFinishSatin, UiStrings.AppearanceEnumHardwoodFinishUnfinished }),
                        new SchemaPropertyDescriptor("hardwood_application", () => UiStrings.AppearancePropHardwoodUsedFor,       AppearancePropertyKind.Integer, AppearanceSection.Surface, 2, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumHardwoodUsedForFlooring, UiStrings.AppearanceEnumHardwoodUsedForFurniture })
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Bump,
                    HeaderFactory = () => UiStrings.AppearanceSectionReliefPattern,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("hardwood_imperfections",        () => UiStrings.AppearancePropHardwoodImperfections, AppearancePropertyKind.Integer, AppearanceSection.Bump, 0, 0,    100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumHardwoodImperfectionsNone, UiStrings.AppearanceEnumHardwoodImperfectionsAutomatic, UiStrings.AppearanceEnumHardwoodImperfectionsCustom }),
                        new SchemaPropertyDescriptor("hardwood_imperfections_amount", () => UiStrings.AppearancePropAmount,               AppearancePropertyKind.Double,  AppearanceSection.Bump, 1, -10,  10, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Tint,
                    HeaderFactory = () => UiStrings.AppearanceSectionTint,
                    EnabledPropertyName = "common_Tint_toggle",
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("common_Tint_color", () => UiStrings.AppearancePropTintColor, AppearancePropertyKind.Color4, AppearanceSection.Tint, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                    }
                }
            }
        };

        /// <summary>
        /// Reached by the tag "MetalSchema" or the key "metal_finish". AdvancedMetal comes before
        /// Metal in AllInProbeOrder, so keys holding both "metal_f0" and "metal_finish" resolve to
        /// AdvancedMetal. The Cutouts section here holds perforation rows instead of a texture.
        /// Both perforation size rows start at 0.0001 rather than 0.
        /// </summary>
        public static readonly SchemaDefinition Metal = new SchemaDefinition
        {
            SchemaId = "Metal",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaMetal,
            ProbeSignatureNames = new[] { "metal_finish" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // metal_color is Color4 and appears in KnownDiffuseNames after metal_f0. A set
                    // holding both names therefore yields "metal_f0" in stage one.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionMetal,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("metal_color",    () => UiStrings.AppearancePropColor,    AppearancePropertyKind.Color4,  AppearanceSection.Surface, 0, 0, 100, "metal_color", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("metal_finish",   () => UiStrings.AppearancePropFinish,   AppearancePropertyKind.Integer, AppearanceSection.Surface, 1, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumMetalFinishPolished, UiStrings.AppearanceEnumMetalFinishSemiPolished, UiStrings.AppearanceEnumMetalFinishSatin, UiStrings.AppearanceEnumMetalFinishBrushed }),
                        new SchemaPropertyDescriptor("metal_patina",   () => UiStrings.AppearancePropMetalPatina,      AppearancePropertyKind.Double,  AppearanceSection.Surface, 2, 0, 1,   null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Bump,
                    HeaderFactory = () => UiStrings.AppearanceSectionReliefPattern,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("metal_pattern",        () => UiStrings.AppearancePropMetalPattern,         AppearancePropertyKind.Integer, AppearanceSection.Bump, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumMetalPatternNone, UiStrings.AppearanceEnumMetalPatternKnurl, UiStrings.AppearanceEnumMetalPatternDiamondPlate, UiStrings.AppearanceEnumMetalPatternCheckerPlate, UiStrings.AppearanceEnumMetalPatternCustom }),
                        new SchemaPropertyDescriptor("metal_pattern_height", () => UiStrings.AppearancePropAmount,                       AppearancePropertyKind.Double,  AppearanceSection.Bump, 1, 0, 2,  null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("metal_pattern_scale",  () => UiStrings.AppearancePropScale,                         AppearancePropertyKind.Double,  AppearanceSection.Bump, 2, 0, 10, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Cutouts,
                    HeaderFactory = () => UiStrings.AppearanceSectionPerforations,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("metal_perforations",        () => UiStrings.AppearancePropMetalPerforations,                AppearancePropertyKind.Integer, AppearanceSection.Cutouts, 0, 0,     100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F0",
                            EnumLabelsFactory: () => new[] { UiStrings.AppearanceEnumMetalPerforationsNone, UiStrings.AppearanceEnumMetalPerforationsCirclesStaggered, UiStrings.AppearanceEnumMetalPerforationsCirclesStraight, UiStrings.AppearanceEnumMetalPerforationsSquares, UiStrings.AppearanceEnumMetalPerforationsGrecian, UiStrings.AppearanceEnumMetalPerforationsCloverleaf, UiStrings.AppearanceEnumMetalPerforationsHexagon, UiStrings.AppearanceEnumMetalPerforationsCustom }),
                        new SchemaPropertyDescriptor("metal_perforations_size",   () => UiStrings.AppearancePropMetalPerforationsDiameterSize,    AppearancePropertyKind.Double,  AppearanceSection.Cutouts, 1, 0.0001,      2,  null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("metal_perforations_center", () => UiStrings.AppearancePropMetalPerforationsCenterSpacing,   AppearancePropertyKind.Double,  AppearanceSection.Cutouts, 2, 0.0001,      2,  null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                new SchemaSectionDefinition
                {
                    Section = AppearanceSection.Tint,
                    HeaderFactory = () => UiStrings.AppearanceSectionTint,
                    EnabledPropertyName = "common_Tint_toggle",
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("common_Tint_color", () => UiStrings.AppearancePropTintColor, AppearancePropertyKind.Color4, AppearanceSection.Tint, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                    }
                }
            }
        };

        /// <summary>
        /// Reached by the tag "PrismLayeredSchema" or the key "layered_diffuse". It has one Surface
        /// section of seven rows, indices 0 to 6, plus a single bump texture "layered_normal". It
        /// has no tint or cutout section.
        /// </summary>
        public static readonly SchemaDefinition PrismLayered = new SchemaDefinition
        {
            SchemaId = "PrismLayered",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaLayeredAdvanced,
            ProbeSignatureNames = new[] { "layered_diffuse" },
            Sections = new[]
            {
                new SchemaSectionDefinition
                {
                    // layered_diffuse and layered_bottom_f0 are the Color4 rows. Because
                    // layered_diffuse is in KnownDiffuseNames, stage two reaches layered_bottom_f0
                    // only when layered_diffuse is absent.
                    Section = AppearanceSection.Surface,
                    HeaderFactory = () => UiStrings.AppearanceSectionLayered,
                    EnabledPropertyName = null,
                    ShowEnabledCheckbox = false,
                    Properties = new[]
                    {
                        new SchemaPropertyDescriptor("layered_diffuse",          () => UiStrings.AppearancePropColor,                    AppearancePropertyKind.Color4, AppearanceSection.Surface, 0, 0, 100, "layered_diffuse", ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("layered_bottom_f0",        () => UiStrings.AppearancePropLayeredBaseColor,         AppearancePropertyKind.Color4, AppearanceSection.Surface, 1, 0, 100, null,             ZeroedWhenSectionDisabled: false, DisplayScale: 1.0),
                        new SchemaPropertyDescriptor("layered_f0",               () => UiStrings.AppearancePropLayeredClearcoatReflectance, AppearancePropertyKind.Double,  AppearanceSection.Surface, 2, 0, 1, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("layered_roughness",        () => UiStrings.AppearancePropRoughness,                AppearancePropertyKind.Double,  AppearanceSection.Surface, 3, 0, 1, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("layered_fraction",         () => UiStrings.AppearancePropLayeredFraction,          AppearancePropertyKind.Double,  AppearanceSection.Surface, 4, 0, 1, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("layered_anisotropy",       () => UiStrings.AppearancePropLayeredAnisotropy,        AppearancePropertyKind.Double,  AppearanceSection.Surface, 5, 0, 1, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2"),
                        new SchemaPropertyDescriptor("layered_rotation",         () => UiStrings.AppearancePropLayeredRotation,          AppearancePropertyKind.Double,  AppearanceSection.Surface, 6, 0, 1, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0, NumberFormat: "F2")
                    }
                },
                TextureSection(AppearanceSection.Bump, () => UiStrings.AppearanceSectionReliefPatternBump, "layered_normal")
            }
        };

        /// <summary>
        /// Raw is what ResolveByAvailableKeys returns when no signature matches. It has no
        /// signatures and no sections, and it is absent from AllInProbeOrder, so probing never
        /// selects it directly. ResolveBySchemaTag never returns it. Callers can recognise it by
        /// reference or by SchemaId "Raw".
        /// </summary>
        public static readonly SchemaDefinition Raw = new SchemaDefinition
        {
            SchemaId = "Raw",
            DisplayNameFactory = () => UiStrings.AppearanceSchemaUnrecognized,
            ProbeSignatureNames = Array.Empty<string>(),
            Sections = Array.Empty<SchemaSectionDefinition>()
        };

        /// <summary>
        /// List order decides the result when keys fit more than one schema, and it differs from
        /// declaration order. For example, WallPaint and AdvancedTransparent are probed before
        /// AdvancedMetal. Keys containing both "generic_diffuse" and "opaque_albedo" resolve to
        /// Generic. The list must stay below the schema fields, because they are read when this
        /// field initializes.
        /// </summary>
        public static readonly IReadOnlyList<SchemaDefinition> AllInProbeOrder = new SchemaDefinition[]
        {
            Generic,
            AdvancedOpaque,
            WallPaint,
            AdvancedTransparent,
            AdvancedMetal,
            Glazing,
            Hardwood,
            Metal,
            PrismLayered
        };

        /// <summary>
        /// Stage one of ChooseDiffusePropertyName takes the first entry present, in this order.
        /// This first-match order matters whenever a set holds several of these names. The lookup
        /// ignores case because of the set built there.
        /// </summary>
        private static readonly string[] KnownDiffuseNames = new[]
        {
            "generic_diffuse",
            "opaque_albedo",
            "wood_early_color",
            "metal_f0",
            "wallpaint_color",
            "transparent_color",
            "glazing_transmittance_color",
            "metal_color",
            "layered_diffuse"
        };

        /// <summary>
        /// These markers are used only in the suffix stage. They match anywhere in a name, ignoring
        /// case. "surface_albedo" therefore rejects that name even though it ends with "_albedo".
        /// </summary>
        private static readonly string[] NonDiffuseNameMarkers = new[]
        {
            "surface_albedo", "specular", "emission", "self_illum", "cutout", "bump"
        };

        /// <summary>
        /// Suffixes are tried in this order. Any acceptable "_color" name beats every "_albedo" or
        /// "_diffuse" name, whatever their lengths.
        /// </summary>
        private static readonly string[] DiffuseNameSuffixes = new[]
        {
            "_color", "_albedo", "_diffuse"
        };

        /// <summary>
        /// Matching is exact and case-sensitive, because a C# string switch compares ordinally.
        /// Null, empty and unknown tags all return null rather than Raw, so callers need their own
        /// fallback, such as ResolveByAvailableKeys.
        /// </summary>
        public static SchemaDefinition ResolveBySchemaTag(string baseSchemaValue)
        {
            if (string.IsNullOrEmpty(baseSchemaValue))
            {
                return null;
            }

            // Seven tags are recognised. Generic and Glazing have none. "prismopaqueschema" falls
            // to default and yields null.
            switch (baseSchemaValue)
            {
                case "PrismOpaqueSchema": return AdvancedOpaque;
                case "WallPaintSchema": return WallPaint;
                case "PrismTransparentSchema": return AdvancedTransparent;
                case "PrismMetalSchema": return AdvancedMetal;
                case "HardwoodSchema": return Hardwood;
                case "MetalSchema": return Metal;
                case "PrismLayeredSchema": return PrismLayered;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the first schema in AllInProbeOrder that has any signature in availableKeys.
        /// Otherwise it returns Raw, so the result is never null. An empty collection gives Raw. A
        /// null collection throws ArgumentNullException at the first LINQ Contains call, because
        /// Generic has a signature.
        /// </summary>
        public static SchemaDefinition ResolveByAvailableKeys(IReadOnlyCollection<string> availableKeys)
        {
            foreach (var schema in AllInProbeOrder)
            {
                foreach (var sig in schema.ProbeSignatureNames)
                {
                    // LINQ Contains defers to the collection's own Contains when it implements
                    // ICollection<string>, for example a HashSet with its own comparer. Otherwise
                    // it uses default string equality. Case handling is therefore decided by the
                    // caller's collection.
                    if (availableKeys.Contains(sig))
                    {
                        return schema;
                    }
                }
            }

            return Raw;
        }

        /// <summary>
        /// Picks one name in three stages, and each stage runs only if the one before found
        /// nothing: KnownDiffuseNames, then the Color4 rows of the schema named by schemaTag, then
        /// a suffix heuristic. The first two stages return the table's spelling, while the third
        /// returns the caller's string. If every stage fails, including on empty input, the result
        /// is null.
        /// </summary>
        public static string ChooseDiffusePropertyName(IReadOnlyCollection<string> colour4Names, string schemaTag)
        {
            // Stages one and two look names up in this case-insensitive set. For example, input
            // "Generic_Diffuse" returns "generic_diffuse". A null colour4Names throws
            // ArgumentNullException here from the HashSet constructor.
            var keys = new HashSet<string>(colour4Names, StringComparer.OrdinalIgnoreCase);

            foreach (var known in KnownDiffuseNames)
            {
                if (keys.Contains(known))
                {
                    return known;
                }
            }

            // A null or unrecognised tag makes ResolveBySchemaTag return null, so stage two is
            // skipped. Generic and Glazing are never consulted here.
            var schema = ResolveBySchemaTag(schemaTag);
            if (schema != null)
            {
                // Sections and rows are visited in declared order, and the first Color4 present
                // wins. Take tag "PrismOpaqueSchema" with names {"opaque_luminance_modifier",
                // "opaque_mfp_modifier"}. Stage one finds nothing and opaque_albedo is missing, so
                // the Translucency row "opaque_mfp_modifier" is returned before SelfIllumination
                // is reached.
                foreach (var section in schema.Sections)
                {
                    foreach (var descriptor in section.Properties)
                    {
                        // Rows of other kinds are ignored even when their names are present. For
                        // example, Hardwood's only Color4 row is common_Tint_color, so tag
                        // "HardwoodSchema" with that name returns it.
                        if (descriptor.Kind == AppearancePropertyKind.Color4 && keys.Contains(descriptor.RevitPropertyName))
                        {
                            return descriptor.RevitPropertyName;
                        }
                    }
                }
            }

            // The suffix stage reads colour4Names directly, not the set. Take {"emission_color",
            // "base_color", "my_albedo"}. emission_color is rejected by the "emission" marker.
            // base_color wins under "_color", even though my_albedo is shorter, because "_albedo"
            // is tried later.
            foreach (var suffix in DiffuseNameSuffixes)
            {
                // Within one suffix the shortest name wins. Ties then go to ordinal order, which
                // puts uppercase before lowercase: "B_color" beats "a_color". Sorting keeps the
                // choice the same however the caller ordered its collection.
                var candidate = colour4Names
                    .Where(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && !IsNonDiffuseName(n))
                    .OrderBy(n => n.Length)
                    .ThenBy(n => n, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (candidate != null)
                {
                    return candidate;
                }
            }

            // Reached when no known name, schema row or suffix candidate fits, including when
            // colour4Names is empty.
            return null;
        }

        /// <summary>
        /// Tests each marker as a substring, ignoring case. For example, "Main_Bump_Color" is
        /// rejected even though it ends with "_color".
        /// </summary>
        private static bool IsNonDiffuseName(string name) =>
            NonDiffuseNameMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Builds a one-row section that holds a Texture property at index 0, labelled with
        /// MaterialsImageRowLabel. It has no toggle property and leaves ShowEnabledCheckbox unset.
        /// Each call returns a new object, so no two schemas share a section instance.
        /// </summary>
        private static SchemaSectionDefinition TextureSection(AppearanceSection section, Func<string> header, string propertyName)
        {
            return new SchemaSectionDefinition
            {
                Section = section,
                HeaderFactory = header,
                EnabledPropertyName = null,
                Properties = new[]
                {
                    new SchemaPropertyDescriptor(propertyName, () => UiStrings.MaterialsImageRowLabel, AppearancePropertyKind.Texture, section, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                }
            };
        }

        /// <summary>
        /// Builds the tint section: the toggle property "common_Tint_toggle" and one Color4 row
        /// "common_Tint_color". Generic, Glazing and WallPaint call this method. Hardwood and Metal
        /// spell out the same content inline, so edits here do not reach them.
        /// </summary>
        private static SchemaSectionDefinition TintSection()
        {
            return new SchemaSectionDefinition
            {
                Section = AppearanceSection.Tint,
                HeaderFactory = () => UiStrings.AppearanceSectionTint,
                EnabledPropertyName = "common_Tint_toggle",
                Properties = new[]
                {
                    new SchemaPropertyDescriptor("common_Tint_color", () => UiStrings.AppearancePropTintColor, AppearancePropertyKind.Color4, AppearanceSection.Tint, 0, 0, 100, null, ZeroedWhenSectionDisabled: false, DisplayScale: 1.0)
                }
            };
        }
    }
}
