namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Default import unit for an object of an IFC class: a class with a native family keeps
/// it, everything else = mesh model.
/// </summary>
public static class ImportSelectionDefaults
{
    /// <summary>
    /// Lookup goes through NativeIfcFamilies, so case and surrounding whitespace in the class name
    /// don't matter; null or blank falls to MeshFamily.
    /// </summary>
    public static ImportShapeType DefaultShapeType(string? ifcClassName)
        => NativeIfcFamilies.IsNative(ifcClassName) ? ImportShapeType.Native : ImportShapeType.MeshFamily;
}

/// <summary>
/// The captured import picker state: keep every object (default) or import exactly the user's
/// picked objects, each with its unit (native family or mesh model).
/// </summary>
public sealed class ImportSelectionResult
{
    /// <summary>Revit category ids.</summary>
    public const long CeilingsCategoryId = -2000038;
    /// <summary>
    /// Roofs and Ceilings ids are matched by IsNativeRoof and IsNativeCeiling; these are built-in
    /// category ids, so they are negative.
    /// </summary>
    public const long RoofsCategoryId = -2000035;
    public const long GenericModelsCategoryId = -2000151;

    private readonly Dictionary<int, ImportObjectSelection> _selected;
    private readonly HashSet<int> _candidates;

    public ImportSelectionResult(
        IEnumerable<ImportObjectSelection> selected,
        IEnumerable<int> candidates)
    {
        // ToDictionary throws on a duplicate ElementId, so each object may be picked at most once.
        _selected = selected.ToDictionary(selection => selection.ElementId);
        _candidates = new HashSet<int>(candidates);
    }

    /// <summary>
    /// Only reachable through All; both sets stay empty and ImportAll short-circuits every query.
    /// </summary>
    private ImportSelectionResult()
    {
        _selected = new Dictionary<int, ImportObjectSelection>();
        _candidates = new HashSet<int>();
        ImportAll = true;
    }

    /// <summary>The default: the picker classification has no effect, every object stays.</summary>
    public static ImportSelectionResult All { get; } = new();

    public bool ImportAll { get; private init; }

    public int SelectedCount => _selected.Count;

    public int CandidatesCount => _candidates.Count;

    /// <summary>The captured per-object units.</summary>
    public IReadOnlyCollection<ImportObjectSelection> Selections => _selected.Values;

    /// <summary>
    /// An object outside the candidate set is always imported; only candidates are filtered by the
    /// picked set, so an empty pick drops every candidate but keeps everything else.
    /// </summary>
    public bool ShouldImport(int elementId)
        => ImportAll || !_candidates.Contains(elementId) || _selected.ContainsKey(elementId);

    /// <summary>The captured per-object unit, if the object was picked explicitly.</summary>
    public bool TryGetOverride(int elementId, out ImportObjectSelection selection)
        => _selected.TryGetValue(elementId, out selection!);

    /// <summary>True for objects the user chose to import with a non-native unit (ShapeType ≠ Native).</summary>
    public bool IsForcedNonNative(int elementId)
        => _selected.TryGetValue(elementId, out var selection) && selection.ShapeType != ImportShapeType.Native;

    /// <summary>True when the object was picked with an explicit Native unit in the Roofs category.</summary>
    public bool IsNativeRoof(int elementId)
        => _selected.TryGetValue(elementId, out var selection)
           && selection.RevitCategoryId == RoofsCategoryId
           && selection.ShapeType == ImportShapeType.Native;

    /// <summary>True when the object was picked with an explicit Native unit in the Ceilings category.</summary>
    public bool IsNativeCeiling(int elementId)
        => _selected.TryGetValue(elementId, out var selection)
           && selection.RevitCategoryId == CeilingsCategoryId
           && selection.ShapeType == ImportShapeType.Native;
}

/// <summary>One object entry of an import run, in the shape the translation/import code consumes.</summary>
public sealed record ImportObjectSelection(
    int ElementId,
    long RevitCategoryId,
    ImportShapeType ShapeType,
    string? NativeIfcClass = null);
