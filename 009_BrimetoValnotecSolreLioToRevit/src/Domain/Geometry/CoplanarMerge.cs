/*
 * Whether coplanar faces merge in their own plane or projected onto XY.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

public enum CoplanarMerge
{
  InPlane,
  XyProjected,
}
