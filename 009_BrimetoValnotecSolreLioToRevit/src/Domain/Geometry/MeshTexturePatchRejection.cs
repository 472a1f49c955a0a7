/*
 * Reasons a mesh texture patch is rejected, such as shear, curvature or UV deviation.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

public enum MeshTexturePatchRejection
{
  Tie,
  Collapsed,
  Sheared,
  TooSmall,
  SoftEdge,
  Curved,
  SmoothVerification,
  UvDeviation,
}
