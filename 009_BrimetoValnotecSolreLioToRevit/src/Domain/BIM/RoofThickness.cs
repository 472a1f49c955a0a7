using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// One top plane and the underside opposite it, with how far apart the two are.
/// </summary>
/// <remarks>
/// **Top** is the plane as <see cref="RoofPlanes"/> grouped it. **Perpendicular** is the gap
/// measured along the underside's normal. **Underside** is the opposing plane with the
/// smallest positive gap. Both are absent when nothing opposes the top.
///
/// **Vertical** is the gap as a vertical distance: the perpendicular over the top's
/// <c>|Normal.Z|</c>. It is absent when the perpendicular is, or when the top's normal has no
/// vertical part.
/// </remarks>
internal sealed record RoofThicknessPair(RoofPlane Top, double? Perpendicular, RoofPlane? Underside = null)
{
    /// <summary>The perpendicular gap as a vertical distance from the top plane: <c>Perpendicular</c> over the top's <c>|Normal.Z|</c>.</summary>
    public double? Vertical
    {
        get
        {
            if (Perpendicular is not double perpendicular)
            {
                return null;
            }

            var slope = Math.Abs(Top.Normal.Z);
            // Dividing by |nz| turns the perpendicular gap into a vertical one. For a 30° slope,
            // nz ≈ 0.866, so a gap of 0.2 becomes about 0.231.
            return slope < 1e-9 ? null : perpendicular / slope;
        }
    }
}

/// <summary>
/// Measures the gap between a body's top planes and the undersides opposite them.
/// </summary>
/// <remarks>
/// The undersides considered are those whose normal opposes the top's within half a degree.
/// Among those, the nearest with a positive gap is the surface the top rests on.
///
/// A top with no opposing underside is reported anyway, with no thickness.
/// </remarks>
internal static class RoofThickness
{
    /// <summary>
    /// How far from exactly opposite a pair's normals may turn, in degrees.
    /// </summary>
    public const double AngleToleranceDegrees = 0.5;

    /// <summary>
    /// This is the cosine of AngleToleranceDegrees, written out again as 0.5. The two only stay in
    /// step if both are changed together.
    /// </summary>
    private static readonly double OppositeDot = -Math.Cos(0.5 * Math.PI / 180.0);
    /// <summary>
    /// Bounds that merely touch, or overlap by no more than this margin, do not count as
    /// overlapping.
    /// </summary>
    private const double OverlapMargin = 0.001;

    /// <summary>
    /// Pairs every top plane with the nearest opposing underside. A top with no opposing
    /// underside is paired with nothing.
    /// </summary>
    public static IReadOnlyList<RoofThicknessPair> Pairs(IReadOnlyList<RoofPlane> planes)
    {
        // Each top is matched independently, so one underside can be paired with several tops.
        var undersides = planes.Where(p => p.Class == RoofPlaneClass.Underside).ToList();

        return planes
            .Where(p => p.Class == RoofPlaneClass.Top)
            .Select(top => NearestPair(top, undersides))
            .ToList();
    }

    /// <summary>
    /// <see cref="Pairs"/>, restricted to undersides whose plan bounds overlap the top's. When
    /// none of those yields an underside, the plain nearest of all undersides is taken.
    /// </summary>
    public static IReadOnlyList<RoofThicknessPair> PairsOverlapping(
        IReadOnlyList<RoofPlane> planes, IReadOnlyList<Face> faces)
    {
        var undersides = planes.Where(p => p.Class == RoofPlaneClass.Underside)
            .Select(p => (Plane: p, Bounds: PlanBounds(p, faces)))
            .ToList();

        return planes
            .Where(p => p.Class == RoofPlaneClass.Top)
            .Select(top =>
            {
                var bounds = PlanBounds(top, faces);
                var overlapping = undersides
                    .Where(under => Overlap(bounds, under.Bounds))
                    .Select(under => under.Plane)
                    .ToList();
                var first = NearestPair(top, overlapping);
                // The fallback searches all undersides, overlapping or not. A top's result can
                // therefore come from a surface outside its plan.
                return first.Underside is not null
                    ? first
                    : NearestPair(top, undersides.Select(under => under.Plane).ToList());
            })
            .ToList();
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) PlanBounds(RoofPlane plane, IReadOnlyList<Face> faces)
    {
        // Face indices refer to the list that Group was given, so this faces list must be that
        // same list.
        var points = plane.Faces.SelectMany(index => faces[index].Vertices).ToList();
        return (
            points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y));
    }

    private static bool Overlap(
        (double MinX, double MinY, double MaxX, double MaxY) a,
        (double MinX, double MinY, double MaxX, double MaxY) b) =>
        Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX) > OverlapMargin &&
        Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY) > OverlapMargin;

    private static RoofThicknessPair NearestPair(RoofPlane top, IReadOnlyList<RoofPlane> undersides)
    {
        double? nearest = null;
        RoofPlane? pair = null;
        foreach (var under in undersides)
        {
            // The dot product of two unit normals is at most -cos 0.5°, about -0.99996, only when
            // they are within half a degree of opposite.
            if (RoofFaceMath.Dot(top.Normal, under.Normal) <= OppositeDot)
            {
                // The gap it opens, along the underside's normal. Only when positive.
                var split = RoofFaceMath.Dot(under.Normal, under.Point - top.Point);
                // A zero or negative gap means the underside lies on or above the top, so it is
                // skipped. On a tie, the first underside found is kept.
                if (split > 0.0 && (nearest is null || split < nearest.Value))
                {
                    nearest = split;
                    pair = under;
                }
            }
        }

        return new RoofThicknessPair(top, nearest, pair);
    }
}
