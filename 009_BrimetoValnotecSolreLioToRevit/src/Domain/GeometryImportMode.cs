namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// How an element's geometry should be imported.
  /// </summary>
  public enum GeometryImportMode
  {
    /// <summary>Exact face-by-face conversion (default).</summary>
    Freeform,

    /// <summary>Mesh import with flat shading.</summary>
    Solid,

    /// <summary>The import selection's name for Solid: the mesh goes in as a direct shape.</summary>
    DirectShape = Solid,

    /// <summary>Mesh import with smoothed edges.</summary>
    SmoothEdges,
  }

  /// <summary>
  /// Only Freeform keeps exact face conversion; any other mode added to the enum will count as a
  /// mesh mode.
  /// </summary>
  public static class GeometryImportModeExtensions
  {
    /// <summary>True when the element is imported as a mesh.</summary>
    public static bool UsesMesh(this GeometryImportMode mode) => mode != GeometryImportMode.Freeform;
  }
}
