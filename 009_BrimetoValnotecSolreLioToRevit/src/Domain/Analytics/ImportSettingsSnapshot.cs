namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>
/// The import settings sent with the import-started event. The elevation tolerance is only
/// set when levels are assigned by elevation, the one mode that uses it.
/// </summary>
public sealed record ImportSettingsSnapshot(
    string LevelAssignmentMode,
    int? LevelElevationToleranceMm,
    bool SeparateLayers,
    int MaxFacesForFloorProcessing,
    int MaxShapesPerFamily)
{
    public static ImportSettingsSnapshot From(IImportSettings settings) => new(
        settings.LevelAssignmentMode.ToString(),
        settings.LevelAssignmentMode == Domain.LevelAssignmentMode.ByElevation ? settings.LevelElevationToleranceMm : null,
        settings.seperateLayer,
        settings.MaxFacesForFloorProcessing,
        settings.MaxShapesPerFamily);
}
