using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>Inner-hole analysis for floors, with no Revit types.</summary>
public static class FloorHoles
{
    /// <summary>
    /// <b>Holed-slab fix</b>: removes hole loops that lie entirely inside another hole loop.
    /// The enclosed loop cuts nothing that the enclosing hole does not already cut, so dropping it
    /// leaves the opening unchanged. Within a nested pair only the enclosed loop is dropped; of two
    /// equal loops the first is kept.
    /// </summary>
    public static List<List<Vector3>> DropNestedHoles(IReadOnlyList<List<Vector3>> holes)
    {
        // Containment is tested in plan, so Z is discarded; the original 3D loops are what get
        // returned.
        var loops = holes
            .Select(hole => new Loop([.. hole.Select(v => new Vector2(v.X, v.Y))]))
            .ToList();

        var kept = new List<List<Vector3>>();
        for (var i = 0; i < loops.Count; i++)
        {
            var dropped = false;
            for (var j = 0; j < loops.Count && !dropped; j++)
            {
                // A hole is dropped only when some other loop is strictly larger and contains it;
                // for equal areas within tolerance only a loop earlier in the list counts, so one
                // of two identical loops always survives.
                dropped = j != i
                    && (loops[j].Area > loops[i].Area + AreaTolerance
                        || Math.Abs(loops[j].Area - loops[i].Area) <= AreaTolerance && j < i)
                    && Contains(loops[j], loops[i]);
            }

            if (!dropped)
            {
                // Returns the caller's loop, not the projected copy, keeping input order.
                kept.Add(holes[i]);
            }
        }

        return kept;
    }

    // A closed loop cannot escape to the outside without crossing its own boundary, so when no
    // inner edge properly crosses an outer edge and every inner vertex lies inside or on the outer
    // loop, the inner loop lies inside except where the two touch.
    private static bool Contains(Loop outer, Loop inner)
    {
        // A bounding box reaching past the outer box by more than the tolerance rules out
        // containment cheaply; loops under three points enclose nothing.
        if (outer.Points.Count < 3 || inner.Points.Count < 3 || inner.MinX < outer.MinX - Tolerance
            || inner.MaxX > outer.MaxX + Tolerance || inner.MinY < outer.MinY - Tolerance
            || inner.MaxY > outer.MaxY + Tolerance)
        {
            return false;
        }

        for (var i = 0; i < inner.Points.Count; i++)
        {
            var a = inner.Points[i];
            var b = inner.Points[(i + 1) % inner.Points.Count];
            if (!InsideOrOn(outer.Points, a))
            {
                return false;
            }

            for (var j = 0; j < outer.Points.Count; j++)
            {
                // Only crossings strictly through both segments count, so shared edges and
                // touching vertices still allow containment.
                if (CrossesProperly(a, b, outer.Points[j], outer.Points[(j + 1) % outer.Points.Count]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool InsideOrOn(List<Vector2> polygon, Vector2 point) =>
        Geometry2D.IsPointInsidePolygon(point, polygon)
        || Enumerable.Range(0, polygon.Count).Any(i =>
            Geometry2D.DistanceToSegment(point, polygon[i], polygon[(i + 1) % polygon.Count]) <= Tolerance);

    private static bool CrossesProperly(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2) =>
        Opposite(SideOf(b1, b2, a1), SideOf(b1, b2, a2)) && Opposite(SideOf(a1, a2, b1), SideOf(a1, a2, b2));

    private static double SideOf(Vector2 a, Vector2 b, Vector2 point)
    {
        var length = (b - a).Length;
        // Signed distance, not a raw cross product, so the tolerance is a length; a degenerate
        // segment reports zero and never counts as crossing.
        return length < 1e-12 ? 0 : ((b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X)) / length;
    }

    /// <summary>
    /// Both points must be more than the tolerance off the line, on opposite sides.
    /// </summary>
    private static bool Opposite(double x, double y) => x > Tolerance && y < -Tolerance || x < -Tolerance && y > Tolerance;

    /// <summary>
    /// 1e-3 is a length in model units, applied to boxes, vertex distances and side tests.
    /// </summary>
    private const double Tolerance = 1e-3;
    private const double AreaTolerance = 1e-6;

    private sealed record Loop(List<Vector2> Points)
    {
        public double Area { get; } = Geometry2D.PolygonArea(Points);
        public double MinX { get; } = Points.Count == 0 ? 0 : Points.Min(p => p.X);
        public double MaxX { get; } = Points.Count == 0 ? 0 : Points.Max(p => p.X);
        public double MinY { get; } = Points.Count == 0 ? 0 : Points.Min(p => p.Y);
        public double MaxY { get; } = Points.Count == 0 ? 0 : Points.Max(p => p.Y);
    }
}
