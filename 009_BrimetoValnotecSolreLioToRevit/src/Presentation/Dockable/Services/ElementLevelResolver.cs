using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

/// <summary>The level found for an element and how it was concluded.</summary>
internal readonly record struct ResolvedLevel(Level? Level, LevelSource Source)
{
    /// <summary>Nothing found.</summary>
    internal static readonly ResolvedLevel None = new(null, LevelSource.None);
}

/// <summary>How the original level of an element was concluded.</summary>
internal enum LevelSource
{
    /// <summary>Nothing found — the unallocated bucket.</summary>
    None,

    /// <summary>
    /// Found on one of the element's own parameters in its plan.
    /// </summary>
    Own,
    /// <summary>
    /// Found on the host element, by the generic host walk.
    /// </summary>
    Host,
    /// <summary>
    /// Taken from the element's LevelId, either in its plan or as the fallback after the plan.
    /// </summary>
    ElementLevelId,
    /// <summary>FamilyInstance level parameter read after the plan found nothing.</summary>
    FamilyInstanceLevel,
    /// <summary>
    /// Matched from a level name stored as text on the element.
    /// </summary>
    NameParameter,
    /// <summary>
    ///     The element is hosted on a work plane named after a level — the only record of the original level on
    ///     element types that have no native level at all.
    /// </summary>
    ImportWorkPlane,

    /// <summary>The schedule "Level" parameter.</summary>
    ImportScheduleLevel,
}

/// <summary>
///     The single source of truth for reading an element's original level. Which slot carries the level is
///     category-bound, so each category gets a fixed plan of steps.
/// </summary>
internal static partial class ElementLevelResolver
{
    private static Step Own(BuiltInParameter parameter) => new(StepKind.Own, parameter);

    private static Step OnHost(BuiltInParameter parameter) => new(StepKind.Host, parameter);

    /// <summary>Host depth cap for the generic host walk.</summary>
    private const int MaxHostDepth = 3;

    /// <summary>
    /// A LevelId step reads Element.LevelId; its parameter is never consulted.
    /// </summary>
    private static readonly Step OwnLevelId = new(StepKind.LevelId, BuiltInParameter.INVALID);
    private static readonly Step[] NoSteps = [];
    private static readonly Step[] WallPlan = [Own(BuiltInParameter.WALL_BASE_CONSTRAINT)];

    /// <summary>A curtain panel's own level parameter may be unset — the storey then lives on the curtain wall.</summary>
    private static readonly Step[] CurtainPanelPlan = [Own(BuiltInParameter.WALL_BASE_CONSTRAINT), OnHost(BuiltInParameter.WALL_BASE_CONSTRAINT)];
    private static readonly Step[] HostWallPlan = [OnHost(BuiltInParameter.WALL_BASE_CONSTRAINT)];
    private static readonly Step[] LevelParamPlan = [Own(BuiltInParameter.LEVEL_PARAM)];
    private static readonly Step[] FootprintRoofPlan = [Own(BuiltInParameter.ROOF_BASE_LEVEL_PARAM)];
    private static readonly Step[] ExtrusionRoofPlan = [Own(BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM)];
    private static readonly Step[] ColumnPlan = [Own(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)];
    private static readonly Step[] FramingPlan = [Own(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)];
    private static readonly Step[] TrussPlan = [OwnLevelId, Own(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)];
    private static readonly Step[] FamilyLevelPlan = [Own(BuiltInParameter.FAMILY_LEVEL_PARAM)];
    private static readonly Step[] StairsPlan = [Own(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)];
    private static readonly Step[] RailingPlan = [Own(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)];
    /// <summary>
    /// Doors and windows take the host wall's base level first, and only then their own level
    /// parameter.
    /// </summary>
    private static readonly Step[] DoorWindowPlan = [OnHost(BuiltInParameter.WALL_BASE_CONSTRAINT), Own(BuiltInParameter.FAMILY_LEVEL_PARAM)];

    /// <summary>Ducts, pipes, cable trays and conduits: their start level.</summary>
    private static readonly Step[] MepCurvePlan =
    [
        Own(BuiltInParameter.RBS_START_LEVEL_PARAM),
    ];

    /// <summary>MEP fittings and accessories: the element's level, else its family level parameter.</summary>
    private static readonly Step[] MepFittingPlan = [OwnLevelId, Own(BuiltInParameter.FAMILY_LEVEL_PARAM)];

    /// <summary>Rooms, areas and spaces: the element's level, else the room level parameter.</summary>
    private static readonly Step[] SpatialPlan =
    [
        OwnLevelId,
        Own(BuiltInParameter.ROOM_LEVEL_ID),
    ];

    /// <summary>Ramps: the element's own level.</summary>
    private static readonly Step[] RampPlan =
    [
        OwnLevelId
    ];

    /// <summary>A shaft opening carries its level in its base constraint.</summary>
    private static readonly Step[] ShaftPlan =
    [
        Own(BuiltInParameter.WALL_BASE_CONSTRAINT)
    ];

    /// <summary>
    /// One slot to read: the element's own parameter, its host's parameter, or its LevelId.
    /// </summary>
    private readonly record struct Step(StepKind Kind, BuiltInParameter Parameter);

    private enum StepKind
    {
        Own,
        Host,
        LevelId
    }
}
