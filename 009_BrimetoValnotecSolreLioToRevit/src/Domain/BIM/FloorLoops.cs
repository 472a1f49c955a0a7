using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Repairs the loops of floor segments Revit refused. An outline that runs through one of its
/// own corners twice is split there into separate pieces; pieces with no area (needles) are left
/// out, and so is a piece lying on another piece of the same slab. Each hole goes with the piece
/// that holds it.
/// </summary>
public static class FloorLoops
{
    /// <summary>Feet within which two corners are the same point.</summary>
    private const double PointTolerance = 1e-4;

    /// <summary>Square feet below which a piece has no area.</summary>
    private const double AreaTolerance = 1e-6;

    /// <summary>Repairs every refused segment; the result's Refused is keyed by the segment's index.</summary>
    public static FloorLoopsResult Repair(IReadOnlyList<FloorSegment> segments, List<int> refused)
    {
        int needles = 0, repaired = 0, notRepaired = 0;
        var coincident = new List<CoincidentPiece>();
        var repairs = new Dictionary<int, RefusedSegmentRepair>();

        foreach (int index in refused)
        {
            var segment = segments[index];
            var loops = Split(segment.Boundary);
            needles += loops.RemoveAll(loop => PlanArea(loop) < AreaTolerance);

            // Largest first, so a piece lying on another is compared with the one that holds it.
            loops = loops.OrderByDescending(PlanArea).ToList();
            var kept = new List<List<Vector3>>();
            foreach (var loop in loops)
            {
                var container = kept.FirstOrDefault(other => loop.All(p => InsideOrOn(Plan(p), other)));
                if (container is null)
                {
                    kept.Add(loop);
                    continue;
                }

                coincident.Add(new CoincidentPiece(loop.Count, 0, PlanArea(loop), container.Count));
            }

            var pieces = kept.Select(loop => segment with
            {
                Boundary = loop,
                Holes = segment.Holes.Where(hole => hole.Count >= 3 && InsideOrOn(Plan(hole[0]), loop)).ToList(),
            }).ToList();

            bool unchanged = pieces.Count == 1 && pieces[0].Boundary.Count == segment.Boundary.Count
                && pieces[0].Holes.Count == segment.Holes.Count;
            if (unchanged) notRepaired++;
            else repaired++;
            repairs[index] = new RefusedSegmentRepair(unchanged ? new[] { segment } : pieces, unchanged);
        }

        return new FloorLoopsResult(needles, repaired, coincident, notRepaired, repairs);
    }

    /// <summary>
    /// The outline cut into simple loops wherever it returns to a corner it has passed; repeated
    /// consecutive corners are merged.
    /// </summary>
    private static List<List<Vector3>> Split(List<Vector3> boundary)
    {
        var loops = new List<List<Vector3>>();
        var path = new List<Vector3>();
        foreach (var point in boundary)
        {
            if (path.Count > 0 && Same(path[^1], point)) continue;
            int earlier = path.FindIndex(p => Same(p, point));
            if (earlier >= 0)
            {
                loops.Add(path.GetRange(earlier, path.Count - earlier));
                path.RemoveRange(earlier + 1, path.Count - earlier - 1);
                continue;
            }

            path.Add(point);
        }

        // A single corner left over is the start of an outline that closed on itself.
        if (path.Count > 1) loops.Add(path);
        return loops;
    }

    private static bool Same(Vector3 a, Vector3 b) => Geometry2D.DistanceBetweenPoints(Plan(a), Plan(b)) <= PointTolerance;

    private static Vector2 Plan(Vector3 point) => new Vector2(point.X, point.Y);

    private static double PlanArea(List<Vector3> loop) => Geometry2D.PolygonArea(loop.Select(Plan).ToList());

    private static bool InsideOrOn(Vector2 point, List<Vector3> loop)
    {
        var polygon = loop.Select(Plan).ToList();
        return Geometry2D.IsPointInsidePolygon(point, polygon)
            || Enumerable.Range(0, polygon.Count).Any(i => Geometry2D.DistanceToSegment(point, polygon[i], polygon[(i + 1) % polygon.Count]) <= PointTolerance);
    }
}
