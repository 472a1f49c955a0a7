using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// Represents a transfer settings between applications
  /// </summary>
  public interface IImportSettings
  {
    /// <summary>
    /// Resolved display name of the elements profile.
    /// </summary>
    string CurtainWallTypeName
    {
      // Display names go with the ElementIds below; TryResolve fills them from the current model.
      get;
      set;
    }

    /// <summary>
    /// Resolved display name of the import level.
    /// </summary>
    string ImportLevelName
    {
      get;
      set;
    }

    /// <summary>How source geometry is mapped onto Revit levels at import.</summary>
    LevelAssignmentMode LevelAssignmentMode
    {
      get;
      set;
    }

    /// <summary>Level elevation match tolerance, in millimeters.</summary>
    int LevelElevationToleranceMm
    {
      // Given in millimeters, unlike the model's internal length units.
      get;
      set;
    }

    /// <summary>
    /// The maximum number of faces supported to process floor slabs
    /// </summary>
    int MaxFacesForFloorProcessing
    {
      get;
      set;
    }

    /// <summary>
    /// The maximum number of subelements/shapes per family/group
    /// </summary>
    int MaxShapesPerFamily
    {
      get;
      set;
    }

    /// <summary>
    /// The flag to separate the 2D objects in different layer
    /// </summary>
    bool seperateLayer { get; set; }

    /// <summary>
    /// The default thickness of for the separate layer
    /// </summary>
    double DefaultSeparateLayerThickness { get; set; }

    /// <summary>
    /// Maximum disk size, in GB, of the texture cache.
    /// </summary>
    double TextureCacheLimitGb
    {
      get;
      set;
    }

    /// <summary>
    /// ElementId of the elements profile.
    /// </summary>
    long CurtainWallTypeElementId
    {
      // Read-only here; it is set only by resolving against the model.
      get;
    }

    /// <summary>ElementId of the import level.</summary>
    long ImportLevelElementId
    {
      get;
    }

    /// <summary>
    /// Resolves the saved settings against the current model.
    /// </summary>
    /// <param name="errorMessage">Non-null when resolving failed.</param>
    bool TryResolve(out string errorMessage);

    /// <summary>
    /// Changes that <see cref="TryResolve"/> made automatically on this instance. Empty when
    /// nothing was changed.
    /// </summary>
    IReadOnlyList<SettingCorrection> Corrections => System.Array.Empty<SettingCorrection>();

    /// <summary>
    /// Persist the settings to a file
    /// </summary>
    void Save();
  }
}
