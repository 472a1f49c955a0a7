using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Plan (XY) geometry helpers over Tekla 2D vectors; list inputs are read and never modified.
/// </summary>
public static class Geometry2D
{
    /// <summary>Distance below which a point counts as lying on an edge or a vertex.</summary>
    private const double BoundaryTolerance = 1e-6;

    /// <summary>Lengths and areas below this are degenerate.</summary>
    private const double Epsilon = 1e-9;

    /// <summary>Sine of the largest angle between two edges that still counts as parallel.</summary>
    private const double ParallelTolerance = 1e-2;

    /// <summary>One edge of a polygon, from <see cref="P1"/> to <see cref="P2"/>.</summary>
    public sealed class Edge
    {
        public Edge(Vector2 p1, Vector2 p2, int index)
        {
            P1 = p1;
            P2 = p2;
            Index = index;
            Length = DistanceBetweenPoints(p1, p2);
            Vector = Length < Epsilon ? new Vector2(0, 0) : Scale(p2 - p1, 1d / Length);
        }

        public Vector2 P1 { get; }
        public Vector2 P2 { get; }

        /// <summary>Position of the edge in the list it was built for.</summary>
        public int Index { get; }

        public double Length { get; }

        /// <summary>Unit direction from P1 to P2; zero for a degenerate edge.</summary>
        public Vector2 Vector { get; }
    }

    /// <summary>A closed plan polygon.</summary>
    public sealed record Polygon2D(List<Vector2> Vertices);

    /// <summary>A plan outline with its holes.</summary>
    public sealed record Footprint(List<Vector2> Vertices, List<Polygon2D> Holes);

    public static Vector2 Scale(Vector2 vector, double factor) => new Vector2(vector.X * factor, vector.Y * factor);

    public static Vector2 MidPoint(Vector2 a, Vector2 b) => new Vector2((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    public static double DistanceBetweenPoints(Vector2 a, Vector2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Vertex average; the origin for an empty list.</summary>
    public static Vector2 CalculateCentroid(List<Vector2> vertices) =>
        vertices == null || vertices.Count == 0
            ? new Vector2(0, 0)
            : new Vector2(vertices.Average(v => v.X), vertices.Average(v => v.Y));

    /// <summary>Unsigned area (shoelace).</summary>
    public static double PolygonArea(List<Vector2> vertices) => Math.Abs(SignedArea(vertices));

    /// <summary>Shortest distance from a point to the segment a–b.</summary>
    public static double DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < Epsilon * Epsilon)
        {
            return DistanceBetweenPoints(point, a);
        }

        double t = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return DistanceBetweenPoints(point, new Vector2(a.X + t * dx, a.Y + t * dy));
    }

    public static bool IsPointOnLineSegment(Vector2 point, Vector2 a, Vector2 b) =>
        DistanceToSegment(point, a, b) <= BoundaryTolerance;

    public static bool IsPointOnPolygonBoundary(Vector2 point, List<Vector2> polygon) =>
        Enumerable.Range(0, polygon.Count).Any(i => IsPointOnLineSegment(point, polygon[i], polygon[(i + 1) % polygon.Count]));

    /// <summary>
    /// Ray casting; the answer for a point exactly on an edge is not defined, callers that care
    /// test <see cref="IsPointOnPolygonBoundary"/> first.
    /// </summary>
    public static bool IsPointInsidePolygon(Vector2 point, List<Vector2> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Y > point.Y) != (b.Y > point.Y)
                && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Inside or on the boundary.</summary>
    public static bool IsPointInPolygon(Vector2 point, List<Vector2> polygon) =>
        polygon != null && polygon.Count >= 3
        && (IsPointOnPolygonBoundary(point, polygon) || IsPointInsidePolygon(point, polygon));

    public static bool IsPointInAnyHole(Vector2 point, List<List<Vector2>> holes) =>
        holes != null && holes.Any(hole => hole != null && hole.Count >= 3 && IsPointInsidePolygon(point, hole));

    /// <summary>True when the segments p–q and r–s cross or touch.</summary>
    public static bool DoEdgesIntersect(Vector2 p, Vector2 q, Vector2 r, Vector2 s)
    {
        double d1 = Cross(r, s, p), d2 = Cross(r, s, q), d3 = Cross(p, q, r), d4 = Cross(p, q, s);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        return IsPointOnLineSegment(p, r, s) || IsPointOnLineSegment(q, r, s)
            || IsPointOnLineSegment(r, p, q) || IsPointOnLineSegment(s, p, q);
    }

    /// <summary>Four vertices and every edge parallel to X or Y.</summary>
    public static bool IsSimpleRectangle(List<Vector2> polygon)
    {
        if (polygon == null || polygon.Count != 4)
        {
            return false;
        }

        for (int i = 0; i < 4; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % 4];
            var c = polygon[(i + 2) % 4];
            bool firstAlongX = Math.Abs(a.Y - b.Y) <= BoundaryTolerance && Math.Abs(a.X - b.X) > BoundaryTolerance;
            bool firstAlongY = Math.Abs(a.X - b.X) <= BoundaryTolerance && Math.Abs(a.Y - b.Y) > BoundaryTolerance;
            bool nextAlongX = Math.Abs(b.Y - c.Y) <= BoundaryTolerance && Math.Abs(b.X - c.X) > BoundaryTolerance;
            bool nextAlongY = Math.Abs(b.X - c.X) <= BoundaryTolerance && Math.Abs(b.Y - c.Y) > BoundaryTolerance;
            if (!(firstAlongX && nextAlongY) && !(firstAlongY && nextAlongX))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Parallel edges that run in opposite directions.</summary>
    public static bool IsOpposingParallel(Edge a, Edge b) =>
        a.Length >= Epsilon && b.Length >= Epsilon
        && Math.Abs(a.Vector.X * b.Vector.Y - a.Vector.Y * b.Vector.X) <= ParallelTolerance
        && a.Vector.X * b.Vector.X + a.Vector.Y * b.Vector.Y < 0;

    /// <summary>Distance from the middle of <paramref name="b"/> to the line through <paramref name="a"/>.</summary>
    public static double GetPerpendicularDistance(Edge a, Edge b)
    {
        var mid = MidPoint(b.P1, b.P2);
        return Math.Abs(a.Vector.X * (mid.Y - a.P1.Y) - a.Vector.Y * (mid.X - a.P1.X));
    }

    /// <summary>Foot of the perpendicular from the point to the (unbounded) line of the edge.</summary>
    public static Vector2 ProjectPointOntoLine(Vector2 point, Edge edge)
    {
        double along = (point.X - edge.P1.X) * edge.Vector.X + (point.Y - edge.P1.Y) * edge.Vector.Y;
        return new Vector2(edge.P1.X + edge.Vector.X * along, edge.P1.Y + edge.Vector.Y * along);
    }

    /// <summary>
    /// Same number of vertices, each within the tolerance of its match, for any start vertex and
    /// either winding.
    /// </summary>
    public static bool ArePolygonsMatching(List<Vector2> a, List<Vector2> b, double tolerance)
    {
        if (a == null || b == null || a.Count != b.Count)
        {
            return false;
        }

        int n = a.Count;
        for (int offset = 0; offset < n; offset++)
        {
            bool forward = true, backward = true;
            for (int i = 0; i < n && (forward || backward); i++)
            {
                forward &= DistanceBetweenPoints(a[i], b[(offset + i) % n]) <= tolerance;
                backward &= DistanceBetweenPoints(a[i], b[((offset - i) % n + n) % n]) <= tolerance;
            }

            if (forward || backward)
            {
                return true;
            }
        }

        return n == 0;
    }

    /// <summary>
    /// Groups polygons that overlap or touch, directly or through others of the group.
    /// </summary>
    public static List<List<Polygon2D>> GroupConnectedPolygon(List<Polygon2D> polygons)
    {
        var group = Enumerable.Range(0, polygons.Count).ToArray();
        int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);

        for (int i = 0; i < polygons.Count; i++)
        {
            for (int j = i + 1; j < polygons.Count; j++)
            {
                if (Root(i) != Root(j) && AreConnected(polygons[i].Vertices, polygons[j].Vertices))
                {
                    group[Root(i)] = Root(j);
                }
            }
        }

        return Enumerable.Range(0, polygons.Count)
            .GroupBy(Root)
            .Select(g => g.Select(i => polygons[i]).ToList())
            .ToList();
    }

    /// <summary>
    /// Outer outline of the union of the polygons (each read in plan); null when they cover no
    /// area. Edges shared by two polygons or lying inside another polygon are dropped, the rest
    /// are chained into loops and the largest loop is the footprint.
    /// </summary>
    public static Polygon2D? FindFootPrint(List<Polygon2D> polygons)
    {
        var rings = polygons
            .Select(p => p.Vertices)
            .Where(v => v != null && v.Count >= 3 && PolygonArea(v) > Epsilon)
            .Select(v => SignedArea(v) < 0 ? Enumerable.Reverse(v).ToList() : v.ToList())
            .ToList();
        if (rings.Count == 0)
        {
            return null;
        }

        var edges = new List<(Vector2 A, Vector2 B)>();
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            for (int i = 0; i < ring.Count; i++)
            {
                foreach (var piece in SplitAtOthers(ring[i], ring[(i + 1) % ring.Count], rings))
                {
                    var mid = MidPoint(piece.A, piece.B);
                    bool covered = rings.Where((other, k) => k != r)
                        .Any(other => IsPointInsidePolygon(mid, other) && !IsPointOnPolygonBoundary(mid, other));
                    if (!covered)
                    {
                        edges.Add(piece);
                    }
                }
            }
        }

        // Coincident edges: the same direction twice is one edge, opposite directions are a seam.
        var kept = new List<(Vector2 A, Vector2 B)>();
        foreach (var edge in edges)
        {
            if (kept.Any(k => Same(k.A, edge.A) && Same(k.B, edge.B)))
            {
                continue;
            }

            int opposite = kept.FindIndex(k => Same(k.A, edge.B) && Same(k.B, edge.A));
            if (opposite >= 0)
            {
                kept.RemoveAt(opposite);
                continue;
            }

            kept.Add(edge);
        }

        List<Vector2>? best = null;
        while (kept.Count > 0)
        {
            var loop = new List<Vector2> { kept[0].A };
            var current = kept[0].B;
            kept.RemoveAt(0);
            while (!Same(current, loop[0]))
            {
                int next = kept.FindIndex(k => Same(k.A, current));
                if (next < 0)
                {
                    break;
                }

                loop.Add(current);
                current = kept[next].B;
                kept.RemoveAt(next);
            }

            if (loop.Count >= 3 && (best == null || PolygonArea(loop) > PolygonArea(best)))
            {
                best = loop;
            }
        }

        return best == null ? null : new Polygon2D(RemoveCollinear(best));
    }

    private static double SignedArea(List<Vector2> vertices)
    {
        if (vertices == null || vertices.Count < 3)
        {
            return 0;
        }

        double twice = 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }

        return twice / 2;
    }

    /// <summary>Signed double area of the triangle a, b, point: positive when point is left of a→b.</summary>
    private static double Cross(Vector2 a, Vector2 b, Vector2 point) =>
        (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);

    private static bool Same(Vector2 a, Vector2 b) => DistanceBetweenPoints(a, b) <= BoundaryTolerance;

    private static bool AreConnected(List<Vector2> a, List<Vector2> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            for (int j = 0; j < b.Count; j++)
            {
                if (DoEdgesIntersect(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count]))
                {
                    return true;
                }
            }
        }

        return (a.Count > 0 && IsPointInsidePolygon(a[0], b)) || (b.Count > 0 && IsPointInsidePolygon(b[0], a));
    }

    /// <summary>The edge a–b cut at every vertex and crossing of the other rings that lies on it.</summary>
    private static IEnumerable<(Vector2 A, Vector2 B)> SplitAtOthers(Vector2 a, Vector2 b, List<List<Vector2>> rings)
    {
        double length = DistanceBetweenPoints(a, b);
        var cuts = new List<double> { 0, 1 };
        foreach (var ring in rings)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var r = ring[i];
                var s = ring[(i + 1) % ring.Count];
                if (IsPointOnLineSegment(r, a, b))
                {
                    cuts.Add(((r.X - a.X) * (b.X - a.X) + (r.Y - a.Y) * (b.Y - a.Y)) / (length * length));
                }

                double denominator = (b.X - a.X) * (s.Y - r.Y) - (b.Y - a.Y) * (s.X - r.X);
                if (Math.Abs(denominator) > Epsilon)
                {
                    double t = ((r.X - a.X) * (s.Y - r.Y) - (r.Y - a.Y) * (s.X - r.X)) / denominator;
                    double u = ((r.X - a.X) * (b.Y - a.Y) - (r.Y - a.Y) * (b.X - a.X)) / denominator;
                    if (t > 0 && t < 1 && u >= 0 && u <= 1)
                    {
                        cuts.Add(t);
                    }
                }
            }
        }

        var ordered = cuts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
        for (int i = 1; i < ordered.Count; i++)
        {
            if ((ordered[i] - ordered[i - 1]) * length > BoundaryTolerance)
            {
                yield return (Lerp(a, b, ordered[i - 1]), Lerp(a, b, ordered[i]));
            }
        }
    }

    private static Vector2 Lerp(Vector2 a, Vector2 b, double t) => new Vector2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>Drops vertices that lie on the line between their neighbours (left by split edges).</summary>
    private static List<Vector2> RemoveCollinear(List<Vector2> loop)
    {
        var result = new List<Vector2>(loop);
        for (int i = 0; i < result.Count && result.Count > 3;)
        {
            var previous = result[(i - 1 + result.Count) % result.Count];
            var next = result[(i + 1) % result.Count];
            if (DistanceToSegment(result[i], previous, next) <= BoundaryTolerance)
            {
                result.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }

        return result;
    }
}
