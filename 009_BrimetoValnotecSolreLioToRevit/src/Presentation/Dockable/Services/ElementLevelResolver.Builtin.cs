/*
 * Finds the level an element belongs to by running a fixed per-category plan of steps, then trying
 * the family level parameter, the element's LevelId, the level resolved for its host, and finally
 * the recorded level records. Each step reads an ElementId parameter on the element or on its
 * host. A miss, a thrown read or a target that is not a Level all read as null, so the next step
 * runs. The optional element cache is passed through every lookup and recursive host call, so an
 * id that repeats is fetched with GetElement only once.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

internal static partial class ElementLevelResolver
{
    /// <summary>
    ///     Walk the plan; first conclusive slot wins. <paramref name="levelsByName" /> is the name index of the
    ///     document's levels, used for the recorded-name fallbacks.
    /// </summary>
    internal static ResolvedLevel Resolve(Document doc, Element element,
        IReadOnlyDictionary<string, Level>? levelsByName = null,
        Dictionary<ElementId, Element>? elementCache = null)
    {
        // Depth 0 marks the element asked about; only this top call may fall back to the recorded
        // level records.
        return ResolveAtDepth(doc, element, levelsByName, elementCache, 0);
    }

    private static ResolvedLevel ResolveAtDepth(Document doc, Element element,
        IReadOnlyDictionary<string, Level>? levelsByName, Dictionary<ElementId, Element>? elementCache, int depth)
    {
        Step[]? plan = PlanFor(element);
        // A null plan differs from the empty NoSteps: null returns None at once and skips every
        // fallback below, while an empty plan falls through to them.
        if (plan is null) return ResolvedLevel.None; // level-agnostic (grids, levels)

        foreach (Step step in plan)
        {
            // Steps run in plan order and the first Level wins. For a door, DoorWindowPlan reads
            // the host wall's base constraint first, and only if that misses reads the door's own
            // family level parameter. Host steps and own-parameter steps both report
            // LevelSource.Own.
            Level? level = ReadStep(doc, element, step, elementCache);
            if (level is not null)
                return new ResolvedLevel(level,
                    step.Kind == StepKind.LevelId ? LevelSource.ElementLevelId : LevelSource.Own);
        }

        // A family instance may still carry its level in the family level parameter.
        if (element is FamilyInstance)
        {
            Level? liLevel = ReadParameter(doc, element, BuiltInParameter.FAMILY_LEVEL_PARAM, elementCache);
            if (liLevel is not null) return new ResolvedLevel(liLevel, LevelSource.FamilyInstanceLevel);
        }

        // The element's own LevelId.
        Level? own = AsLevel(doc, element.LevelId, elementCache);
        if (own is not null) return new ResolvedLevel(own, LevelSource.ElementLevelId);

        // Generic host read for categories the plan omits.
        if (depth < MaxHostDepth)
        {
            Element? host = FindHost(doc, element, elementCache);
            // The id check stops an element that reports itself as its own host from recursing
            // into itself.
            if (host is not null && host.Id != element.Id)
            {
                // A host that is itself a Level is the answer. Any other host is resolved with its
                // own plan at depth+1 without the name index, so with MaxHostDepth 3 the walk
                // follows at most three host links (depths 0, 1 and 2).
                Level? hostLevel = host is Level
                    ? host as Level
                    : ResolveAtDepth(doc, host, null, elementCache, depth + 1).Level;
                if (hostLevel is not null) return new ResolvedLevel(hostLevel, LevelSource.Host);
            }
        }

        // The recorded level records are a last resort, read only for the element asked about.
        return depth == 0
            ? ResolveRecordedLevel(doc, element, levelsByName, elementCache)
            : ResolvedLevel.None;
    }

    private static Step[]? PlanFor(Element element)
    {
        // Class patterns are tested before the category, so wall foundations, wall sweeps and
        // footprint or extrusion roofs get their plans whatever their category. An element with no
        // category reaches the inner default arms.
        return element switch
        {
            WallFoundation or WallSweep => HostWallPlan,
            FootPrintRoof => FootprintRoofPlan,
            ExtrusionRoof => ExtrusionRoofPlan,
            _ => element.Category?.BuiltInCategory switch
            {
                BuiltInCategory.OST_Walls => WallPlan,

                // Curtain panels: own level, else the host curtain wall.
                BuiltInCategory.OST_CurtainWallPanels => CurtainPanelPlan,
                BuiltInCategory.OST_CurtainWallMullions => HostWallPlan,

                BuiltInCategory.OST_Floors or BuiltInCategory.OST_Ceilings or (BuiltInCategory)(-2001263) => LevelParamPlan,
                BuiltInCategory.OST_StructuralFoundation => element is FamilyInstance ? FamilyLevelPlan : LevelParamPlan,

                BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => ColumnPlan,
                BuiltInCategory.OST_StructuralFraming => FramingPlan,
                BuiltInCategory.OST_StructuralTruss => TrussPlan,

                BuiltInCategory.OST_Stairs => StairsPlan,
                BuiltInCategory.OST_StairsRailing => RailingPlan,
                BuiltInCategory.OST_Ramps => RampPlan,
                BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows => DoorWindowPlan,

                BuiltInCategory.OST_DuctCurves or BuiltInCategory.OST_PipeCurves or BuiltInCategory.OST_FlexDuctCurves or BuiltInCategory.OST_FlexPipeCurves or BuiltInCategory.OST_CableTray or BuiltInCategory.OST_Conduit => MepCurvePlan,
                BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_DuctAccessory or BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_CableTrayFitting or BuiltInCategory.OST_ConduitFitting => MepFittingPlan,

                BuiltInCategory.OST_Rooms or BuiltInCategory.OST_Areas or BuiltInCategory.OST_MEPSpaces => SpatialPlan,
                BuiltInCategory.OST_ShaftOpening => ShaftPlan,

                BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids or BuiltInCategory.OST_CLines or BuiltInCategory.OST_Topography or (BuiltInCategory)(-2001265) or (BuiltInCategory)(-2001268) or (BuiltInCategory)(-2003101) => null,

                // Anything modeled as a component keeps its level on the instance.
                _ when element is FamilyInstance => FamilyLevelPlan,
                _ => NoSteps,
            },
        };
    }

    /// <summary>
    ///     The plan's contract: <c>Level != null</c> means "stop — record it", so a miss must read as
    ///     <c>null</c>.
    /// </summary>
    private static Level? ReadStep(Document doc, Element element, Step step,
        Dictionary<ElementId, Element>? cache)
    {
        // A Host step reads the parameter on the host element directly, without running the host's
        // plan; no host means a miss.
        return step.Kind switch
        {
            StepKind.LevelId => AsLevel(doc, element.LevelId, cache),
            StepKind.Host => FindHost(doc, element, cache) is { } host
                ? ReadParameter(doc, host, step.Parameter, cache)
                : null,
            _ => ReadParameter(doc, element, step.Parameter, cache),
        };
    }

    private static Level? ReadParameter(Document doc, Element element, BuiltInParameter parameter,
        Dictionary<ElementId, Element>? cache)
    {
        try
        {
            Parameter? p = element.get_Parameter(parameter);
            // Only ElementId-stored parameters can point at a level; string or numeric values
            // count as a miss.
            return p is not null && p.StorageType == StorageType.ElementId
                ? AsLevel(doc, p.AsElementId(), cache)
                : null;
        }
        catch (Exception)
        {
            // A failing read counts as a miss, so the next step still runs.
            return null;
        }
    }

    private static Level? AsLevel(Document doc, ElementId? id, Dictionary<ElementId, Element>? cache)
    {
        // Invalid ids return without a lookup. An id naming something other than a Level becomes
        // null through the cast, though the element still lands in the cache.
        if (id is null || id == ElementId.InvalidElementId) return null;
        return RevitElementUtils.GetOrAdd(id, cache, doc.GetElement) as Level;
    }

    // The host of a family instance (work planes excluded), a wall foundation's wall,
    // a wall sweep's first host wall, or a railing's host.
    private static Element? FindHost(Document doc, Element element, Dictionary<ElementId, Element>? cache)
    {
        try
        {
            // Work-plane hosts are dropped so they never act as hosts; the recorded fallback reads
            // their name instead. A railing with no host id gets null.
            return element switch
            {
                FamilyInstance { Host: { } h } => h is SketchPlane ? null : h,
                WallFoundation foundation => RevitElementUtils.GetOrAdd(foundation.WallId, cache, doc.GetElement),
                WallSweep sweep => sweep.GetHostIds().Select(wallId => RevitElementUtils.GetOrAdd(wallId, cache, doc.GetElement))
                    .OfType<Wall>().FirstOrDefault(),
                Railing railing => railing.HostId == ElementId.InvalidElementId
                    ? null
                    : RevitElementUtils.GetOrAdd(railing.HostId, cache, doc.GetElement),
                _ => null,
            };
        }
        catch (Exception)
        {
            // Any failure while reading host data means no host.
            return null;
        }
    }
}
