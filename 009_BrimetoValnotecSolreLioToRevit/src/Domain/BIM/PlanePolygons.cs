/*
 * Geometry helpers for closed polygons given as lists of (U, Z) vertices, where modulo indexing
 * joins the last vertex back to the first. The shoelace sum in SignedArea drives area, centroid,
 * orientation and the collapse check in Inset, and Counterclockwise produces the winding that
 * Inset and Contains expect. ConvexHull rounds points to three decimals and builds a hull;
 * Simplify drops nearly collinear vertices; ClipToRectangle chains four half-plane clips; SpanAtU
 * reads the vertical extent at one U. The class has no fields, so calls share no state and need no
 * order.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Small planar polygon helpers in the (u, z) plane.
/// </summary>
internal static class PlanePolygons
{
    internal readonly record struct Point(double U, double Z);

    /// <summary>
    /// Shoelace formula, positive for counterclockwise order with U to the right and Z up. For the
    /// unit square (0,0),(1,0),(1,1),(0,1), the cross terms are 0, 1, 1 and 0, which sum to 2 and
    /// give 1. An empty list yields 0.
    /// </summary>
    public static double SignedArea(IReadOnlyList<Point> polygon)
    {
        var sum = 0d;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            sum += a.U * b.Z - b.U * a.Z;
        }

        return sum / 2d;
    }

    public static double Area(IReadOnlyList<Point> polygon) => Math.Abs(SignedArea(polygon));

    public static Point Centroid(IReadOnlyList<Point> polygon)
    {
        var signedArea = SignedArea(polygon);
        // A zero-area polygon, such as collinear points, would divide by zero below, so the vertex
        // average is used instead. For an empty list, Average throws InvalidOperationException.
        if (Math.Abs(signedArea) < 1e-12)
            return new Point(polygon.Average(p => p.U), polygon.Average(p => p.Z));

        var u = 0d;
        var z = 0d;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var cross = a.U * b.Z - b.U * a.Z;
            u += (a.U + b.U) * cross;
            z += (a.Z + b.Z) * cross;
        }

        // The sign of the area cancels the sign of the sums, so either winding gives the same
        // centroid.
        return new Point(u / (6d * signedArea), z / (6d * signedArea));
    }

    public static List<Point> Counterclockwise(IReadOnlyList<Point> polygon) =>
        SignedArea(polygon) < 0d ? polygon.Reverse().ToList() : polygon.ToList();

    /// <summary>
    /// Checks that every non-degenerate turn at vertex b bends the same way, so both windings pass.
    /// Near-zero turns are skipped, and fewer than three points give true.
    /// </summary>
    public static bool IsConvex(IReadOnlyList<Point> polygon)
    {
        var sign = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var c = polygon[(i + 2) % polygon.Count];
            var cross = (b.U - a.U) * (c.Z - b.Z) - (b.Z - a.Z) * (c.U - b.U);
            if (Math.Abs(cross) < 1e-9) continue;
            var currentSign = Math.Sign(cross);
            if (sign != 0 && currentSign != sign) return false;
            sign = currentSign;
        }

        return true;
    }

    public static List<Point> ConvexHull(IEnumerable<Point> points)
    {
        // Rounding to three decimals lets Distinct, through record equality, merge points that
        // differ only by noise. Sorting by U then Z is required by the monotone chain below.
        var unique = points
            .Select(p => new Point(Math.Round(p.U, 3), Math.Round(p.Z, 3)))
            .Distinct()
            .OrderBy(p => p.U)
            .ThenBy(p => p.Z)
            .ToList();
        // With fewer than three points, the sorted distinct points come back as they are.
        if (unique.Count < 3)
            return unique;

        static double Cross(Point o, Point a, Point b) =>
            (a.U - o.U) * (b.Z - o.Z) - (a.Z - o.Z) * (b.U - o.U);

        var lower = new List<Point>();
        foreach (var point in unique)
        {
            // A turn that is not strictly left pops the point, so collinear points are dropped and
            // only corners stay.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= 0)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }

        var upper = new List<Point>();
        foreach (var point in Enumerable.Reverse(unique))
        {
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= 0)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }

        // Each chain ends on the other chain's first point, so both ends are dropped to avoid
        // duplicates. The result is counterclockwise, starting at the lowest U. Fully collinear
        // input leaves just the two end points.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        return lower.Concat(upper).ToList();
    }

    public static List<Point> Simplify(IReadOnlyList<Point> polygon, double tolerance)
    {
        var result = polygon.ToList();
        // Repeatedly removes the vertex closest to the line through its neighbours, but only when
        // that distance is strictly below tolerance. At least three vertices always remain.
        while (result.Count > 3)
        {
            var worstIndex = -1;
            var worstDistance = tolerance;
            for (var i = 0; i < result.Count; i++)
            {
                var previous = result[(i + result.Count - 1) % result.Count];
                var next = result[(i + 1) % result.Count];
                var distance = DistanceToLine(result[i], previous, next);
                if (distance < worstDistance)
                {
                    worstDistance = distance;
                    worstIndex = i;
                }
            }

            if (worstIndex < 0) break;
            result.RemoveAt(worstIndex);
        }

        return result;
    }

    /// <summary>
    /// Each lambda is non-negative on the kept side, so points on the rectangle's boundary survive.
    /// Disjoint input yields an empty list.
    /// </summary>
    public static List<Point> ClipToRectangle(
        IReadOnlyList<Point> polygon, double u0, double u1, double z0, double z1) =>
        ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(
                polygon.ToList(), p => p.U - u0),
                p => u1 - p.U),
                p => p.Z - z0),
                p => z1 - p.Z);

    /// <summary>
    /// Insets a convex counterclockwise polygon by offsetting each edge inward. Returns <c>null</c>
    /// when the offset collapses the polygon - the profile is narrower than 2 * distance somewhere.
    /// </summary>
    public static List<Point>? Inset(IReadOnlyList<Point> convexCounterclockwise, double distance)
    {
        var count = convexCounterclockwise.Count;
        if (count < 3) return null;

        // For each edge, this stores a point on the shifted edge plus its unit U component
        // (Direction) and unit Z component (Normal).
        var lines = new (Point Point, double Direction, double Normal)[count];
        for (var i = 0; i < count; i++)
        {
            var a = convexCounterclockwise[i];
            var b = convexCounterclockwise[(i + 1) % count];
            var du = b.U - a.U;
            var dz = b.Z - a.Z;
            var length = Math.Sqrt(du * du + dz * dz);
            if (length < 1e-9) return null;
            // Moving a by (-dz, du) times distance, the left normal, moves it inward for a
            // counterclockwise polygon.
            lines[i] = (new Point(a.U - (dz / length) * distance, a.Z + (du / length) * distance),
                du / length, dz / length);
        }

        var inset = new List<Point>(count);
        for (var i = 0; i < count; i++)
        {
            var previous = lines[(i + count - 1) % count];
            var current = lines[i];
            // A zero cross product of consecutive edge directions means the edges are parallel. In
            // that case the shifted start point of the current edge is used.
            var denominator = previous.Direction * current.Normal - previous.Normal * current.Direction;
            if (Math.Abs(denominator) < 1e-9)
            {
                inset.Add(current.Point);
                continue;
            }

            var du = current.Point.U - previous.Point.U;
            var dz = current.Point.Z - previous.Point.Z;
            // The parameter along the previous offset line where it meets the current offset line
            // gives the new corner.
            var t = (du * current.Normal - dz * current.Direction) / denominator;
            inset.Add(new Point(previous.Point.U + t * previous.Direction,
                previous.Point.Z + t * previous.Normal));
        }

        // Writing !(>) also rejects a NaN area. The containment check then catches corners pushed
        // outside the original polygon.
        if (!(SignedArea(inset) > 1e-9)) return null;
        return inset.All(p => Contains(convexCounterclockwise, p)) ? inset : null;
    }

    /// <summary>Top and bottom z of a convex profile polygon at the given u, or <c>null</c> when the
    /// vertical line does not cross it.</summary>
    public static (double Bottom, double Top)? SpanAtU(IReadOnlyList<Point> convex, double u)
    {
        var min = double.MaxValue;
        var max = double.MinValue;
        for (var i = 0; i < convex.Count; i++)
        {
            var a = convex[i];
            var b = convex[(i + 1) % convex.Count];
            // Edges wholly on one side of u are skipped. Vertical edges are skipped because they
            // would divide by zero, and their endpoints are still reached through the neighbouring
            // edges.
            if ((a.U - u) * (b.U - u) > 0d || Math.Abs(a.U - b.U) < 1e-12) continue;
            var z = a.Z + (b.Z - a.Z) * (u - a.U) / (b.U - a.U);
            min = Math.Min(min, z);
            max = Math.Max(max, z);
        }

        // min stays above max only when no edge was crossed.
        return min <= max ? (min, max) : null;
    }

    private static bool Contains(IReadOnlyList<Point> convexCounterclockwise, Point point)
    {
        for (var i = 0; i < convexCounterclockwise.Count; i++)
        {
            var a = convexCounterclockwise[i];
            var b = convexCounterclockwise[(i + 1) % convexCounterclockwise.Count];
            // A point lying right of any edge by more than 1e-6 is outside. Points on an edge
            // count as inside.
            if ((b.U - a.U) * (point.Z - a.Z) - (b.Z - a.Z) * (point.U - a.U) < -1e-6)
                return false;
        }

        return true;
    }

    private static double DistanceToLine(Point point, Point a, Point b)
    {
        var du = b.U - a.U;
        var dz = b.Z - a.Z;
        var length = Math.Sqrt(du * du + dz * dz);
        // When a and b coincide, the distance to the point a is used.
        return length < 1e-12
            ? Math.Sqrt(Math.Pow(point.U - a.U, 2) + Math.Pow(point.Z - a.Z, 2))
            : Math.Abs(du * (point.Z - a.Z) - dz * (point.U - a.U)) / length;
    }

    private static List<Point> ClipHalfPlane(
        List<Point> polygon, Func<Point, double> inside)
    {
        var result = new List<Point>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var point = polygon[i];
            var previous = polygon[(i + polygon.Count - 1) % polygon.Count];
            var pointInside = inside(point);
            var previousInside = inside(previous);
            // An inside point is kept, preceded by the crossing if the previous point was outside.
            // An outside point adds only the crossing, and only when the previous point was
            // inside.
            if (pointInside >= 0d)
            {
                if (previousInside < 0d) result.Add(Cut(previous, point, previousInside, pointInside));
                result.Add(point);
            }
            else if (previousInside >= 0d)
            {
                result.Add(Cut(previous, point, previousInside, pointInside));
            }
        }

        return result;
    }

    private static Point Cut(Point from, Point to, double fromSide, double toSide)
    {
        // Crossings are computed only when the two sides have opposite signs, so the denominator
        // is non-zero. For example, fromSide 2 and toSide -1 give t = 2/3.
        var t = fromSide / (fromSide - toSide);
        return new Point(from.U + t * (to.U - from.U), from.Z + t * (to.Z - from.Z));
    }
}
