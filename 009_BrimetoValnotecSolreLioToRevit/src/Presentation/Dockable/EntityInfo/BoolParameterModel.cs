namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;

/// Snapshot of a single Yes/No parameter value. Carries the Revit parameter id so
/// commits can target the same parameter.
public sealed class BoolParameterModel
{
    /// <summary>
    /// Immutable snapshot; the id lets a commit target the same parameter even if names repeat.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public long ParameterId { get; init; }
    public bool Value { get; init; }
    public bool IsReadOnly { get; init; }
}
