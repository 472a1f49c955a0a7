/*
 * Decides whether one outliner item passes a four-part filter. The item's category, source, level
 * and phase must each pass their own dimension, and it is kept only when all four do.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public static class OutlinerFilterMatcher
{
    public static bool Matches(OutlinerItemModel item, OutlinerFilterState filter)
        => DimensionMatches(filter.Categories, item.Category)
           && DimensionMatches(filter.Sources, item.Source)
           && DimensionMatches(filter.Levels, item.Level)
           && DimensionMatches(filter.Phases, item.PhaseCreated);

    // An empty dimension places no restriction; otherwise the value must name a selected row.
    public static bool DimensionMatches(List<FilterItem> dimension, string value)
    {
        if (dimension.Count == 0)
        {
            return true;
        }

        foreach (var filter in dimension)
        {
            // Names are compared ignoring case, so a row named "walls" matches an item whose
            // Category is "Walls". An unchecked row never matches, so a dimension with rows but
            // none checked rejects every item.
            if (filter.IsSelected && string.Equals(filter.Name, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
