/*
 * Axis a mesh is projected along: X, Y or Z.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

public enum MeshProjectionAxis
{
  X,
  Y,
  Z,
}
