using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>
/// What the import result window shows: the kind, title and message, the names of the affected
/// objects, how many of them can be selected in Revit and the log file.
/// </summary>
public sealed record ImportResultReport(
    string Title,
    string Message,
    IReadOnlyList<string> ObjectNames,
    int SelectableObjectCount,
    string? LogFilePath,
    ImportResultKind Kind)
{
    /// <summary>An object without a name is listed by its id.</summary>
    public static ImportResultReport Build(
        string title,
        string message,
        IReadOnlyList<AffectedObject> affected,
        int selectableObjectCount,
        string? logFilePath,
        ImportResultKind kind) => new(
            title,
            message,
            affected.Select(o => string.IsNullOrWhiteSpace(o.Name) ? "#" + o.Id : o.Name).ToList(),
            selectableObjectCount,
            logFilePath,
            kind);
}
