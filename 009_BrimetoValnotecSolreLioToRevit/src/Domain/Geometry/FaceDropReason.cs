/*
 * Reason a face is dropped, with None meaning no reason.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

internal enum FaceDropReason
{
  None,
  TooFewVertices,
  NotPlanar,
  SelfIntersecting,
}
