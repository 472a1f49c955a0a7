/*
 * Kind of outliner element: family instance, system family, or direct shape.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public enum OutlinerElementKind
{
  FamilyInstance,
  SystemFamily,
  DirectShape,
}
