/*
 * Whether geometry becomes free-form or native Revit geometry.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum RevitGeometryType
{
  FreeForm,
  NativeGeometry,
}
