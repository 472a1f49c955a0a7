/*
 * Immutable snapshot of the selection shown in the entity info section. It holds display strings,
 * millimetre offsets, IFC identifiers, the phase, category and level choices, length and Yes/No
 * parameters split into instance and type lists, and flags that describe the selection. Each
 * collection defaults to an empty array rather than null.
 */
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo
{
  public sealed class ElementInfoModel
  {
    public string Category { get; init; } = string.Empty;
    public string FamilyName { get; init; } = string.Empty;
    public string TypeName { get; init; } = string.Empty;
    public string Level { get; init; } = string.Empty;
    public string BaseOffset { get; init; } = string.Empty;
    public string TopOffset { get; init; } = string.Empty;
    public string PhaseCreated { get; init; } = string.Empty;
    public bool IsSystemFamily { get; init; }
    public double BaseOffsetMm { get; init; }
    public double TopOffsetMm { get; init; }
    public string IfcGuid { get; init; } = string.Empty;
    public string IfcClass { get; init; } = string.Empty;

    /// <summary>
    /// Each phase pairs a display name with its id. CurrentPhaseId stays -1 unless whoever builds
    /// the model sets it.
    /// </summary>
    public IReadOnlyList<(string Name, long Id)> AvailablePhases { get; init; } = System.Array.Empty<(string, long)>();
    public long CurrentPhaseId { get; init; } = -1;

    public IReadOnlyList<string> AvailableCategories { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<(string Name, long Id)> AvailableLevels { get; init; } = System.Array.Empty<(string, long)>();

    public IReadOnlyList<LengthParameterModel> InstanceLengthParams { get; init; } = System.Array.Empty<LengthParameterModel>();
    public IReadOnlyList<LengthParameterModel> TypeLengthParams { get; init; } = System.Array.Empty<LengthParameterModel>();
    public IReadOnlyList<BoolParameterModel> InstanceBoolParams { get; init; } = System.Array.Empty<BoolParameterModel>();
    public IReadOnlyList<BoolParameterModel> TypeBoolParams { get; init; } = System.Array.Empty<BoolParameterModel>();

    /// <summary>
    /// The defaults describe a single selection: a count of one, with the three flags below false.
    /// </summary>
    public int SelectionCount { get; init; } = 1;
    public bool IsMultiSelection { get; init; }
    public bool IsMultiCategory { get; init; }
    public bool AllLoadable { get; init; }
  }
}
