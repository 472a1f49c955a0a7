/*
 * Flat record for one outliner element, fixed once built through init setters. Its Category,
 * Source, Level and PhaseCreated strings are the values the filter dimensions match by name.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public sealed class OutlinerItemModel
{
    public string FamilyName { get; init; } = string.Empty;
    public string TypeName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Level { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string PhaseCreated { get; init; } = string.Empty;
    public long ElementId { get; init; }
    public bool IsSystemFamily { get; init; }
    public OutlinerElementKind Kind { get; init; }
    public bool IsHiddenInView { get; init; }

    public double LevelElevation { get; init; }
}
