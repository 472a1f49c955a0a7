/*
 * Mutable carrier pairing an outliner context operation with its optional targets: family, type,
 * level, new name, file path and element ids.
 */
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;

public sealed class OutlinerOperationRequest
{
    public OutlinerContextOperation Operation { get; set; }

    public string? FamilyName { get; set; }

    public string? TypeName { get; set; }

    public string? LevelName { get; set; }

    public long TargetElementId { get; set; }

    public bool IsSystemFamily { get; set; }

    public string? NewName { get; set; }

    public string? FilePath { get; set; }

    /// <summary>
    /// Stays null unless set, separate from the single TargetElementId.
    /// </summary>
    public List<long>? TargetElementIds { get; set; }
}
