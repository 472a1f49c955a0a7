namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using System.Globalization;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Recovers a roof's top outline from the polygons the TRB front end reports.
///
/// ValnoTec reports each top polygon separately, and corners that only meet at
/// a nearby face are left dangling. Requiring those endpoints to coincide
/// would fail almost every traced roof, so this tolerates a small gap, welds
/// the pieces together, and then traces the boundary: the one path that runs
/// back to its start without branching is the outline, and everything else is
/// an opening.
///
/// From that outline the rest is reconciliation against Revit. Tracing gets
/// the topology right; this gets the coordinates right, which a hand-drawn
/// outline rarely does to the sixteenth of an inch.
/// </summary>
internal static class RoofFootprint
{
    /// <summary>
    /// How far apart two reported corners may be and still count as the same
    /// one. A looser tolerance welds pieces that are merely near each other;
    /// a tighter one leaves the trace broken.
    /// </summary>
    public const double WeldTolerance = 0.005;

    /// <summary>
    /// Below this, a slope change is treated as floating-point noise rather than a real edit, so a
    /// fused slope equal to the original doesn't count as a change.
    /// </summary>
    private const double Unchanged = 1e-12;

    /// <summary>
    /// Coordinates closer than this on an axis are taken as exactly aligned; it also decides
    /// whether the grid spacing is exactly 1/16 in.
    /// </summary>
    private const double AxisNoise = 1e-09;

    /// <summary>Rebuilds the footprint from the top-face loops, or reports why one can't be.</summary>
    /// <param name="topLoops">The closed polygons of the top faces, as the front end reported them.</param>
    public static Result Trace(IReadOnlyList<(int PlaneIndex, IReadOnlyList<Vector3> Loop)> topLoops)
    {
        // Collapse corners within tolerance onto one vertex id, so a gap
        // between two reported pieces doesn't look like a dead end.
        var xs = new List<double>();
        var ys = new List<double>();
        // First match wins, scanning in insertion order, so a point near two existing corners
        // joins the earlier one. Weld is per axis (a square box), not a circle. The scan is
        // quadratic in the number of corners.
        int Merge(double x, double y)
        {
            for (var i = 0; i < xs.Count; i++)
            {
                if (Math.Abs(xs[i] - x) <= WeldTolerance && Math.Abs(ys[i] - y) <= WeldTolerance) return i;
            }
            xs.Add(x);
            ys.Add(y);
            return xs.Count - 1;
        }

        var pieces = new List<Piece>();
        foreach (var (plane, loop) in topLoops)
        {
            var ids = loop.Select(p => Merge(p.X, p.Y)).ToList();
            for (var i = 0; i < loop.Count; i++)
            {
                var a = ids[i];
                var b = ids[(i + 1) % loop.Count];
                // An edge whose two ends weld onto the same vertex is dropped, so a side shorter
                // than the tolerance disappears rather than becoming a zero-length loop.
                if (a != b) pieces.Add(new Piece(a, b, plane, loop[i].Z, loop[(i + 1) % loop.Count].Z));
            }
        }

        // A corner that sits in the middle of another edge is not the same
        // corner the other piece ends at. Cutting that edge where it happens
        // is what lets the path below run through it instead of dead-ending.
        var split = new List<Piece>();
        foreach (var piece in pieces)
        {
            var ax = xs[piece.A];
            var ay = ys[piece.A];
            var dx = xs[piece.B] - ax;
            var dy = ys[piece.B] - ay;
            var length2 = dx * dx + dy * dy;

            var crossings = new List<(double T, int Vertex)>();
            for (var v = 0; v < xs.Count; v++)
            {
                if (v == piece.A || v == piece.B) continue;
                // Projection of v onto the edge as a fraction of its length: 0 at A, 1 at B.
                // length2 is never zero here, since pieces with equal ends were dropped above.
                var t = ((xs[v] - ax) * dx + (ys[v] - ay) * dy) / length2;
                // Only strictly interior points cut the edge; ones at or beyond an end belong to
                // the neighbouring edge.
                if (t <= 0 || t >= 1) continue;
                if (Math.Abs(xs[v] - (ax + dx * t)) <= WeldTolerance && Math.Abs(ys[v] - (ay + dy * t)) <= WeldTolerance)
                {
                    crossings.Add((t, v));
                }
            }

            var prev = piece.A;
            var zPrev = piece.ZA;
            // Cuts are made in order along the edge so each sub-piece runs from one crossing to
            // the next, with Z interpolated linearly at each cut.
            foreach (var (t, vertex) in crossings.OrderBy(c => c.T))
            {
                var z = piece.ZA + (piece.ZB - piece.ZA) * t;
                split.Add(new Piece(prev, vertex, piece.Plane, zPrev, z));
                prev = vertex;
                zPrev = z;
            }
            split.Add(new Piece(prev, piece.B, piece.Plane, zPrev, piece.ZB));
        }

        // Two faces can report their shared edge twice, once each way round.
        // Where that happens the pair cancels, so what's left is the outline.
        var bridges = new Dictionary<(int, int), List<Piece>>();
        foreach (var piece in split)
        {
            // A piece meets its reverse only once: each match removes one waiting copy, so two
            // copies one way and one the other leave one copy behind. A duplicate in the same
            // direction is kept, and trips the pinch check below.
            if (bridges.TryGetValue((piece.B, piece.A), out var output) && output.Count > 0)
            {
                output.RemoveAt(output.Count - 1);
                continue;
            }
            if (!bridges.TryGetValue((piece.A, piece.B), out var input))
            {
                bridges[(piece.A, piece.B)] = input = new List<Piece>();
            }
            input.Add(piece);
        }

        // What survives is every directed edge with no partner; the order follows dictionary
        // enumeration.
        var bridging = bridges.Values.SelectMany(l => l).ToList();

        // Walking the outline needs one way out of each vertex, so a pinch,
        // where the path comes in twice and cuts its way out, is caught here
        // on its own.
        var out_ = new Dictionary<int, Piece>();
        foreach (var piece in bridging)
        {
            // More than one surviving edge leaving the same vertex is refused outright, since the
            // walk below could not choose between them.
            if (out_.TryAdd(piece.A, piece)) continue;
            return new Result([], $"the outline pinches at ({Num(xs[piece.A])}, {Num(ys[piece.A])})");
        }

        var loops = new List<IReadOnlyList<RoofBoundaryEdge>>();
        var used = new HashSet<Piece>();
        foreach (var start in bridging)
        {
            if (used.Contains(start)) continue;
            var edges = new List<RoofBoundaryEdge>();
            var step = start;
            while (true)
            {
                used.Add(step);
                edges.Add(new RoofBoundaryEdge(
                    step.Plane,
                    new Vector3(xs[step.A], ys[step.A], step.ZA),
                    new Vector3(xs[step.B], ys[step.B], step.ZB)));

                // A vertex with nothing leaving it means the loop is open. The loops already
                // closed are still returned with the problem.
                if (!out_.TryGetValue(step.B, out var next))
                {
                    return new Result(loops, $"the outline does not close at ({Num(xs[step.B])}, {Num(ys[step.B])})");
                }
                // Reference equality on the record works here because each piece is only reached
                // through out_, which stores the same instances.
                if (next == start) break;
                // Reaching a used piece that isn't this loop's start means the walk merged into an
                // earlier path; with one way out per vertex that only happens through a tail
                // leading into a loop.
                if (used.Contains(next)) return new Result(loops, "the outline crosses itself");
                step = next;
            }
            loops.Add(edges);
        }

        return new Result(loops, null);
    }

    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private sealed record Piece(int A, int B, int Plane, double ZA, double ZB);

    /// <summary>
    /// What tracing found.
    /// </summary>
    /// <param name="Loops">The outline and each opening, each an ordered loop of edges.</param>
    /// <param name="Problem">
    /// Why tracing stopped short, or null when every edge was accounted for.
    /// </param>
    internal sealed record Result(IReadOnlyList<IReadOnlyList<RoofBoundaryEdge>> Loops, string? Problem);

    /// <summary>
    /// Tidies a traced footprint: near-equal slopes and eave offsets are fused,
    /// and corners are moved onto a regular polygon or the grid. Returns null
    /// when nothing changed.
    /// </summary>
    public static RoofPlan Snap(RoofPlan plan, RoofSnapTolerances? tolerances = null)
    {
        var tol = tolerances ?? RoofSnapTolerances.Default;
        var outline = plan.Outline;
        var n = outline.Count;

        // Slope and offset first, one per side: whichever corner reconciliation
        // settles on, the edge keeps this slope and its eaves stay where the
        // drawing put them.
        var (slopes, slopeGroups) = ClusterSlopes(outline, tol);
        var (offsets, offsetGroups) = ClusterOffsets(outline, slopeGroups, tol);

        // Each outline edge contributes its start as a corner; the edge ends are taken from the
        // next corner, so the snapped outline stays closed.
        var corners = outline.Select(e => new Pt(e.Start.X, e.Start.Y)).ToArray();
        var (snapped, formation) = SnapCorners(corners, tol);

        var edges = new List<RoofEdge>(n);
        var movedFeet = 0.0;
        var slopeChanged = false;
        for (var i = 0; i < n; i++)
        {
            var source = outline[i];
            var end = snapped[(i + 1) % n];
            var start = new Vector3(snapped[i].X, snapped[i].Y, source.Start.Z);
            var finish = new Vector3(end.X, end.Y, source.End.Z);
            // Movement is measured in plan only; Z is carried over unchanged.
            movedFeet = Math.Max(movedFeet, Math.Max(Distance(source.Start, start), Distance(source.End, finish)));
            // A snapped corner moves the ends of an edge but not its slope,
            // so a changed slope is tracked on its own.
            slopeChanged |= Math.Abs(slopes[i] - source.Slope) > Unchanged;
            edges.Add(source with { Start = start, End = finish, Slope = slopes[i], Offset = offsets[i] });
        }

        // Openings go through the same grid when they're close to it:
        // skylights get cut square by hand too.
        var openings = new List<IReadOnlyList<Vector3>>(plan.Openings.Count);
        var snappedOpenings = 0;
        var openingMove = 0.0;
        foreach (var opening in plan.Openings)
        {
            var at = opening.Select(p => new Pt(p.X, p.Y)).ToArray();
            var gridded = OnGrid(at, tol);
            if (gridded is null)
            {
                openings.Add(opening);
                continue;
            }
            var loop = opening.Select((p, i) => new Vector3(gridded[i].X, gridded[i].Y, p.Z)).ToList();
            snappedOpenings++;
            for (var i = 0; i < loop.Count; i++) openingMove = Math.Max(openingMove, Distance(opening[i], loop[i]));
            openings.Add(loop);
        }

        // Null means nothing moved or fused, although the signature does not mark the return as
        // nullable.
        if (!slopeChanged && offsetGroups.Count == 0 && movedFeet <= Unchanged && openingMove <= Unchanged) return null;

        var notes = new List<string>();
        if (slopeChanged)
        {
            // The count covers only edges that define a positive finite slope; edges left out of
            // clustering don't appear.
            notes.Add($"slopes {slopeGroups.Sum(g => g.Members.Count)} to {slopeGroups.Count} ({string.Join(" and ", slopeGroups.Select(Describe))})");
        }
        if (offsetGroups.Count > 0)
        {
            notes.Add($"offsets {offsetGroups.Sum(g => g.Eaves)} to {offsetGroups.Count} ({string.Join(" and ", offsetGroups.Select(g => NumFine(g.Value)))})");
        }
        if (formation is null)
        {
            notes.Add($"corners as measured");
        }
        else
        {
            notes.Add($"corners on {formation}, moved up to {NumFine(movedFeet)} ft");
        }
        if (snappedOpenings > 0) notes.Add($"{snappedOpenings} opening{(snappedOpenings == 1 ? string.Empty : "s")} on the grid");

        // Any earlier Snapped value is cleared because the outline now differs from the one it
        // described.
        return plan with
        {
            Outline = edges,
            Openings = openings,
            Snapped = null,
            Snapping = string.Join("; ", notes),
        };
    }

    /// <summary>
    /// Edges whose slopes agree to the tolerance, fused onto their average.
    /// Edges that don't define a slope are left out: they have nothing to
    /// cluster with and no slope of their own to give up.
    /// </summary>
    private static (double[] Slopes, List<SlopeGroup> Groups) ClusterSlopes(IReadOnlyList<RoofEdge> outline, RoofSnapTolerances tol)
    {
        var slopes = outline.Select(e => e.Slope).ToArray();
        var groups = new List<SlopeGroup>();
        var order = Enumerable.Range(0, outline.Count)
            .Where(i => outline[i].DefinesSlope && double.IsFinite(slopes[i]) && slopes[i] > 0)
            .OrderBy(i => slopes[i])
            .ToList();

        var index = 0;
        while (index < order.Count)
        {
            // Runs are built greedily up from the lowest remaining slope. For example, at a 1%
            // tolerance from 0.25 the run accepts up to 0.2525; anything above starts a new run.
            var floor = slopes[order[index]];
            // Measured from the lowest slope in the run, so chained values
            // (0.2501, 0.2502, 0.2503, ...) don't drag the cluster along.
            var end = index;
            while (end + 1 < order.Count && slopes[order[end + 1]] - floor <= tol.SlopeCluster * floor) end++;
            var run = order.GetRange(index, end - index + 1);

            var average = run.Average(i => slopes[i]);
            // PitchStep is in slope units. For example, a step of 1/24 (half-inch pitch) and an
            // average of 0.4170 rounds to 0.41667, a 5/12 pitch, if the tolerance allows.
            var pitch = Math.Round(average / tol.PitchStep) * tol.PitchStep;
            // Step and pitch are checked after rounding; a zero step yields NaN, which fails the
            // comparison and leaves the average.
            var snapPitch = tol.PitchStep > 0 && pitch > 0 && Math.Abs(average - pitch) <= tol.PitchTolerance;
            var value = snapPitch ? pitch : average;

            foreach (var i in run) slopes[i] = value;
            // Every run becomes a group, even a single edge, so the reported group count matches
            // the distinct slopes kept.
            groups.Add(new SlopeGroup(value, snapPitch ? value * 12.0 : null, run));

            index = end + 1;
        }

        return (slopes, groups);
    }

    /// <summary>
    /// Eaves whose offsets agree to the tolerance, fused onto their average,
    /// but only within a group of edges that already agree on a slope. Eaves
    /// that don't agree on anything else are left alone.
    /// </summary>
    private static (double[] Offsets, List<OffsetGroup> Groups) ClusterOffsets(IReadOnlyList<RoofEdge> outline, List<SlopeGroup> slopeGroups, RoofSnapTolerances tol)
    {
        var offsets = outline.Select(e => e.Offset).ToArray();
        var groups = new List<OffsetGroup>();

        foreach (var group in slopeGroups)
        {
            // Offsets fuse only inside a slope group, so edges with no clustered slope keep their
            // own offsets.
            var order = group.Members.OrderBy(i => outline[i].Offset).ToList();
            var index = 0;
            while (index < order.Count)
            {
                var floor = outline[order[index]].Offset;
                var end = index;
                while (end + 1 < order.Count && outline[order[end + 1]].Offset - floor <= tol.OffsetCluster) end++;
                var run = order.GetRange(index, end - index + 1);

                // A run that already shares one offset, or has a single member, is not recorded,
                // so an unchanged plan still returns null.
                if (run.Count > 1 && outline[run[^1]].Offset - floor > Unchanged)
                {
                    var value = run.Average(i => outline[i].Offset);
                    foreach (var i in run) offsets[i] = value;
                    groups.Add(new OffsetGroup(value, run.Count));
                }

                index = end + 1;
            }
        }

        return (offsets, groups);
    }

    /// <summary>
    /// Fits the corners to a regular polygon when they agree with one.
    /// Failing that, pulls every corner to the grid when each already sits
    /// within tolerance of it.
    /// </summary>
    /// <returns>The adjusted points and what they were fitted to.</returns>
    private static (Pt[] Points, string? Formation) SnapCorners(Pt[] corners, RoofSnapTolerances tol)
    {
        // The regular fit is tried first and wins even when the grid would also fit; openings
        // never get the regular fit.
        if (Regular(corners, tol) is { } regular) return (regular, $"a regular {corners.Length}-gon");
        if (OnGrid(corners, tol) is { } gridded) return (gridded, "the " + GridName(tol) + " grid");
        return (corners, null);
    }

    /// <summary>
    /// The polygon fitted to the points when they agree with it, or null.
    /// Regular enough: centre distances and side lengths each inside
    /// tolerance, and every turn close to the same angle. The corners are
    /// then laid back at even spacing about the centroid.
    /// </summary>
    private static Pt[] Regular(Pt[] corners, RoofSnapTolerances tol)
    {
        var n = corners.Length;
        if (n < 3) return null;

        var cx = corners.Average(p => p.X);
        var cy = corners.Average(p => p.Y);
        var radii = corners.Select(p => Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy))).ToArray();
        var sides = Enumerable.Range(0, n).Select(i => Distance(corners[i], corners[(i + 1) % n])).ToArray();

        if (radii.Max() - radii.Min() > tol.RegularTolerance) return null;
        if (sides.Max() - sides.Min() > tol.RegularTolerance) return null;

        var radius = radii.Average();
        // Written negated so a NaN radius is refused too.
        if (!(radius > 0)) return null;

        var step = 2 * Math.PI / n;
        var angles = corners.Select(p => Math.Atan2(p.Y - cy, p.X - cx)).ToArray();
        for (var i = 0; i < n; i++)
        {
            // Each turn between neighbouring corners must be within half a step of 2pi/n, wrapping
            // around the seam. This also rejects corners listed clockwise or out of order.
            if (Math.Abs(Math.IEEERemainder(angles[(i + 1) % n] - angles[i] - step, 2 * Math.PI)) >= step / 2) return null;
        }

        // Circular mean, so corners either side of the 0/2pi seam average out.
        double sin = 0, cos = 0;
        for (var i = 0; i < n; i++)
        {
            // Subtracting i*step lines every corner up on the first one, so the mean is the
            // polygon's common phase.
            sin += Math.Sin(angles[i] - i * step);
            cos += Math.Cos(angles[i] - i * step);
        }
        var phase = Math.Atan2(sin, cos);

        // Turn the polygon so its sides line up with the axes, using the
        // smallest correction that stays within the axis tolerance; nothing
        // turns when no side is that close.
        var quarter = Math.PI / 2;
        var axis = 0.0;
        var corrected = false;
        for (var i = 0; i < n; i++)
        {
            // Angle of the normal to side i, offset by a quarter turn; rounding it to a multiple
            // of pi/2 gives the rotation that makes that side horizontal or vertical.
            var residual = phase + i * step + step / 2 + quarter;
            var adjust = Math.Round(residual / quarter) * quarter - residual;
            // Keeps the smallest rotation within AxisDegrees across all sides; if none qualify,
            // axis stays zero.
            if (Math.Abs(adjust) * 180 / Math.PI > tol.AxisDegrees || (corrected && Math.Abs(adjust) >= Math.Abs(axis))) continue;
            axis = adjust;
            corrected = true;
        }
        phase += axis;

        var result = new Pt[n];
        for (var i = 0; i < n; i++)
        {
            result[i] = new Pt(cx + radius * Math.Cos(phase + i * step), cy + radius * Math.Sin(phase + i * step));
        }

        // Sides that came out axis-aligned to within rounding noise get
        // their ends made exactly equal on that coordinate.
        for (var i = 0; i < n; i++)
        {
            var a = result[i];
            var b = result[(i + 1) % n];
            // Moving only the following end keeps each fix off the side just processed. The last
            // side wraps to result[0], which can then move after side 0 has used it.
            if (Math.Abs(b.Y - a.Y) < AxisNoise) result[(i + 1) % n] = b with { Y = a.Y };
            else if (Math.Abs(b.X - a.X) < AxisNoise) result[(i + 1) % n] = b with { X = a.X };
        }

        return result;
    }

    /// <summary>
    /// Rounds every corner to the grid, or refuses if one of them is farther
    /// than the grid tolerance from where it rounds to.
    /// </summary>
    private static Pt[] OnGrid(Pt[] points, RoofSnapTolerances tol)
    {
        // Written negated so a NaN grid is refused as well as zero or negative.
        if (points.Length == 0 || !(tol.Grid > 0)) return null;
        var result = new Pt[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            result[i] = new Pt(Math.Round(points[i].X / tol.Grid) * tol.Grid, Math.Round(points[i].Y / tol.Grid) * tol.Grid);
            // One corner out of tolerance refuses the whole loop, so a shape is never half
            // gridded.
            if (!(Distance(points[i], result[i]) <= tol.GridTolerance)) return null;
        }
        return result;
    }

    private readonly record struct Pt(double X, double Y);

    /// <summary>
    /// Edges fused onto one slope.
    /// </summary>
    /// <param name="Value">The slope every member was given.</param>
    /// <param name="Pitch">The pitch it was snapped to, in rise/12, when there was one.</param>
    /// <param name="Members">The outline edges that carried it.</param>
    private sealed record SlopeGroup(double Value, double? Pitch, IReadOnlyList<int> Members);

    /// <summary>
    /// Eaves fused onto one height, over how many edges.
    /// </summary>
    /// <param name="Value">The offset every member was given.</param>
    /// <param name="Eaves">How many eaves were fused onto it.</param>
    private sealed record OffsetGroup(double Value, int Eaves);

    private static string Describe(SlopeGroup group) => group.Pitch is { } pitch
        ? NumFine(group.Value) + ", pitch " + pitch.ToString("0.##", CultureInfo.InvariantCulture) + "/12"
        : NumFine(group.Value);

    private static string GridName(RoofSnapTolerances tol) =>
        Math.Abs(tol.Grid * 192 - 1) < AxisNoise ? "1/16 in" : NumFine(tol.Grid * 12) + " in";

    private static double Distance(Pt a, Pt b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static double Distance(Vector3 a, Vector3 b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static string NumFine(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
