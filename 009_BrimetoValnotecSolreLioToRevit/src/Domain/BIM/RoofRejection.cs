/*
 * Reasons a roof shape is rejected, covering face counts, holes, sealing, manifold and winding
 * checks, top-surface classification, eaves, thickness, volume, pitches and pieces.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal enum RoofRejection
{
  TooFewFaces,
  TooManyFaces,
  HoleNotThrough,
  HoleNotClear,
  NotSealed,
  NonManifold,
  InconsistentWinding,
  MultipleComponents,
  NoTopSurface,
  UnclassifiedFaces,
  ComplexOutline,
  MultipleRegions,
  OverlappingTopFaces,
  MixedFlatAndSloped,
  UnmatchedTopPlane,
  MultipleEaveLevels,
  NotASlab,
  NonUniformThickness,
  ThicknessOutOfRange,
  VolumeMismatch,
  TooNarrow,
  TooManyPitches,
  NotAnExtrusion,
  TooManyPieces,
  SlopeWithoutEaves,
  UnderToleranceUnderside,
}
