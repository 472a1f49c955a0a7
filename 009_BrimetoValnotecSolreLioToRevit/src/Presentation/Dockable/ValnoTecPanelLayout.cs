namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

/// <summary>
/// Pure ordering/visibility helpers for the unified ValnoTec panel, kept free of WPF/Revit
/// state.
/// </summary>
internal static class ValnoTecPanelLayout
{
    /// <summary>
    /// Resolves the section arrangement: the user's persisted order filtered to known ids,
    /// with any default section missing from it appended — held just past the nearest
    /// predecessor (in default order) that is present — so a newly shipped section slots
    /// beside its neighbours instead of at the bottom.
    /// </summary>
    internal static List<string> ResolveDockerOrder(
        IEnumerable<string> persisted, IReadOnlyList<string> defaultOrder)
    {
        // Membership uses ordinal comparison, so ids differing only in case are dropped as unknown
        // rather than merged.
        var valid = new HashSet<string>(defaultOrder, StringComparer.Ordinal);
        var order = new List<string>();
        // A null persisted list is treated as empty, yielding the default order; duplicates and
        // ids not in the default order are skipped.
        foreach (var id in persisted ?? Enumerable.Empty<string>())
            if (valid.Contains(id) && !order.Contains(id)) order.Add(id);

        for (var i = 0; i < defaultOrder.Count; i++)
        {
            var id = defaultOrder[i];
            if (order.Contains(id)) continue;
            // Hold just past the nearest already-placed predecessor (in default order) so a
            // newly shipped section lands beside its neighbours; 0 = top of the panel.
            var insertAt = 0;
            // Example: persisted [Outliner], default [EntityInfo, Materials, Outliner]. EntityInfo
            // has no predecessor and goes to index 0; Materials follows EntityInfo at index 1,
            // giving [EntityInfo, Materials, Outliner].
            for (var j = i - 1; j >= 0; j--)
            {
                var idx = order.IndexOf(defaultOrder[j]);
                if (idx >= 0) { insertAt = idx + 1; break; }
            }
            // Inserting shifts later indices, so each later lookup must call IndexOf again rather
            // than cache positions.
            order.Insert(insertAt, id);
        }
        return order;
    }

    /// <summary>
    /// The ids of the sections the settings mark as shown.
    /// </summary>
    internal static HashSet<string> ResolveVisibleSections(ValnoTecPanelSettings settings)
    {
        // TrimbleConnect is never added here; only the three tray flags decide visibility.
        var visible = new HashSet<string>(StringComparer.Ordinal);
        if (settings.ShowEntityInfo) visible.Add(ValnoTecPanelSectionIds.EntityInfo);
        if (settings.ShowMaterials) visible.Add(ValnoTecPanelSectionIds.Materials);
        if (settings.ShowOutliner) visible.Add(ValnoTecPanelSectionIds.Outliner);
        return visible;
    }

    /// <summary>
    /// Tolerance for "do these fractions sum to 1." Ratio write-backs by the splitter feed
    /// back through persistence as floating-point fractions, so exact equality would
    /// needlessly discard a saved layout.
    /// </summary>
    private const double SizeRatioTolerance = 0.01;

    /// <summary>
    /// The stored ratios for <paramref name="ids"/> when, for that exact set, they are all
    /// positive and finite, as many as there are tiles, and sum to 1; otherwise an equal split.
    /// A stale key makes the stored map as big as the tile count while naming the wrong
    /// sections — so it must also be rejected.
    /// </summary>
    internal static Dictionary<string, double> ResolveSizeRatios(
        IReadOnlyDictionary<string, double>? persisted, IReadOnlyList<string> ids)
    {
        // A count mismatch means a tray was added or removed since the save, so the stored split
        // no longer applies.
        if (persisted == null || persisted.Count != ids.Count) return EqualSizeRatios(ids);
        double sum = 0;
        foreach (var id in ids)
        {
            // One bad entry discards the whole map rather than patching it, keeping the result
            // summing to 1.
            if (!persisted.TryGetValue(id, out var r) || !double.IsFinite(r) || r <= 0) return EqualSizeRatios(ids);
            sum += r;
        }
        // Example: 0.333, 0.333, 0.333 sums to 0.999, within 0.01, so it is kept as stored.
        return Math.Abs(sum - 1.0) <= SizeRatioTolerance
            ? ids.ToDictionary(id => id, id => persisted[id], StringComparer.Ordinal)
            : EqualSizeRatios(ids);
    }

    /// <summary>
    /// Math.Max guards the division for an empty list, which returns an empty map anyway.
    /// </summary>
    internal static Dictionary<string, double> EqualSizeRatios(IReadOnlyList<string> ids)
        => ids.ToDictionary(id => id, _ => 1.0 / Math.Max(1, ids.Count), StringComparer.Ordinal);

    /// <summary>
    /// Sections without a measured height keep their stored ratios; sections with one split
    /// the remaining share in proportion to their measured heights.
    /// </summary>
    internal static Dictionary<string, double> RebalanceSizeRatios(
        IReadOnlyDictionary<string, double>? stored,
        IReadOnlyDictionary<string, double> measuredHeights,
        IReadOnlyList<string> ids)
    {
        // Resolved ratios are already valid, so the unmeasured shares below come from a map
        // summing to about 1.
        var resolved = ResolveSizeRatios(stored, ids);

        double measuredTotal = 0, storedUnmeasured = 0;
        foreach (var id in ids)
        {
            if (IsMeasured(id, out var height)) measuredTotal += height;
            else storedUnmeasured += resolved[id];
        }
        // Nothing measured leaves the stored split untouched.
        if (measuredTotal <= 0) return resolved;

        // Example: one unmeasured tray at 0.4 leaves 0.6; measured heights 100 and 200 get 0.2 and
        // 0.4.
        var shareToFill = 1.0 - storedUnmeasured;
        // Unmeasured trays holding the whole share leave nothing for measured ones, so fall back
        // to an equal split.
        if (shareToFill <= 0) return EqualSizeRatios(ids);
        return ids.ToDictionary(
            id => id,
            id => IsMeasured(id, out var height) ? shareToFill * height / measuredTotal : resolved[id],
            StringComparer.Ordinal);

        // Zero, negative or non-finite heights count as unmeasured, so they keep their stored
        // ratio.
        bool IsMeasured(string id, out double height)
            => measuredHeights.TryGetValue(id, out height) && double.IsFinite(height) && height > 0;
    }

    /// <summary>
    /// User-expanded sections first, then collapsed ones, each group keeping its relative
    /// configured order.
    /// </summary>
    internal static List<string> OrderForRender(
        IReadOnlyList<string> configuredOrder, Func<string, bool> isExpanded)
    {
        var expanded = new List<string>();
        var collapsed = new List<string>();
        foreach (var id in configuredOrder)
            (isExpanded(id) ? expanded : collapsed).Add(id);
        // Collapsed ids are appended after expanded ones, keeping configured order within each
        // group.
        expanded.AddRange(collapsed);
        return expanded;
    }
}
