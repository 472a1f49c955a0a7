using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>A roof's thickness at a horizontal point: the faces it is bounded by.</summary>
/// <param name="Underside">The roof's under-face height.</param>
/// <param name="Top">The roof's top-face height.</param>
public readonly record struct RoofBand(double Underside, double Top);

/// <summary>
/// Whether the wall's head tracks the roof it is supposed to meet.
/// </summary>
public sealed record WallRoofFitResult(
  bool Follows,
  int Samples,
  int Covered,
  double Worst,
  string Reason);

/// <summary>
/// Scores the top of a wall against a roof, at the wall's centreline.
/// </summary>
public static class WallRoofFit
{
  /// <summary>
  /// The largest gap, in feet, that still counts as the head tracking the roof.
  /// </summary>
  internal const double Tolerance = 0.05;

  /// <summary>
  /// The lowest number of covered sample points to go on, so a head that meets the roof at a
  /// single spot is not mistaken for one that tracks it along its length.
  /// </summary>
  private const int MinCovered = 2;

  /// <summary>
  /// Scores <paramref name="head"/> against the roof that <paramref name="roofAt"/> bounds,
  /// where it reports one at all.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Sample points the roof does not cover come back empty and are not compared; the rest are
  /// measured against the roof's underside and top, and the gap is whichever side they lie
  /// beyond.
  /// </para>
  /// <para>
  /// The worst gap is reported, not an average, so a single bad spot is not diluted away.
  /// </para>
  /// </remarks>
  public static WallRoofFitResult Evaluate(
    IReadOnlyList<Tekla.Common.Geometry.Vector3> head,
    System.Func<Tekla.Common.Geometry.Vector2, RoofBand?> roofAt)
  {
    var covered = 0;
    var worst = 0.0;
    var worstAbove = false;
    var worstAt = default(Tekla.Common.Geometry.Vector3);

    foreach (var h in head)
    {
      if (roofAt(new Tekla.Common.Geometry.Vector2(h.X, h.Y))
        is not { } band)
        continue;

      covered++;

      var under = band.Underside - h.Z;
      var above = h.Z - band.Top;
      // Inside the band both differences are negative, so the gap is negative and never beats the
      // starting worst of zero. For example, with underside 10, top 11 and head 10.5, the gap is
      // -0.5 and the point counts as a fit.
      var gap = Math.Max(under, above);

      // A strict comparison keeps the first point reached when two gaps are equal.
      if (gap <= worst)
        continue;

      worst = gap;
      worstAt = h;
      // On a tie the gap is reported as above the top.
      worstAbove = above >= under;
    }

    // Both conditions must hold. A head with too few covered points fails even when its worst gap
    // is zero.
    var follows = covered >= MinCovered && worst <= Tolerance;

    // The location is printed only when the worst gap exceeds the tolerance, so it always comes
    // from a real sample. The sample count includes points the roof does not cover.
    return new(
      follows,
      head.Count,
      covered,
      worst,
      follows
        ? string.Empty
        : covered < MinCovered
          ? string.Create(
              CultureInfo.InvariantCulture,
              $"the roof is over {covered} of {head.Count} sample(s)")
          : string.Create(
              CultureInfo.InvariantCulture,
              $"the head is {worst:0.###} ft {
                (worstAbove ? "above the top" : "below the underside")
              } of the roof at ({worstAt.X:0.###}, {worstAt.Y:0.###})"));
  }
}
