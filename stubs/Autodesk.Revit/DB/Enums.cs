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
        OST_Ceilings,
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
        OST_GenericModel,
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
        OST_Roofs,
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
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        FAMILY_BASE_LEVEL_PARAM = -2100,
        FAMILY_HOST_LEVEL_PARAM,
        FAMILY_LEVEL_PARAM,
        LEVEL_OF_REFERENCE_ELEVATION,
        LEVEL_PARAM,
        PROJECT_BUILDING_NAME,
        PROJECT_NAME,
        PROJECT_NUMBER,
        RBS_ELEC_CIRCUIT_PANEL_PARAM,
        RBS_SYSTEM_CLASSIFICATION_PARAM,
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
