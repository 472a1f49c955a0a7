using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Turns a slanted body out of its slanted ValnoTec frame and into the upright frame it is made in.
/// </summary>
/// <remarks>
/// The frame rotates about a horizontal axis across the lean direction, through the reading's pivot,
/// by the reading's measured angle.
/// </remarks>
internal sealed class SlantedWallFrame
{
    private readonly Vector3 _pivot;
    private readonly double _baseZ;
    private readonly double _slopeLength;
    private readonly double _leanX;
    private readonly double _leanY;
    private readonly double _cos;
    private readonly double _sin;
    private readonly double _angleDegrees;
    private readonly Vector3 _leanDirection;

    /// <param name="reading">Must be a slab reading.</param>
    public SlantedWallFrame(SlantedWallReading reading)
    {
        // Only a slab reading carries the pivot, lean and base-to-top extent the frame is built
        // from, so any other kind is refused before a field is set.
        if (reading.Kind != SlantKind.Slab)
        {
            throw new ArgumentException("A frame needs a slab reading.", nameof(reading));
        }

        _pivot = reading.Pivot;
        _leanDirection = reading.LeanDirection;
        _leanX = reading.LeanDirection.X;
        _leanY = reading.LeanDirection.Y;
        _angleDegrees = reading.AngleDegrees;
        double angle = reading.AngleDegrees * Math.PI / 180d;
        _cos = Math.Cos(angle);
        _sin = Math.Sin(angle);
        _baseZ = reading.BaseZ;
        // The slanted extent is the vertical rise over cos of the lean: a 10 ft rise at 60 degrees
        // gives a 20 ft slope. At 90 degrees cos is zero and the length runs to infinity.
        _slopeLength = (reading.TopZ - reading.BaseZ) / _cos;
    }

    /// <summary>One slanted point, out in the upright frame.</summary>
    public Vector3 Upright(Vector3 point) => Rotate(point - _pivot, _sin) + _pivot;

    /// <summary>One upright point, back in the slanted frame.</summary>
    public Vector3 Back(Vector3 point) => Rotate(point - _pivot, -_sin) + _pivot;

    /// <summary>
    /// A <b>direction</b> collected in the slanted frame, in the upright one.
    /// </summary>
    /// <remarks>
    /// Only the rotation applies: a direction takes no part of the translation about the pivot.
    /// </remarks>
    public Vector3 BackDirection(Vector3 direction) => Rotate(direction, -_sin);

    /// <summary>One measured face, out in the upright frame.</summary>
    public Face Upright(Face face) => face with
    {
        Vertices = [.. face.Vertices.Select(Upright)],
        Holes = [.. face.Holes.Select(hole => new FaceHole([.. hole.Vertices.Select(Upright)]))],
    };

    /// <summary>
    /// One wall segment, read in slanted coordinates and back in upright ones.
    /// </summary>
    /// <remarks>
    /// The segment's vertical extent is clamped to the slope's length before it is mapped back.
    /// </remarks>
    public WallSegment Back(WallSegment segment)
    {
        // Both ends are clamped into 0 to the slope length, so a segment past the top or below the
        // base collapses onto that edge instead of mapping beyond the slab.
        double low = Math.Clamp(segment.LevelOffset - _baseZ, 0d, _slopeLength);
        double high = Math.Clamp(segment.LevelOffset + segment.Height - _baseZ, 0d, _slopeLength);

        // Every plan point is lifted to the clamped bottom of the segment before turning back, so
        // start, end and arc midpoint share one height on the slope.
        Vector3 Line(Vector3 point) => Back(new Vector3(point.X, point.Y, _baseZ + low));

        Vector3 start = Line(segment.Start);
        Vector3 end = Line(segment.End);

        // The end takes the start's Z so the mapped base line stays level even if rounding in the
        // rotation drifts it.
        WallSegment result = segment with
        {
            Start = start,
            End = new Vector3(end.X, end.Y, start.Z),
            ArcMidPoint = segment.ArcMidPoint is { } midPoint ? Line(midPoint) : null,
            LevelOffset = _baseZ + low * _cos,
            Height = (high - low) * _cos,
        };

        // Samples are clamped in Z to the slab's vertical range, not to the slope length, because
        // they are still surface points in slanted coordinates.
        Vector3 BackSurface(Vector3 point)
        {
            Vector3 clamped = new(point.X, point.Y, Math.Clamp(point.Z, _baseZ, _baseZ + _slopeLength));
            return Back(clamped);
        }

        // Null sample and hole lists stay null rather than turning into empty lists.
        result = result with
        {
            HeadSamples = segment.HeadSamples?.Select(BackSurface).ToList(),
            FootSamples = segment.FootSamples?.Select(BackSurface).ToList(),
            Holes = segment.Holes?.Select(BackHole).ToList(),
            DoorHoles = segment.DoorHoles?.Select(BackHole).ToList(),
            Slant = new WallSlant(_angleDegrees, _leanDirection),
        };

        return result;
    }

    /// <summary>
    /// One hole, read in slanted coordinates and back in upright ones.
    /// </summary>
    /// <remarks>
    /// The boundaries and centroids are mapped as points; the normal turns as a direction.
    /// </remarks>
    private WallHole BackHole(WallHole hole) => hole with
    {
        FrontBoundary = [.. hole.FrontBoundary.Select(Back)],
        BackBoundary = hole.BackBoundary is { } backBoundary ? [.. backBoundary.Select(Back)] : null,
        Normal = BackDirection(hole.Normal),
        FrontCentroid = Back(hole.FrontCentroid),
        BackCentroid = hole.BackCentroid is { } backCentroid ? Back(backCentroid) : null,
    };

    /// <summary>
    /// Rotation about the horizontal axis across the lean, by the frame's angle.
    /// </summary>
    /// <remarks>Going back uses <c>-sin</c>; going upright uses <c>+sin</c>.</remarks>
    private Vector3 Rotate(Vector3 v, double sin)
    {
        // Splits the vector into its horizontal component along the lean (depth) and the part left
        // over across it; only depth and Z are rotated.
        double depth = v.X * _leanX + v.Y * _leanY;
        double across = v.X - depth * _leanX;
        // The Y left after taking out depth; named z, but it is the across part's Y component,
        // recombined below.
        double z = v.Y - depth * _leanY;

        // A plane rotation in the depth–Z plane; the sign passed as sin picks the direction, so
        // Upright and Back undo each other.
        double newDepth = depth * _cos - v.Z * sin;
        double newZ = depth * sin + v.Z * _cos;

        // The across part is untouched, which keeps the rotation axis horizontal and perpendicular
        // to the lean.
        return new Vector3(across + newDepth * _leanX, z + newDepth * _leanY, newZ);
    }
}
