using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// One extracted ValnoTec Curtain Wall segment (a straight slab, an arc
/// polyline sub-slab, or a chain-end border segment), expressed in the
/// model working frame (metres, z-up). The shared <see cref="Geometry.CurtainWallMapper"/>
/// converts these into <see cref="Host.CurtainWallElement"/>s on the
/// ExtractorApi path; the live Revit inverse mirrors the construction in
/// <see cref="Revit.RevitCurtainWallApplier"/>.
/// </summary>
public record CurtainWallSegment(
  Vector3 Start,
  Vector3 End,
  double Height,
  /// <summary>Metres. Offsets the level when non-zero; shared across the entity.</summary>
  double LevelOffset,
  /// <summary>Arc midpoint (world metres). null for straight segments.</summary>
  Vector3? ArcMidPoint = null,
  /// <summary>True for the chain ends which carry the global-min edge — they
  /// own their own perimeter frame (<see cref="CurtainWallFrame"/>). Interior
  /// sub-slabs of an arc chain leave it false and keep a single open panel.</summary>
  bool OwnsEndBorder = false,
  /// <summary>Per-panel perimeter outline (in ValnoTec working metres, z-up),
  /// outer-boundary first. First frame-region vertex is the global-min edge.</summary>
  IReadOnlyList<Vector3>? Outline = null,
  /// <summary>ValnoTec's reported slab thickness in metres (inches × 0.0254).
  /// Zero when the source did not report one.</summary>
  double SourceDepth = 0,
  /// <summary>SU banded-wall corner slant of the owning wall (layer 2
  /// ValueLength) for chain seams the <see cref="WallSlant"/>
  /// cutter can jointly resolve; null keeps exact miters.</summary>
  WallSlant? Slant = null)
{
  /// <summary>
  /// Depth threshold (0.15 m expressed in feet); a source depth above it
  /// is reported.
  /// </summary>
  public const double ReportedDepthFt = 0.49212598425196846;

  /// <summary>
  /// Compares metres with a feet threshold: SourceDepth is documented in metres but ReportedDepthFt
  /// is 0.15 m expressed in feet (0.15 / 0.3048 ≈ 0.492). A depth equal to the threshold is not
  /// reported; only a strictly greater one is.
  /// </summary>
  public bool HasDepthToReport => SourceDepth > ReportedDepthFt;

  /// <summary>True when <see cref="ArcMidPoint"/> is set.</summary>
  public bool IsArc => ArcMidPoint != null;

  /// <summary>
  /// All-zero placeholder: Start and End coincide at the origin, so the segment has zero length and
  /// zero height. It is straight (ArcMidPoint null, so IsArc is false), owns no end border, has no
  /// outline, carries no source depth and keeps exact miters.
  /// </summary>
  public static CurtainWallSegment GetDefault() => new(
    Vector3.Zero,
    Vector3.Zero,
    0,
    0,
    null,
    false,
    null,
    0,
    null);
}

/// <summary>A mullion axis that cuts between panels in Revit's deep-copy
/// model. Carried per-segment in metres on the ExtractorApi path and in
/// feet on the live path; the metres→feet conversion lives in
/// <see cref="Geometry.CurtainWallMapper"/>.</summary>
public record CurtainWallMullionPost(
  Vector3 Position,
  double WidthFt);

/// <summary>A horizontal transom axis at a fixed elevation.</summary>
public record CurtainWallTransom(
  Vector3 Position,
  double ElevationFt,
  double HeightFt);

/// <summary>Authored border `<Frame>` (SU_TB_CURTAIN_WALL_EX).</summary>
public record CurtainWallFrame(
  double VerticalWidthFt,
  double HorizontalHeightFt,
  double DepthFt,
  Material? Material = null,
  /// <summary>Authored border-mullion (MFactoryMullion) dims — independent
  /// of the frame member (petite U-channel) size. Null falls back to
  /// <see cref="VerticalWidthFt"/>/<see cref="HorizontalHeightFt"/>.</summary>
  double? BorderVerticalWidthFt = null,
  double? BorderHorizontalHeightFt = null);
