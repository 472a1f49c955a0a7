using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;

/// <summary>
/// Describes the edits the user applied in the EntityInfo panel.
/// Only non-null fields carry an edit.
/// </summary>
public sealed class EntityEditRequest
{
    /// <summary>
    /// Identifier for this edit, used to tell repeated requests apart.
    /// </summary>
    public long EditSequence { get; set; }

    /// <summary>
    /// Element ids to apply the edit to.
    /// </summary>
    public List<long> TargetElementIds { get; set; } = [];

    /// <summary>New family name.</summary>
    public string? NewFamilyName { get; set; }

    /// <summary>New type name.</summary>
    public string? NewType { get; set; }

    /// <summary>New Revit category.</summary>
    public string? NewCategory { get; set; }

    /// <summary>New IFC class.</summary>
    public string? NewIfcClass { get; set; }

    /// <summary>
    /// New Base Offset as text.
    /// </summary>
    public string? NewBaseOffset { get; set; }

    /// <summary>Same as <see cref="NewBaseOffset"/> but for the top offset.</summary>
    public string? NewTopOffset { get; set; }

    /// <summary>
    /// Revit phase id to assign. -1 means "no phase edit".
    /// </summary>
    public long NewPhaseId { get; set; } = -1;

    /// <summary>
    /// Revit level id to assign. -1 means "no level edit".
    /// </summary>
    public long NewLevelId { get; set; } = -1;

    /// <summary>
    /// Instance-level Length parameter values in feet, keyed by parameter key.
    /// </summary>
    public Dictionary<long, double>? InstanceLengthEditsInFeet { get; set; }

    /// <summary>
    /// Type-level Length parameter values in feet. Same keying scheme as
    /// <see cref="InstanceLengthEditsInFeet"/>.
    /// </summary>
    public Dictionary<long, double>? TypeLengthEditsInFeet { get; set; }

    /// <summary>True when at least one field has a value.</summary>
    public bool HasAnyEdit =>
        NewFamilyName != null ||
        NewType != null ||
        NewCategory != null ||
        NewIfcClass != null ||
        NewBaseOffset != null ||
        NewTopOffset != null ||
        NewPhaseId > 0 ||
        NewLevelId > 0 ||
        InstanceLengthEditsInFeet != null ||
        TypeLengthEditsInFeet != null;
}
