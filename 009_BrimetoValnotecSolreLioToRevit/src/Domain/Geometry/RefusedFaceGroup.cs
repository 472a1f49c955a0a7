using Vector3 = Tekla.Common.Geometry.Vector3;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Partitions coplanar faces the Revit builder refuses into sub-groups it accepts, so an unbuildable
/// face becomes a small slab instead of no slab at all.
/// </summary>
public static class RefusedFaceGroup
{
    // |Sin| of the angle two segments may subtend and still read as retracing one another. Kept well
    // under a real angle and well over arithmetic noise.
    private const double ParallelSine = 1e-4;

    // Edges shorter than this fraction of the overlap tolerance are junction slivers, never chords;
    // rejecting them keeps a zero-length edge from anchoring a spurious retrace at a single point.
    private const double DegenerateEdgeFraction = 1e-6;

    /// <summary>
    /// True when the outline or one of its holes walks along itself: two segments of one loop that lie on
    /// a line and overlap, or two non-adjacent vertices that coincide.
    /// </summary>
    public static bool Retraces(Face face, double tolerance)
        => Retraces(face.Vertices, tolerance)
           || face.Holes.Any(hole => Retraces(hole.Vertices, tolerance));

    public static bool Retraces(IReadOnlyList<Vector3> loop, double tolerance)
    {
        // Every pair of segments is compared, so the cost grows with the square of the loop's
        // vertex count.
        var n = loop.Count;
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                // Adjacent vertices are the two ends of one segment, so only non-adjacent ones may coincide.
                var adjacent = j == i + 1 || (i == 0 && j == n - 1);
                if (!adjacent && Distance(loop[i], loop[j]) < tolerance) { return true; }

                // The index wraps, so the last segment runs from the final vertex back to the
                // first.
                if (CollinearOverlap(loop[i], loop[(i + 1) % n], loop[j], loop[(j + 1) % n], tolerance))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool CollinearOverlap(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, double tolerance)
    {
        var aDir = Subtract(a1, a0);
        var bDir = Subtract(b1, b0);

        var aLen = Length(aDir);
        var bLen = Length(bDir);
        var slack = tolerance * DegenerateEdgeFraction;
        // A near-zero length would make the parallel test below divide by almost nothing.
        if (aLen < slack || bLen < slack) { return false; }

        // Segments that are not parallel cannot retrace one another.
        if (Length(Cross(aDir, bDir)) / (aLen * bLen) > ParallelSine) { return false; }

        // Both ends of b must lie on a's line; parallel but offset segments do not retrace.
        if (DistanceToLine(b0, a0, aDir, aLen) > tolerance || DistanceToLine(b1, a0, aDir, aLen) > tolerance)
        {
            return false;
        }

        // Projections of b's ends along a, measured from a0; a itself spans 0 to aLen.
        var t0 = Dot(Subtract(b0, a0), aDir) / aLen;
        var t1 = Dot(Subtract(b1, a0), aDir) / aLen;
        // The shared length of [0, aLen] and [min t, max t]; a negative value means no overlap.
        // For example, aLen 10 with t 8 and 14 gives 10 − 8 = 2.
        var overlap = Math.Min(aLen, Math.Max(t0, t1)) - Math.Max(0.0, Math.Min(t0, t1));
        return overlap > tolerance;
    }

    private static double DistanceToLine(Vector3 point, Vector3 origin, Vector3 direction, double directionLength)
        => Length(Cross(Subtract(point, origin), direction)) / directionLength;

    private static Vector3 Subtract(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Vector3 Cross(Vector3 a, Vector3 b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static double Length(Vector3 v) => Math.Sqrt(Dot(v, v));

    private static double Distance(Vector3 a, Vector3 b) => Length(Subtract(a, b));

    /// <summary>
    /// Partitions <paramref name="items"/>, refused as one group, into parts the builder accepts, by
    /// bisecting recursively until a part succeeds. Every item lands in exactly one place: a succeeding
    /// part, <see cref="PartitionResult{T}.LeftOut"/>, or <see cref="PartitionResult{T}.Untried"/>. The
    /// build attempt itself is injected to keep this pure and testable.
    /// </summary>
    public static PartitionResult<T> Split<T>(
        IReadOnlyList<T> items,
        Func<IReadOnlyList<T>, bool> canBuild,
        int maxParts = int.MaxValue)
    {
        var parts = new List<IReadOnlyList<T>>();
        var leftOut = new List<T>();
        var untried = new List<T>();

        if (items.Count == 0)
        {
            return new PartitionResult<T>(parts, leftOut, untried);
        }

        // The whole group is tried first, so a group that builds costs a single call.
        if (canBuild(items))
        {
            parts.Add(items);
        }
        else
        {
            SplitRefused(items, canBuild, maxParts, parts, leftOut, untried);
        }

        return new PartitionResult<T>(parts, leftOut, untried);
    }

    private static void SplitRefused<T>(
        IReadOnlyList<T> refused,
        Func<IReadOnlyList<T>, bool> canBuild,
        int maxParts,
        List<IReadOnlyList<T>> parts,
        List<T> leftOut,
        List<T> untried)
    {
        // A single refused item cannot be split further, so it is left out.
        if (refused.Count == 1)
        {
            leftOut.Add(refused[0]);
            return;
        }

        // Halve the group and try each half, splitting a refused half further.
        var split = refused.Count / 2;
        // With an odd count the second half is one item larger; for example, 5 gives halves of 2
        // and 3.
        IReadOnlyList<T>[] halves = [refused.Take(split).ToList(), refused.Skip(split).ToList()];
        foreach (var half in halves)
        {
            // Once the part limit is reached, the remaining halves are recorded as untried without
            // calling canBuild.
            if (parts.Count >= maxParts)
            {
                untried.AddRange(half);
            }
            else if (canBuild(half))
            {
                parts.Add(half);
            }
            else
            {
                SplitRefused(half, canBuild, maxParts, parts, leftOut, untried);
            }
        }
    }
}
