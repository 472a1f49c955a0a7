using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi;

/// <summary>
/// The objects the import result lists, as far as Revit can select them: an object counts when at
/// least one of its elements is still in the project, and only elements still there are selected.
/// </summary>
internal static class AffectedObjectSelection
{
    public static int CountSelectableObjects(Document document, IReadOnlyList<AffectedObject> affected) =>
        affected.Count(o => !o.Missing && o.ElementIds.Any(id => document.GetElement(new ElementId(id)) != null));

    /// <summary>
    /// Selects the elements still in the project and returns how many; <paramref name="skipped"/>
    /// says how many were gone, or is null when none was.
    /// </summary>
    public static int Select(UIDocument uiDocument, IReadOnlyList<long> elementIds, out string? skipped)
    {
        var present = elementIds
            .Select(id => new ElementId(id))
            .Where(id => uiDocument.Document.GetElement(id) != null)
            .ToList();
        int gone = elementIds.Count - present.Count;
        skipped = gone == 0 ? null : $"{gone} element(s) no longer in the project";
        uiDocument.Selection.SetElementIds(present);
        return present.Count;
    }
}
