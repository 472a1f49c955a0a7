namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// How imported geometry becomes Revit elements, as free form, direct shape or smoothed.
/// </summary>
public enum GeometryImportMode
{
  Freeform,
  DirectShape,
  SmoothEdges,
}
