using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

/// <summary>Small Revit helpers shared by the dockable part of the plugin.</summary>
internal static class RevitElementUtils
{
    /// <summary>Family types that are Revit system content by definition.</summary>
    internal static readonly Type[] SystemFamilyTypes =
    [
        typeof(WallType),
        typeof(FamilySymbol),
        typeof(HostObjAttributes),
        typeof(TextNoteType),
        typeof(DimensionType),
        typeof(RoofType),
        typeof(CeilingType),
        typeof(ViewFamilyType),
        typeof(GridType),
        typeof(FillPatternElement),
        typeof(LinePatternElement),
    ];

    /// <summary>
    /// Family and PanelType are matched as classes rather than as family types.
    /// </summary>
    internal static readonly Type[] SystemTypeClasses = [typeof(Family), typeof(PanelType)];

    /// <summary>The "Level" parameter carried by schedule-based elements.</summary>
    internal const BuiltInParameter ScheduleLevelParam = (BuiltInParameter)(-1001365);

    /// <summary>
    /// Candidate level parameters, read in this order; two entries are given only as raw ids.
    /// </summary>
    internal static readonly BuiltInParameter[] LevelParams =
    [
        BuiltInParameter.ROOF_LEVEL_PARAM,
        BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
        BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM,
        (BuiltInParameter)(-1001291),
        ScheduleLevelParam,
    ];

    /// <summary>
    /// A missing element reads as not hideable rather than throwing.
    /// </summary>
    internal static bool CanBeHidden(Document doc, View view, ElementId id)
    {
        Element e = doc.GetElement(id);
        return e != null && e.CanBeHidden(view);
    }

    // IsHidden cannot be answered for a view when the element's category is excluded
    // from that view (Revit's API throws).
    internal static bool IsHiddenSafe(View view, Element element)
    {
        try
        {
            return element.IsHidden(view);
        }
        catch
        {
            // Any failure reads as "not hidden", so callers treat the element as visible.
            return false;
        }
    }

    /// <summary>Resolves an id that recurs thousands of times per scan once instead of on every visit.</summary>
    internal static Element GetOrAdd(ElementId id, Dictionary<ElementId, Element>? cache,
        Func<ElementId, Element> resolve)
    {
        // Without a cache every call resolves afresh; with one, a failed lookup is stored too, so
        // a null result is cached and not retried.
        if (cache is null)
            return resolve(id);

        if (!cache.TryGetValue(id, out var element))
        {
            element = resolve(id);
            cache[id] = element;
        }

        return element;
    }

    /// <summary>
    ///     Name of the element's storey. Delegates to <see cref="ElementLevelResolver" />, fed the same cache the
    ///     level index uses.
    /// </summary>
    internal static string ResolveLevel(Document doc, Element element,
        IReadOnlyDictionary<string, Level>? levelsByName = null,
        Dictionary<ElementId, Element>? elementCache = null)
    {
        var resolved = ElementLevelResolver.Resolve(doc, element, levelsByName, elementCache);
        // Elements with no resolvable level show under the "no level" text, not an empty name.
        return resolved.Level?.Name ?? UiStrings.EntityInfoNoLevel;
    }
}
