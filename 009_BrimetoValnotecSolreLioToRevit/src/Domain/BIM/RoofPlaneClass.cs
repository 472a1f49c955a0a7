/*
 * Classes a roof plane as top, vertical, underside, or other.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal enum RoofPlaneClass
{
  Top,
  Vertical,
  Underside,
  Other,
}
