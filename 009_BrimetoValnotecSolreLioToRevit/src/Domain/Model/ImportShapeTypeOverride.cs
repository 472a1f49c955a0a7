namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Applies the import picker's unit switch to geometries produced on the native path: an explicitly
/// non-native unit (mesh model / planes) switches the segment's geometry type to free-form.
/// </summary>
public static class ImportShapeTypeOverride
{
    /// <summary>
    /// A Native unit returns the same list instance, so callers must not assume a copy; any other
    /// unit yields new records with only the geometry type changed.
    /// </summary>
    public static List<WindowGeometry> WithShapeType(List<WindowGeometry> geometries, ImportShapeType shapeType)
        => shapeType == ImportShapeType.Native
            ? geometries
            : geometries.Select(g => g with { Segment = g.Segment with { RevitGeometryType = RevitGeometryType.FreeForm } })
                        .ToList();

    /// <summary>
    /// Same rule as the window overload: Native passes through untouched, anything else becomes
    /// FreeForm.
    /// </summary>
    public static List<DoorGeometry> WithShapeType(List<DoorGeometry> geometries, ImportShapeType shapeType)
        => shapeType == ImportShapeType.Native
            ? geometries
            : geometries.Select(g => g with { Segment = g.Segment with { RevitGeometryType = RevitGeometryType.FreeForm } })
                        .ToList();
}
