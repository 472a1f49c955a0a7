using System;
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// The direction and depth a hosted opening lies in relative to the wall that hosts it.
/// </summary>
/// <param name="Direction">The unit direction the opening's length runs along, which is the wall's own.</param>
/// <param name="Facing">The unit direction its depth runs along, across the wall.</param>
/// <param name="RotationRadians">The rotation between the wall direction and the plan's X axis, about up.</param>
/// <param name="Length">How long the wall is.</param>
public sealed record HostedOpeningFrame(Vector3 Direction, Vector3 Facing, double RotationRadians, double Length)
{
    /// <summary>
    /// Shorter than this and the wall has no distinct direction to work from.
    /// </summary>
    private const double MinLength = 1e-9;

    /// <summary>
    /// A direction this close to reversed counts as reversed rather than off by rounding.
    /// </summary>
    private const double ReversedBelow = -0.5;

    /// <summary>
    /// A direction this close to a basis vector counts as that direction rather than off by rounding.
    /// </summary>
    private const double AlignedTolerance = 0.01;

    /// <summary>
    /// The frame of a wall running through two points, or null for one that has no length to take it from.
    /// </summary>
    public static HostedOpeningFrame For(Vector3 wallStart, Vector3 wallEnd)
    {
        double dx = wallEnd.X - wallStart.X;
        double dy = wallEnd.Y - wallStart.Y;
        // Only the plan components count; a difference in height between the two points adds no
        // length.
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < MinLength) return null;

        var direction = new Vector3(dx / length, dy / length, 0);
        // The wall direction turned a quarter turn anticlockwise in plan, so Facing is always a
        // unit vector at right angles to Direction.
        var facing = new Vector3(-direction.Y, direction.X, 0);
        // The angle is negated so it runs from the wall direction back to X; Normalize folds
        // exactly -π to π, keeping the result in (-π, π].
        double rotation = Normalize(-Math.Atan2(direction.Y, direction.X)) + 0;

        return new HostedOpeningFrame(direction, facing, rotation, length);
    }

    /// <summary>
    /// The footprint's centre moved along the host wall's own axis, or null when neither can be taken.
    /// </summary>
    /// <remarks>
    /// Only that axis is moved: across it the centre keeps its place, and its height is kept as it is.
    /// </remarks>
    public static Vector3? OriginOf(IReadOnlyList<Vector3> extentCorners, Vector3 wallStart, Vector3 wallEnd)
    {
        if (extentCorners == null || extentCorners.Count == 0) return null;

        HostedOpeningFrame frame = For(wallStart, wallEnd);
        if (frame == null) return null;

        Vector3 centre = OpeningFootprint.FromExtent(extentCorners).Centroid;
        // Projection of the centre onto the wall axis, measured from wallStart; a centre before
        // the start gives a negative value.
        double along = (centre.X - wallStart.X) * frame.Direction.X + (centre.Y - wallStart.Y) * frame.Direction.Y;
        // Keeps the origin within the wall's own length so the opening is not placed past either
        // end.
        along = HostWallMatcher.ClampIntoWall(along, frame.Length);

        // The offset across the wall is dropped, which puts the origin on the wall line in plan
        // while the height of the centre stays.
        return new Vector3(
            wallStart.X + frame.Direction.X * along,
            wallStart.Y + frame.Direction.Y * along,
            centre.Z);
    }

    /// <summary>
    /// Whether the instance's own hand is opposite to the wall's, so its length direction has to be taken reversed.
    /// </summary>
    public bool HandIsReversed(Vector3 instanceBasisX) => instanceBasisX.Dot(Direction) < ReversedBelow;

    /// <summary>
    /// Whether the instance's depth runs against the wall's facing.
    /// </summary>
    public bool FacingIsReversed(Vector3 instanceBasisY) => instanceBasisY.Dot(Facing) < ReversedBelow;

    /// <summary>
    /// Whether the instance lies with the wall in both of its directions.
    /// </summary>
    public bool IsAligned(Vector3 instanceBasisX, Vector3 instanceBasisY)
        => instanceBasisX.Dot(Direction) > 1 - AlignedTolerance && instanceBasisY.Dot(Facing) > 1 - AlignedTolerance;

    /// <summary>
    /// Whether an opening still lies with the wall.
    /// </summary>
    /// <remarks>
    /// An opening whose axes could not be taken is kept.
    /// </remarks>
    public bool Keeps((Vector3 Direction, Vector3 Facing)? axes)
        => !axes.HasValue || IsAligned(axes.Value.Direction, axes.Value.Facing);

    /// <summary>
    /// Only the single value -π is folded; Atan2 of a unit vector never yields below it.
    /// </summary>
    private static double Normalize(double radians) =>
        radians <= -Math.PI ? radians + 2 * Math.PI : radians;
}
