// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// Only the values the callers name; the numbers are this stand-in's own (categories are negative, like ids the
// host reserves for them, so they never meet the ids of elements).

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Areas = -1100,
        OST_CLines,
        OST_CableTray,
        OST_CableTrayFitting,
        OST_Casework,
        OST_Columns,
        OST_Conduit,
        OST_ConduitFitting,
        OST_CurtainWallMullions,
        OST_CurtainWallPanels,
        OST_Doors,
        OST_DuctAccessory,
        OST_DuctCurves,
        OST_DuctFitting,
        OST_Entourage,
        OST_FlexDuctCurves,
        OST_FlexPipeCurves,
        OST_Floors,
        OST_Furniture,
        OST_Grids,
        OST_Levels,
        OST_LightingFixtures,
        OST_Lines,
        OST_MEPSpaces,
        OST_MechanicalEquipment,
        OST_PipeAccessory,
        OST_PipeCurves,
        OST_PipeFitting,
        OST_Planting,
        OST_PlumbingFixtures,
        OST_Ramps,
        OST_Rooms,
        OST_ShaftOpening,
        OST_Site,
        OST_SpecialityEquipment,
        OST_Stairs,
        OST_StairsRailing,
        OST_StructuralColumns,
        OST_StructuralFoundation,
        OST_StructuralFraming,
        OST_StructuralTruss,
        OST_Topography,
        OST_Walls,
        OST_Windows,

        // The numbers the project's own code fixes (Domain ImportSelectionResult's category ids).
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_GenericModel = -2000151,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_DESCRIPTION = -2100,
        ALL_MODEL_INSTANCE_COMMENTS,
        AUTO_MULLION_BORDER1_HORIZ,
        AUTO_MULLION_BORDER1_VERT,
        AUTO_MULLION_BORDER2_HORIZ,
        AUTO_MULLION_BORDER2_VERT,
        AUTO_MULLION_INTERIOR_HORIZ,
        AUTO_MULLION_INTERIOR_VERT,
        CEILING_HEIGHTABOVELEVEL_PARAM,
        DATUM_PLANE_DEFINES_ORIGIN,
        ELEM_MATERIAL_PARAM,
        FAMILY_BASE_LEVEL_PARAM,
        FAMILY_HEIGHT_PARAM,
        FAMILY_HOST_LEVEL_PARAM,
        FAMILY_LEVEL_PARAM,
        FAMILY_WIDTH_PARAM,
        FLOOR_HEIGHTABOVELEVEL_PARAM,
        INSTANCE_SILL_HEIGHT_PARAM,
        LEVEL_IS_BUILDING_STORY,
        LEVEL_OF_REFERENCE_ELEVATION,
        LEVEL_PARAM,
        MATERIAL_ID_PARAM,
        PROJECT_BUILDING_NAME,
        PROJECT_NAME,
        PROJECT_NUMBER,
        RBS_ELEC_CIRCUIT_PANEL_PARAM,
        RBS_SYSTEM_CLASSIFICATION_PARAM,
        RECT_MULLION_THICK,
        RECT_MULLION_WIDTH1,
        RECT_MULLION_WIDTH2,
        ROOF_LEVEL_OFFSET_PARAM,
        SPACING_LAYOUT_HORIZ,
        SPACING_LAYOUT_VERT,
        SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM,
        WALL_BASE_OFFSET,
        WALL_KEY_REF_PARAM,
        WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL,
        WALL_USER_HEIGHT_PARAM,
        // panel: the three numbers the panel also reads raw (ElementInspector), then the rest from -2200.
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001105,
        IFC_EXPORT_ELEMENT_AS = -1019014,
        ALL_MODEL_COST = -2200,
        ALL_MODEL_MANUFACTURER,
        ALL_MODEL_MARK,
        ALL_MODEL_MODEL,
        ALL_MODEL_URL,
        FAMILY_HOST_PARAM,
        INSTANCE_REFERENCE_LEVEL_PARAM,
        KEYNOTE_PARAM,
        MATERIAL_ASSET_PARAM_SOURCE,
        MATERIAL_ASSET_PARAM_SOURCE_URL,
        PHASE_CREATED,
        PHASE_SEQUENCE_NUMBER,
        PHY_MATERIAL_PARAM_AVERAGE_MODULUS,
        PHY_MATERIAL_PARAM_BENDING,
        PHY_MATERIAL_PARAM_COMPRESSIBILITY,
        PHY_MATERIAL_PARAM_COMPRESSION_PARALLEL,
        PHY_MATERIAL_PARAM_COMPRESSION_PERPENDICULAR,
        PHY_MATERIAL_PARAM_CONCRETE_BENDING_REINFORCEMENT,
        PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION,
        PHY_MATERIAL_PARAM_CONCRETE_SHEAR_REINFORCEMENT,
        PHY_MATERIAL_PARAM_ELECTRICAL_RESISTIVITY,
        PHY_MATERIAL_PARAM_EMISSIVITY,
        PHY_MATERIAL_PARAM_EXP_COEFF,
        PHY_MATERIAL_PARAM_EXP_COEFF1,
        PHY_MATERIAL_PARAM_EXP_COEFF2,
        PHY_MATERIAL_PARAM_EXP_COEFF3,
        PHY_MATERIAL_PARAM_GAS_VISCOSITY,
        PHY_MATERIAL_PARAM_GRADE,
        PHY_MATERIAL_PARAM_LIGHT_WEIGHT,
        PHY_MATERIAL_PARAM_LIQUID_VISCOSITY,
        PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH,
        PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS,
        PHY_MATERIAL_PARAM_PERMEABILITY,
        PHY_MATERIAL_PARAM_POISSON_MOD,
        PHY_MATERIAL_PARAM_POISSON_MOD1,
        PHY_MATERIAL_PARAM_POISSON_MOD2,
        PHY_MATERIAL_PARAM_POISSON_MOD3,
        PHY_MATERIAL_PARAM_POROSITY,
        PHY_MATERIAL_PARAM_REFLECTIVITY,
        PHY_MATERIAL_PARAM_SHEAR_MOD,
        PHY_MATERIAL_PARAM_SHEAR_MOD1,
        PHY_MATERIAL_PARAM_SHEAR_MOD2,
        PHY_MATERIAL_PARAM_SHEAR_MOD3,
        PHY_MATERIAL_PARAM_SHEAR_PARALLEL,
        PHY_MATERIAL_PARAM_SHEAR_STRENGTH_REDUCTION,
        PHY_MATERIAL_PARAM_SPECIES,
        PHY_MATERIAL_PARAM_SPECIFIC_HEAT,
        PHY_MATERIAL_PARAM_SPECIFIC_HEAT_OF_VAPORIZATION,
        PHY_MATERIAL_PARAM_STRUCTURAL_DENSITY,
        PHY_MATERIAL_PARAM_SUBCLASS,
        PHY_MATERIAL_PARAM_TENSION_PARALLEL,
        PHY_MATERIAL_PARAM_TENSION_PERPENDICULAR,
        PHY_MATERIAL_PARAM_THERMALLY_TREATED,
        PHY_MATERIAL_PARAM_THERMAL_CONDUCTIVITY,
        PHY_MATERIAL_PARAM_TRANSMITS_LIGHT,
        PHY_MATERIAL_PARAM_VAPOR_PRESSURE,
        PHY_MATERIAL_PARAM_YOUNG_MOD,
        PHY_MATERIAL_PARAM_YOUNG_MOD1,
        PHY_MATERIAL_PARAM_YOUNG_MOD2,
        PHY_MATERIAL_PARAM_YOUNG_MOD3,
        PROPERTY_SET_DESCRIPTION,
        RBS_START_LEVEL_PARAM,
        ROOF_BASE_LEVEL_PARAM,
        ROOF_CONSTRAINT_LEVEL_PARAM,
        ROOF_LEVEL_PARAM,
        ROOM_LEVEL_ID,
        SCHEDULE_BASE_LEVEL_PARAM,
        STAIRS_BASE_LEVEL_PARAM,
        STAIRS_RAILING_BASE_LEVEL_PARAM,
        WALL_BASE_CONSTRAINT,
        // ribbon: from -2400.
        FAMILY_ALWAYS_VERTICAL = -2400,
        FAMILY_WORK_PLANE_BASED,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public enum ViewType { Undefined, FloorPlan, ThreeD }

    public enum UnitSystem { Imperial, Metric }

    /// <summary>Whether a geometry object is shown; the callers compare its name with "Visible".</summary>
    public enum Visibility { Visible, Invisible }

    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    public enum FlowDirectionType { Bidirectional, In, Out }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing }
}
