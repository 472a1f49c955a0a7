using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Merges slab detail plates that sit level with a main plate into that plate. An exploded
/// detail element arrives as several faces instead of one - a ceiling around a shaft is built
/// from nested rectangles rather than a single ring - and every face would otherwise land in
/// Revit as its own floor. Plates lying in a main plate's footprint with the same top are
/// re-coded as part of that plate: openings nothing fills carry on as holes, and plates wholly
/// enclosed by another are dropped. The test is topological rather than colour-based.
/// </summary>
internal static class CeilingDetailMerger
{
    // Height slop allowed when comparing plate levels.
    private const double ZTolerance = 0.001;

    // Overshoot allowed when judging whether a point or outline reaches another footprint or
    // opening.
    private const double EdgeTolerance = 0.005;

    // Distance an edge probe is set off its edge, and the narrowest span a scanline probe accepts.
    private const double ProbeInset = 0.01;

    // Interior probes checked along each axis of a footprint's bounding box.
    private const int GridProbes = 6;

    // Samples taken along each outline edge, and the most probes one footprint may carry.
    private const int MaxEdgeProbes = 48;
    private const int MaxProbes = 80;

    internal static List<FloorSegment> Merge(List<FloorSegment> plates, double detailToleranceFeet, out int mergedPlates)
    {
        mergedPlates = 0;

        // With fewer than two plates there is nothing to merge, and the input list is returned as
        // it is.
        if (plates.Count < 2)
        {
            return plates;
        }

        var infos = plates.Select((segment, index) => new PlateInfo(segment, index)).ToList();
        var alive = Enumerable.Repeat(true, plates.Count).ToArray();
        var replacement = new FloorSegment?[plates.Count];

        // Enclosed duplicates go first, so they cannot be picked up as detail and distort a main
        // plate's level or thickness.
        DropPlatesInsideOthers(infos, alive);
        FoldDetailIntoMainPlates(infos, alive, replacement, detailToleranceFeet);

        var result = new List<FloorSegment>(plates.Count);
        for (int i = 0; i < plates.Count; i++)
        {
            if (alive[i])
            {
                // Survivors keep their input order. A main plate that absorbed detail appears in
                // its rebuilt form.
                result.Add(replacement[i] ?? plates[i]);
            }
        }

        mergedPlates = plates.Count - result.Count;
        return result;
    }

    /// <summary>
    /// Drops a plate wholly enclosed by another: not lower, not topping out higher, footprint not
    /// larger, and no opening of the bigger plate reached into or covered by it.
    /// </summary>
    private static void DropPlatesInsideOthers(List<PlateInfo> plates, bool[] alive)
    {
        var bySize = BySize(plates);

        foreach (var plate in bySize)
        {
            if (!alive[plate.Index])
            {
                continue;
            }

            // A plate dropped here is never revisited as a container. Only plates still alive can
            // absorb others.
            foreach (var other in bySize)
            {
                if (other != plate && alive[other.Index] && IsInsideVolume(other, plate))
                {
                    alive[other.Index] = false;
                }
            }
        }
    }

    private static bool IsInsideVolume(PlateInfo plate, PlateInfo other)
    {
        // Every candidate must be the smaller plate and lie within the other's height range. The
        // footprint slack is relative plus absolute, so equal-area plates still count as "not
        // larger" despite rounding.
        if (plate.Z < other.Z - ZTolerance || plate.Top > other.Top + ZTolerance ||
            plate.Footprint > other.Footprint + 1e-9 * other.Footprint + 1e-9)
        {
            return false;
        }

        // All-or-nothing: every sampled point of the smaller plate inside the bigger one, and no
        // opening of the bigger plate under it. A merely-overlapping plate stays a floor.
        if (!plate.Box.Inside(other.Box, EdgeTolerance) || !OutlineInside(plate, other) || !ProbesInsideOutline(plate, other))
        {
            return false;
        }

        // An opening of the bigger plate that the smaller one reaches into or covers keeps it.
        return !NearOpenings(other, plate.Box).Any(opening => Intrudes(plate, opening) || HasMaterialOver(plate, opening));
    }

    /// <summary>
    /// Re-codes detail plates that sit flush with a main plate's top as part of that plate:
    /// their outlines carry on as holes if the main plate otherwise stands open there (a ceiling
    /// around a shaft is nested rectangles, not one ring), or they vanish when that space is
    /// filled as well.
    /// </summary>
    private static void FoldDetailIntoMainPlates(
        List<PlateInfo> plates,
        bool[] alive,
        FloorSegment?[] replacement,
        double tolerance)
    {
        var reach = tolerance + ZTolerance;

        foreach (var main in BySize(plates))
        {
            if (!alive[main.Index])
            {
                continue;
            }

            // A plate already replaced is a main plate that has absorbed others, and it is
            // excluded so it cannot itself be folded away. Tops must match within ZTolerance, and
            // bottoms may differ by up to the detail tolerance.
            var detail = plates
                .Where(p => p != main && p.Valid && alive[p.Index] && replacement[p.Index] == null &&
                            Math.Abs(p.Top - main.Top) <= ZTolerance && Math.Abs(p.Z - main.Z) <= reach &&
                            (IsNestedIn(p, main) || IsThinBandAgainst(p, main, tolerance)))
                .ToList();
            if (detail.Count == 0)
            {
                continue;
            }

            // The merged floor is rebuilt from the lowest bottom among the main plate and its
            // detail, so no plate ends up partly below the result.
            var lowest = Math.Min(main.Z, detail.Min(p => p.Z));

            // Only what lies within reach of the lowest level merges. An unrelated plate hanging
            // lower must not be swept up just because it shares the main plate's footprint.
            var folded = detail.Where(p => p.Z - lowest <= reach).ToList();

            var revised = KeepOpeningsNothingFills(main, folded, lowest);
            // If any filled opening conflicts, this main plate and its detail are left untouched.
            // None are marked dead.
            if (revised == null)
            {
                continue;
            }

            replacement[main.Index] = new FloorSegment(
                main.Segment.Boundary.Select(v => new Vector3(v.X, v.Y, lowest)).ToList(),
                revised,
                Math.Max(main.Top, folded.Max(p => p.Top)) - lowest,
                main.Segment.SurfaceMaterial);
            foreach (var p in folded)
            {
                alive[p.Index] = false;
            }
        }
    }

    /// <summary>
    /// The openings that survive the merge - the holes handed back to the main plate, placed at
    /// <paramref name="z"/>. Null when a plate filling an opening has an opening of its own that
    /// reaches into it; the whole element then stays as it is exported.
    /// </summary>
    private static List<List<Vector3>>? KeepOpeningsNothingFills(PlateInfo main, List<PlateInfo> folded, double z)
    {
        var holes = new List<List<Vector3>>();
        foreach (var opening in main.Openings)
        {
            // An opening counts as filled only when a single folded plate covers all its probes.
            // Partial coverage by several plates leaves it as a hole.
            var filler = folded.FirstOrDefault(p => p.Box.Overlaps(opening.Box, EdgeTolerance) && CoversCleanly(p, opening));
            if (filler == null)
            {
                holes.Add(opening.Ring.Select(v => new Vector3(v.X, v.Y, z)).ToList());
                continue;
            }

            // The filler's own opening would reopen part of the hole it closes, and one ring per
            // main-plate opening cannot express that.
            if (filler.Openings.Any(own => own.Samples.Any(s => opening.Box.Contains(s, EdgeTolerance) && StrictlyInside(s, opening.Loop))))
            {
                return null;
            }
        }

        return holes;
    }

    /// <summary>
    /// True when the plate lies wholly within the main plate's outline, every opening of the main
    /// plate near it is either cleanly covered or left alone, and each of its probes sits on
    /// the main plate's own material or inside an opening it covers.
    /// </summary>
    private static bool IsNestedIn(PlateInfo plate, PlateInfo main)
    {
        if (!plate.Box.Inside(main.Box, EdgeTolerance) || !OutlineInside(plate, main))
        {
            return false;
        }

        var near = NearOpenings(main, plate.Box);
        var filled = new List<Opening>();
        foreach (var opening in near)
        {
            // Any material over an opening requires full clean cover. A plate that half-covers a
            // hole is rejected rather than folded.
            if (HasMaterialOver(plate, opening))
            {
                if (!CoversCleanly(plate, opening))
                {
                    return false;
                }

                filled.Add(opening);
                continue;
            }

            if (Intrudes(plate, opening))
            {
                return false;
            }
        }

        // Each probe must sit on the main plate's material away from its openings, or inside an
        // opening this plate fills. IsPointInsidePolygon there allows probes right on a filled
        // opening's edge.
        return plate.Probes.All(p => (InsideOrOn(p, main.Outline) &&
                                      !near.Any(o => o.Box.Contains(p, EdgeTolerance) && StrictlyInside(p, o.Loop))) ||
                                     filled.Any(o => o.Box.Contains(p, EdgeTolerance) && Geometry2D.IsPointInsidePolygon(p, o.Loop)));
    }

    /// <summary>
    /// True when the plate is a thin band along the main plate: its mean width is within the
    /// detail tolerance while the main plate's is not, and every edge of its loops stays within
    /// the tolerance of the main plate's loops.
    /// </summary>
    private static bool IsThinBandAgainst(PlateInfo plate, PlateInfo main, double tolerance)
    {
        // Only a thin plate beside a thick one qualifies. Two thin plates never fold into each
        // other through this test.
        if (plate.MeanWidth > tolerance || main.MeanWidth <= tolerance || !plate.Box.Overlaps(main.Box, tolerance))
        {
            return false;
        }

        var loops = main.Loops.Where(loop => loop.Box.Overlaps(plate.Box, tolerance)).ToList();
        return loops.Count > 0 && plate.Loops.All(loop => EdgesStayWithin(loop.Points, loops, tolerance));
    }

    /// <summary>
    /// True when every point along the loop's edges - all of each edge, not only its ends - lies
    /// within <paramref name="distance"/> of one of <paramref name="others"/>.
    /// </summary>
    private static bool EdgesStayWithin(List<Vector2> points, List<LoopInfo> others, double distance)
    {
        // Each edge is settled before the next is pushed, so the stack only ever holds pieces of
        // the current edge.
        var pending = new Stack<(Vector2 A, Vector2 B)>();
        for (int i = 0; i < points.Count; i++)
        {
            pending.Push((points[i], points[(i + 1) % points.Count]));
            while (pending.Count > 0)
            {
                var (a, b) = pending.Pop();
                var mid = Geometry2D.MidPoint(a, b);
                var half = Geometry2D.DistanceBetweenPoints(a, b) / 2;
                var distant = NearestLoopDistance(mid, others);

                // The midpoint's distance plus half the edge length bounds the distance of every
                // point on this stretch. For example, a midpoint 0.02 from a loop on a stretch
                // 0.06 long keeps every point within 0.05, so the stretch passes without
                // splitting.
                if (distant + half <= distance)
                {
                    continue;
                }

                // The midpoint itself is too far, or the stretch is too short to split further.
                if (distant > distance || half <= EdgeTolerance)
                {
                    return false;
                }

                pending.Push((a, mid));
                pending.Push((mid, b));
            }
        }

        return true;
    }

    private static double NearestLoopDistance(Vector2 point, List<LoopInfo> loops)
    {
        var nearest = double.MaxValue;
        foreach (var loop in loops)
        {
            // The box distance is a lower bound on the loop distance, so loops whose box is
            // already farther than the best found are skipped.
            if (loop.Box.DistanceTo(point) < nearest)
            {
                nearest = Math.Min(nearest, DistanceToLoop(point, loop.Points));
            }
        }

        return nearest;
    }

    private static List<PlateInfo> BySize(List<PlateInfo> plates)
    {
        // Largest footprint first, so a plate is always tested as the container before any smaller
        // one. Ties break by lower Z and then input order, which keeps the result deterministic.
        return plates.Where(p => p.Valid).OrderByDescending(p => p.Footprint).ThenBy(p => p.Z).ThenBy(p => p.Index).ToList();
    }

    private static List<Opening> NearOpenings(PlateInfo plate, Box box)
    {
        return plate.Openings.Where(o => o.Box.Overlaps(box, EdgeTolerance)).ToList();
    }

    private static Box BoxOf(List<Vector2> loop)
    {
        return new Box(
            loop.Min(v => v.X),
            loop.Min(v => v.Y),
            loop.Max(v => v.X),
            loop.Max(v => v.Y));
    }

    private static List<Vector2> To2D(List<Vector3> ring)
    {
        return ring.Select(v => new Vector2(v.X, v.Y)).ToList();
    }

    private static bool OutlineInside(PlateInfo plate, PlateInfo other)
    {
        return plate.OutlineSamples.All(p => InsideOrOn(p, other.Outline)) &&
               !OutlinesCross(plate.Outline, other.Outline) &&
               !other.OutlineSamples.Any(p => plate.Box.Contains(p, 0) && StrictlyInside(p, plate.Outline));
    }

    private static bool ProbesInsideOutline(PlateInfo plate, PlateInfo other)
    {
        return plate.Probes.All(p => InsideOrOn(p, other.Outline));
    }

    private static bool Intrudes(PlateInfo plate, Opening opening)
    {
        return plate.OutlineSamples.Any(p => opening.Box.Contains(p, 0) && StrictlyInside(p, opening.Loop)) ||
               OutlinesCross(plate.Outline, opening.Loop);
    }

    private static bool HasMaterialOver(PlateInfo plate, Opening opening)
    {
        return opening.Probes.Any(p => InFootprint(p, plate));
    }

    private static bool CoversCleanly(PlateInfo plate, Opening opening)
    {
        return opening.Probes.All(p => InFootprint(p, plate)) && !OutlinesCross(opening.Loop, plate.Outline);
    }

    private static bool InFootprint(Vector2 point, PlateInfo plate)
    {
        return InsideOrOn(point, plate.Outline) &&
               !plate.Openings.Any(o => o.Box.Contains(point, EdgeTolerance) && StrictlyInside(point, o.Loop));
    }

    private static bool InsideOrOn(Vector2 point, List<Vector2> loop)
    {
        // Points within EdgeTolerance of the boundary count as inside, so shared edges do not
        // break containment.
        return Geometry2D.IsPointInsidePolygon(point, loop) || DistanceToLoop(point, loop) <= EdgeTolerance;
    }

    private static bool StrictlyInside(Vector2 point, List<Vector2> loop)
    {
        // Points near the boundary are excluded, so a shared edge never counts as intrusion into
        // an opening.
        return Geometry2D.IsPointInsidePolygon(point, loop) && DistanceToLoop(point, loop) > EdgeTolerance;
    }

    private static double Perimeter(List<Vector2> loop)
    {
        return loop.Select((point, i) => Geometry2D.DistanceBetweenPoints(point, loop[(i + 1) % loop.Count])).Sum();
    }

    private static double DistanceToLoop(Vector2 point, List<Vector2> loop)
    {
        double nearest = double.MaxValue;
        for (int i = 0; i < loop.Count; i++)
        {
            nearest = Math.Min(nearest, Geometry2D.DistanceToSegment(point, loop[i], loop[(i + 1) % loop.Count]));
        }

        return nearest;
    }

    private static bool OutlinesCross(List<Vector2> first, List<Vector2> second)
    {
        var secondBox = BoxOf(second);
        for (int i = 0; i < first.Count; i++)
        {
            var a1 = first[i];
            var a2 = first[(i + 1) % first.Count];
            var segmentBox = new Box(Math.Min(a1.X, a2.X), Math.Min(a1.Y, a2.Y), Math.Max(a1.X, a2.X), Math.Max(a1.Y, a2.Y));
            if (!segmentBox.Overlaps(secondBox, EdgeTolerance))
            {
                continue;
            }

            for (int j = 0; j < second.Count; j++)
            {
                if (EdgesCross(a1, a2, second[j], second[(j + 1) % second.Count]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool EdgesCross(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
    {
        var lengthA = Geometry2D.DistanceBetweenPoints(a1, a2);
        var lengthB = Geometry2D.DistanceBetweenPoints(b1, b2);
        // Zero-length edges from repeated vertices have no direction, so they never cross.
        if (lengthA < 1e-9 || lengthB < 1e-9)
        {
            return false;
        }

        // Crossing distances are measured as cross-product area, so the tolerance scales with
        // segment length.
        var tolerance = EdgeTolerance * lengthA;
        var tolerance2 = EdgeTolerance * lengthB;
        var d1 = Cross(b1, b2, a1);
        var d2 = Cross(b1, b2, a2);
        var d3 = Cross(a1, a2, b1);
        var d4 = Cross(a1, a2, b2);
        // The ends must lie strictly on opposite sides beyond the tolerance. Touching or collinear
        // edges do not count as a cross, so plates sharing an edge are not rejected.
        var first = (d1 > tolerance2 && d2 < -tolerance2) || (d1 < -tolerance2 && d2 > tolerance2);
        var second = (d3 > tolerance && d4 < -tolerance) || (d3 < -tolerance && d4 > tolerance);
        return first && second;
    }

    private static double Cross(Vector2 origin, Vector2 a, Vector2 b)
    {
        return (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
    }

    private static List<Vector2> Sample(List<Vector2> loop)
    {
        var points = new List<Vector2>(loop.Count * 4);
        for (int i = 0; i < loop.Count; i++)
        {
            // Each edge contributes its start vertex plus the quarter, half and three-quarter
            // points, so a 4-vertex loop yields 16 samples. The end vertex is skipped because it
            // is the next edge's start.
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            points.Add(a);
            foreach (var t in new[] { 0.25, 0.5, 0.75 })
            {
                points.Add(new Vector2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }

        return points;
    }

    /// <summary>
    /// Points inside <paramref name="outline"/> but outside the holes, spread across it: an
    /// interior point, a grid through the bounding box, and a probe set a hair off each loop's
    /// edges. Checking the points measures the whole footprint, not one corner of it.
    /// </summary>
    private static List<Vector2> InteriorProbes(List<Vector2> outline, List<List<Vector2>> holes)
    {
        var probes = new List<Vector2>();

        void Add(Vector2 p)
        {
            if (probes.Count < MaxProbes && IsInteriorProbe(p, outline, holes))
            {
                probes.Add(p);
            }
        }

        Add(InteriorPoint(outline));

        var bounds = BoxOf(outline);
        for (int ix = 0; ix < GridProbes; ix++)
        {
            for (int iy = 0; iy < GridProbes; iy++)
            {
                Add(new Vector2(
                    bounds.MinX + (bounds.MaxX - bounds.MinX) * (ix + 0.5) / GridProbes,
                    bounds.MinY + (bounds.MaxY - bounds.MinY) * (iy + 0.5) / GridProbes));
            }
        }

        foreach (var ring in holes.Prepend(outline))
        {
            // Long rings are thinned to about MaxEdgeProbes edges. For example, 120 vertices give
            // a stride of 3, so every third edge is probed.
            int stride = Math.Max(1, (int)Math.Ceiling(ring.Count / (double)MaxEdgeProbes));
            for (int i = 0; i < ring.Count; i += stride)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                var length = Geometry2D.DistanceBetweenPoints(a, b);
                // An edge shorter than twice the inset would put its probe farther from the edge
                // than the edge is long, likely outside the material.
                if (length < ProbeInset * 2)
                {
                    continue;
                }

                var mid = Geometry2D.MidPoint(a, b);
                var normalX = (b.Y - a.Y) / length * ProbeInset;
                var normalY = -(b.X - a.X) / length * ProbeInset;

                // One side of the edge first, the other side as the fallback.
                var before = probes.Count;
                Add(new Vector2(mid.X + normalX, mid.Y + normalY));
                if (probes.Count == before)
                {
                    Add(new Vector2(mid.X - normalX, mid.Y - normalY));
                }
            }
        }

        return probes;
    }

    private static bool IsInteriorProbe(Vector2 point, List<Vector2> outline, List<List<Vector2>> holes)
    {
        return Geometry2D.IsPointInsidePolygon(point, outline) &&
               DistanceToLoop(point, outline) > EdgeTolerance &&
               !holes.Any(hole => Geometry2D.IsPointInsidePolygon(point, hole) || DistanceToLoop(point, hole) <= EdgeTolerance);
    }

    private static Vector2 InteriorPoint(List<Vector2> loop)
    {
        var centroid = AreaCentroid(loop);
        if (StrictlyInside(centroid, loop))
        {
            return centroid;
        }

        // A concave footprint has its centroid out in open space. Try scanlines at several
        // heights and take the middle of the widest span that crosses material.
        var lowest = loop.Min(v => v.Y);
        var highest = loop.Max(v => v.Y);
        foreach (var fraction in new[] { 0.5, 0.25, 0.75, 0.4, 0.6, 0.1, 0.9 })
        {
            var scanY = lowest + (highest - lowest) * fraction;
            var crossings = new List<double>();
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                // The half-open comparison counts a vertex exactly on the scanline once, and it
                // also skips horizontal edges, so the division is never by zero.
                if ((a.Y > scanY) != (b.Y > scanY))
                {
                    crossings.Add(a.X + (scanY - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
            }

            crossings.Sort();
            // A span must exceed ProbeInset to count. Slivers narrower than that are ignored.
            double bestSpan = ProbeInset;
            Vector2? found = null;
            // Sorted crossings pair up as entry and exit, so the spans between pairs 0-1, 2-3 and
            // so on lie inside the loop.
            for (int i = 0; i + 1 < crossings.Count; i += 2)
            {
                var span = crossings[i + 1] - crossings[i];
                if (span > bestSpan)
                {
                    bestSpan = span;
                    found = new Vector2((crossings[i] + crossings[i + 1]) / 2, scanY);
                }
            }

            if (found.HasValue)
            {
                return found.Value;
            }
        }

        return centroid;
    }

    private static Vector2 AreaCentroid(List<Vector2> loop)
    {
        double signedTwiceArea = 0, accumulatorX = 0, accumulatorY = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            var cross = a.X * b.Y - b.X * a.Y;
            signedTwiceArea += cross;
            accumulatorX += (a.X + b.X) * cross;
            accumulatorY += (a.Y + b.Y) * cross;
        }

        // A near-zero area, as with collinear or degenerate loops, would divide by almost zero.
        // The vertex-based centroid is used instead.
        if (Math.Abs(signedTwiceArea) < 1e-12)
        {
            return Geometry2D.CalculateCentroid(loop);
        }

        return new Vector2(accumulatorX / (3 * signedTwiceArea), accumulatorY / (3 * signedTwiceArea));
    }

    private sealed class Opening
    {
        public Opening(List<Vector3> ring)
        {
            Ring = ring;
            Loop = To2D(ring);
            Box = BoxOf(Loop);
            Samples = Sample(Loop);
            Probes = InteriorProbes(Loop, new List<List<Vector2>>());
        }

        public List<Vector3> Ring { get; }
        public List<Vector2> Loop { get; }
        public Box Box { get; }
        public List<Vector2> Samples { get; }
        public List<Vector2> Probes { get; }
    }

    private sealed record LoopInfo(List<Vector2> Points, Box Box);

    private sealed class PlateInfo
    {
        public PlateInfo(FloorSegment segment, int index)
        {
            Segment = segment;
            Index = index;
            // Rings with fewer than three points are kept in the output as they are, but they are
            // excluded from every comparison.
            Valid = segment.Boundary.Count >= 3;
            if (!Valid)
            {
                Outline = new List<Vector2>();
                Openings = new List<Opening>();
                return;
            }

            Outline = To2D(segment.Boundary);
            Openings = segment.Holes.Where(ring => ring.Count >= 3).Select(ring => new Opening(ring)).ToList();
            Box = BoxOf(Outline);
            Loops = Openings.Select(o => new LoopInfo(o.Loop, o.Box)).Prepend(new LoopInfo(Outline, Box)).ToList();
            // The level comes from the first boundary vertex only. Boundaries are assumed flat.
            Z = segment.Boundary[0].Z;
            Top = Z + segment.Thickness;
            // This is net area, outline minus openings, clamped at zero so overlapping or
            // oversized holes cannot make it negative.
            Footprint = Math.Max(0, Geometry2D.PolygonArea(Outline) - Openings.Sum(o => Geometry2D.PolygonArea(o.Loop)));
            var perimeter = Loops.Sum(loop => Perimeter(loop.Points));
            // For a thin band, mean width is about twice the area over the perimeter. A 10 x 0.2
            // strip has area 2 and perimeter 20.4, giving roughly 0.196. A degenerate
            // zero-perimeter plate reads as width 0, which counts as thin.
            MeanWidth = perimeter > 0 ? 2 * Footprint / perimeter : 0;
            OutlineSamples = Sample(Outline);
            Probes = InteriorProbes(Outline, Openings.Select(o => o.Loop).ToList());
        }

        public FloorSegment Segment { get; }
        public int Index { get; }
        public bool Valid { get; }
        public List<Vector2> Outline { get; }
        public List<Opening> Openings { get; }
        public Box Box { get; }
        public double Z { get; }
        public double Top { get; }
        public double Footprint { get; }
        public double MeanWidth { get; }
        public List<Vector2> OutlineSamples { get; } = new();
        public List<Vector2> Probes { get; } = new();

        /// <summary>
        /// Outline first, then every opening.
        /// </summary>
        public List<LoopInfo> Loops { get; } = new();
    }

    private readonly record struct Box(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double DistanceTo(Vector2 point)
        {
            var dx = Math.Max(Math.Max(MinX - point.X, 0), point.X - MaxX);
            var dy = Math.Max(Math.Max(MinY - point.Y, 0), point.Y - MaxY);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public bool Overlaps(Box other, double margin = 0)
        {
            return MinX <= other.MaxX + margin && MaxX >= other.MinX - margin &&
                   MinY <= other.MaxY + margin && MaxY >= other.MinY - margin;
        }

        public bool Inside(Box other, double margin = 0)
        {
            return MinX >= other.MinX - margin && MaxX <= other.MaxX + margin &&
                   MinY >= other.MinY - margin && MaxY <= other.MaxY + margin;
        }

        public bool Contains(Vector2 point, double margin = 0)
        {
            return point.X >= MinX - margin && point.X <= MaxX + margin &&
                   point.Y >= MinY - margin && point.Y <= MaxY + margin;
        }
    }
}
