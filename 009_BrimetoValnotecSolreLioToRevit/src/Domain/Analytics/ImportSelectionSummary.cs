using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>
/// The counts of the import picker's choice sent with the import-started event.
/// </summary>
public sealed record ImportSelectionSummary(
    bool ImportAll,
    int CandidatesCount,
    int SelectedCount,
    int NativeCount,
    int SolidFamilyCount,
    int MeshCount,
    int MeshFamilyCount,
    int OverriddenCount)
{
    /// <summary>
    /// Counts the picked objects per unit. Overridden counts the objects picked with a non-native
    /// unit. No selection means every object is imported.
    /// </summary>
    public static ImportSelectionSummary From(ImportSelectionResult? selection)
    {
        selection ??= ImportSelectionResult.All;
        var picks = selection.Selections;
        int Count(ImportShapeType type) => picks.Count(p => p.ShapeType == type);
        return new ImportSelectionSummary(
            selection.ImportAll,
            selection.CandidatesCount,
            selection.SelectedCount,
            Count(ImportShapeType.Native),
            Count(ImportShapeType.SolidFamily),
            Count(ImportShapeType.Mesh),
            Count(ImportShapeType.MeshFamily),
            picks.Count(p => selection.IsForcedNonNative(p.ElementId)));
    }
}
