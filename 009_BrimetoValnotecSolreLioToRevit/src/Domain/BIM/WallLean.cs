using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Tells leaning walls from upright ones and, for a leaning wall, reads the lean direction off its end faces.
/// </summary>
public static class WallLean
{
    /// <summary>A lean at or below this many degrees counts as upright.</summary>
    public const double UprightLimitDegrees = 4;

    /// <summary>The steepest lean, in degrees, that is still read as a lean.</summary>
    public const double MaxLeanDegrees = 85;

    /// <summary>
    /// The angle within which two skin faces count as facing the same horizontal direction.
    /// </summary>
    public const double SameDirectionToleranceDegrees = 1;

    /// <summary>The widest spread, in degrees, between lean directions of one wall.</summary>
    public const double MaxLeanSpreadDegrees = 2;

    /// <summary>A point within this distance of a plane lies in the plane.</summary>
    public const double OnPlaneToleranceFt = 0.01;

    /// <summary>The least mean face area a horizontal direction needs.</summary>
    public const double MinMeanFaceAreaSqFt = 1.0;

    /// <summary>The least share of leaning skin for a direction to count as a lean.</summary>
    public const double MinLeaningShare = 0.30;

    /// <summary>A side needs this much skin of its own and not a sliver of it.</summary>
    public const double MinSideShare = 0.25;

    /// <summary>This much vertical surface means the member is not a leaning one.</summary>
    public const double MaxUprightShare = 0.25;

    /// <summary>The least share of leaning bodies for an element to count as leaning.</summary>
    public const double MinLeaningBodiesShare = 0.30;

    /// <summary>The least number of distinct leaning directions.</summary>
    public const int MinCurvedDirections = 3;

    /// <summary>The step, in feet, taken off each side of a plane.</summary>
    public const double SideStepFt = 0.02;

    /// <summary>The least share that must lie on both sides of a plane.</summary>
    public const double MinBothSidesShare = 0.10;

    /// <summary>
    /// Two lean directions whose dot product is below this count as opposite.
    /// </summary>
    public const double OppositeLeanDot = -0.10;

    /// <summary>The scale vertices are rounded to when they are used as keys.</summary>
    public const double VertexKeyScale = 10000;

    /// <summary>A three-vertex outline shorter than this leaves no plane to measure a normal from.</summary>
    public const double DegenerateNormal = 1e-9;

    /// <summary>A facet whose own normal rounds to nothing stands in no direction.</summary>
    public const double ZeroNormal = 1e-12;

    /// <summary>
    /// A hole's edge shorter than this does not pair into a segment.
    /// </summary>
    public const double MinSegmentLengthFt = 1e-9;

    /// <summary>The sine between two segments' boundary directions above which the holes are related.</summary>
    public const double HolePairingSine = 0.10;

    /// <summary>The sine between two holes' boundary directions up to which they still pair.</summary>
    public const double MaxHolePairingSine = 0.99;

    /// <summary>
    /// The angle of the normal above the horizontal plane, in degrees, from 0 to 90; only the size
    /// of Z counts, so a normal pointing down reads the same as one pointing up.
    /// </summary>
    public static double LeanDegrees(Vector3 normal)
    {
        // The normal need not be of unit length; it is divided by its own length below.
        double length = Math.Sqrt((normal.X * normal.X) + (normal.Y * normal.Y) + (normal.Z * normal.Z));
        // A normal shorter than ZeroNormal gives 0, so it reads as upright rather than dividing by
        // nearly nothing. Min(1, ...) keeps rounding from pushing Asin past its domain: a normal
        // (0, 0, 2) gives exactly 90.
        return length < ZeroNormal ? 0 : Math.Asin(Math.Min(1, Math.Abs(normal.Z) / length)) * 180 / Math.PI;
    }
}
