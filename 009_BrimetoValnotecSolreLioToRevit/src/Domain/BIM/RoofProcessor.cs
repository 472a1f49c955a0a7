using System.Globalization;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Decides whether a set of coplanar faces is a footprint roof and, if so,
/// returns everything the writer needs: the eaves, the shape the footprint
/// roofing dialog will enter and the thickness that makes it a closed solid.
///
/// Nothing here touches the Revit document, so the whole decision runs on
/// plain faces.
/// </summary>
internal static class RoofProcessor
{
    /// <summary>
    /// Plate offsets smaller than this, in feet, are taken as zero.
    /// </summary>
    private const double OffsetNoise = 0.0001;

    /// <summary>
    /// Analyses the world-space faces of one solid.
    ///
    /// The outward orientation is taken from the shell as a whole rather than
    /// from each face on its own, so a face that is flipped by itself still
    /// reads outward.
    /// </summary>
    public static RoofAnalysis Analyze(IReadOnlyList<Face> worldFaces,
                                       RoofTolerances? tolerances = null)
    {
        var tol = tolerances ?? RoofTolerances.Default;

        var shell = RoofShell.Analyze(worldFaces);

        if (shell.FaceCount < tol.MinFaces)
            return Refuse(RoofRejection.TooFewFaces,
                $"{shell.FaceCount} face(s), at least {tol.MinFaces} needed");

        if (shell.FaceCount > tol.MaxFaces)
            return Refuse(RoofRejection.TooManyFaces,
                $"{shell.FaceCount} faces, at most {tol.MaxFaces} allowed");

        if (shell.NonManifoldEdges > 0)
            return Refuse(RoofRejection.NonManifold,
                $"{shell.NonManifoldEdges} edge(s) are shared by more than two faces");

        if (shell.InconsistentEdges > 0)
            return Refuse(RoofRejection.InconsistentWinding,
                $"{shell.InconsistentEdges} edge(s) are used in the same direction by two faces");

        if (!shell.IsSealed)
            return Refuse(RoofRejection.NotSealed,
                $"the faces leave {Num(shell.AreaResidual)} of {Num(shell.TotalArea)} square feet unclosed");

        if (shell.Components > 1)
            return Refuse(RoofRejection.MultipleComponents,
                $"{shell.Components} separate shells");

        var openings = RoofOpenings.Read(worldFaces, shell.Outward, tol.TopMaxDegrees);
        // Cut-outs are taken away before the planes are grouped, so the hole sides are not counted
        // as roof sides.
        if (openings.Rejection is { } cut)
            return Refuse(cut, openings.Detail!);

        var faces = openings.SlabFaces;
        var planes = RoofPlanes.Group(faces, shell.Outward, tol.TopMaxDegrees);

        var tops = planes.Where(p => p.Class == RoofPlaneClass.Top).ToList();
        if (tops.Count == 0)
            return Refuse(RoofRejection.NoTopSurface,
                $"{planes.Count} plane(s), none a roof surface (up to {Num(tol.TopMaxDegrees)} degrees, facing up)");

        var leftover = planes.Where(p => p.Class == RoofPlaneClass.Other).Sum(p => p.Area);
        if (leftover > tol.OtherAreaRatio * shell.TotalArea)
            return Refuse(RoofRejection.UnclassifiedFaces,
                Num(leftover) + " of " + Num(shell.TotalArea) + " square feet are neither a surface, a side nor an underside");

        // Every face of every top plane, wound upward.
        var topFaces = new List<(int Plane, IReadOnlyList<Vector3> Loop)>();
        for (var p = 0; p < planes.Count; p++)
        {
            if (planes[p].Class != RoofPlaneClass.Top) continue;

            foreach (var f in planes[p].Faces)
            {
                // Copied to a list so reversing it leaves the face's own vertices unchanged.
                var loop = faces[f].Vertices.ToList();
                var normal = RoofFaceMath.VectorArea(loop);
                // Same winding for every face, so the outline traces one way round.
                if (normal.Z < 0) loop.Reverse();
                topFaces.Add((p, loop));
            }
        }

        var trace = RoofFootprint.Trace(topFaces);
        if (trace.Problem is not null)
            return Refuse(RoofRejection.ComplexOutline, trace.Problem);
        if (trace.Loops.Count == 0)
            return Refuse(RoofRejection.ComplexOutline,
                "the top surface has no outline");

        // Loops that run clockwise in plan are holes in the top surface; the
        // single counterclockwise loop is the outline.
        var outerLoop = trace.Loops[0];
        var innerLoops = new List<IReadOnlyList<Vector3>>();
        if (trace.Loops.Count > 1)
        {
            if (!tol.InnerLoopsAsOpenings)
                return Refuse(RoofRejection.MultipleRegions,
                    $"the top surface is in {trace.Loops.Count} separate pieces");

            var upper = new List<IReadOnlyList<RoofBoundaryEdge>>();
            foreach (var loop in trace.Loops)
            {
                var ring = loop.Select(e => e.Start).ToList();
                var vectorArea = RoofFaceMath.VectorArea(ring);
                var signed = vectorArea.Z;

                // A loop with near-zero plan area can be neither outline nor hole, and would also
                // break the sign test below.
                if (Math.Abs(signed) < 1e-6)
                    return Refuse(RoofRejection.ComplexOutline,
                        "a loop of the top surface has no area");

                if (signed > 0)
                    upper.Add(loop);
                else
                    innerLoops.Add(ring);
            }

            if (upper.Count == 0)
                return Refuse(RoofRejection.ComplexOutline,
                    "the outline runs clockwise or has no area");

            if (upper.Count > 1)
                return Refuse(RoofRejection.MultipleRegions,
                    $"the top surface is in {upper.Count} separate pieces");

            outerLoop = upper[0];
        }

        var ringPoints = outerLoop.Select(e => e.Start).ToList();
        var area = RoofFaceMath.VectorArea(ringPoints).Z;
        // A clockwise outer loop would give a negative area and a negative average width, so it is
        // refused before any size check.
        if (area <= 0)
            return Refuse(RoofRejection.ComplexOutline,
                "the outline runs clockwise or has no area");

        var perimeter = outerLoop.Sum(e => Math.Sqrt(
            (e.End.X - e.Start.X) * (e.End.X - e.Start.X) +
            (e.End.Y - e.Start.Y) * (e.End.Y - e.Start.Y)));
        // Twice the area over the perimeter is the inscribed width for a rectangle's narrow side
        // only roughly; a 10 by 4 ft outline gives 2*40/28, about 2.86 ft, so long thin shapes
        // score low.
        var averageWidth = 2 * area / perimeter;
        if (averageWidth < tol.MinInscribedWidth)
            return Refuse(RoofRejection.TooNarrow,
                Num(averageWidth) + " ft wide on average, at least " + Num(tol.MinInscribedWidth) + " needed");

        // Every hole in the outline, whether its boundary is an underside or an
        // inner loop of the top surface.
        IReadOnlyList<IReadOnlyList<Vector3>> openingRings = innerLoops.Count > 0
            ? openings.Loops.Concat(innerLoops).ToList()
            : openings.Loops;

        var holeProblem = RoofOpenings.CheckClear(openingRings, ringPoints,
            tol.HoleClearance);
        if (holeProblem is not null)
            return Refuse(RoofRejection.HoleNotClear, holeProblem);

        // Holes are subtracted by absolute area, since inner loops run clockwise and opening rings
        // may run either way.
        var holeArea = openingRings.Sum(loop => Math.Abs(RoofFaceMath.VectorArea(loop).Z));
        var footprint = area - holeArea;

        // Two planes of one slope, one over the other, would pass the slope and
        // thickness checks and build a roof that coincides with itself.
        var overlap = tops.Sum(p => p.Area * Math.Abs(p.Normal.Z));
        if (overlap > footprint * tol.OverlapRatio)
            return Refuse(RoofRejection.OverlappingTopFaces,
                "the top faces cover " + Num(overlap) + " square feet in plan over an outline of " + Num(footprint));

        var outline = Merge(outerLoop, planes, tol);

        var sloped = tops
            .Where(p => p.SlopeDegrees >= tol.FlatDegrees)
            .ToList();

        var inward = false;
        double eaveElevation;
        if (sloped.Count > 0)
        {
            if (sloped.Count < tops.Count)
                return Refuse(RoofRejection.MixedFlatAndSloped,
                    $"{tops.Count - sloped.Count} flat and {sloped.Count} sloped top plane(s)");

            var stranded = sloped.FirstOrDefault(plane => EaveLength(outline, planes, plane) < tol.MinEaveLength);
            // The inward retry runs only when no run of the first outline was taken as an eave at
            // all; a partial match keeps the plane stranded and refuses.
            if (stranded is not null && tol.SlopesFallInward &&
                outline.All(e => e.EavePlane < 0))
            {
                // Retried the other way up: with the slopes falling inward, the
                // eaves are at the highest ends of the planes.
                var falling = Merge(outerLoop, planes, tol, eaveAtHighest: true);
                if (sloped.All(plane => EaveLength(falling, planes, plane) >= tol.MinEaveLength))
                {
                    outline = falling;
                    inward = true;
                    stranded = null;
                }
            }

            if (stranded is not null)
                return Refuse(RoofRejection.SlopeWithoutEaves,
                    $"a plane sloping {Num(stranded.SlopeDegrees)} degrees towards " +
                    $"{Num(stranded.AzimuthDegrees.GetValueOrDefault())} ({Num(stranded.Area)} square feet) has no eave on the outline");

            var eaveLevels = outline.Where(e => e.EavePlane >= 0).Select(e => e.EaveZ).ToList();
            // One eave level shared by every plane: the average when the eaves
            // lie close together, otherwise the lowest of them.
            eaveElevation = eaveLevels.Max() - eaveLevels.Min() > tol.EaveSpread
                ? eaveLevels.Min()
                : eaveLevels.Average();
        }
        else
        {
            // Each flat top is taken at the middle of its own height range; tops lying further
            // apart than LevelTolerance cannot share one eave elevation.
            var tops_ = tops.Select(p => (p.ZMin + p.ZMax) / 2).ToList();
            if (tops_.Max() - tops_.Min() > tol.LevelTolerance)
                return Refuse(RoofRejection.MultipleEaveLevels,
                    $"flat tops from {Num(tops_.Min())} to {Num(tops_.Max())} ft");

            eaveElevation = tops_.Average();
        }

        var pairs = tol.PairByOverlap
            ? RoofThickness.PairsOverlapping(planes, faces)
            : RoofThickness.Pairs(planes);

        var topArea = tops.Sum(p => p.Area);
        var undersideArea = planes.Where(p => p.Class == RoofPlaneClass.Underside).Sum(p => p.Area);
        // A top plane of real size with no underside parallel to it means the
        // shape is not a slab of even thickness.
        var lone = pairs.FirstOrDefault(p => p.Perpendicular is null &&
                                             p.Top.Area >= tol.MinPlaneShare * topArea);
        if (lone is not null)
            return Refuse(RoofRejection.NotASlab,
                $"a top plane sloping {Num(lone.Top.SlopeDegrees)} degrees ({Num(lone.Top.Area)} square feet) has no underside parallel to it");

        var pairedUndersides = pairs.Where(p => p.Underside is not null)
            .Select(p => p.Underside!).ToHashSet(ReferenceEqualityComparer.Instance);
        var orphan = planes.FirstOrDefault(p => p.Class == RoofPlaneClass.Underside &&
                                                p.Area >= tol.MinPlaneShare * undersideArea &&
                                                !pairedUndersides.Contains(p));
        if (orphan is not null)
            return Refuse(RoofRejection.NotASlab,
                $"an underside sloping {Num(orphan.SlopeDegrees)} degrees ({Num(orphan.Area)} square feet) lies under no top plane");

        var vertical = pairs.Where(p => p.Perpendicular is not null).ToList();
        if (vertical.Count == 0)
            return Refuse(RoofRejection.NotASlab,
                "no top surface has a face for face underside");

        var perpendicularSet = vertical.Select(p => p.Perpendicular!.Value).ToList();
        var verticalSet = vertical.Where(p => p.Vertical is not null).Select(p => p.Vertical!.Value).ToList();
        var weights = vertical.Select(p => p.Top.Area).ToList();

        var perpendicular = WeightedMean(perpendicularSet, weights);
        // Without a vertical measure for every pair, the perpendicular one stands in.
        var vertical_ = verticalSet.Count == vertical.Count ? WeightedMean(verticalSet, weights) : perpendicular;

        if (perpendicular < tol.MinThickness || perpendicular > tol.MaxThickness)
            return Refuse(RoofRejection.ThicknessOutOfRange,
                $"{Num(perpendicular)} ft thick, between {Num(tol.MinThickness)} and {Num(tol.MaxThickness)} ft allowed");

        var uniform = IsUniform(perpendicularSet, tol);
        var uniformVertical = verticalSet.Count == vertical.Count && IsUniform(verticalSet, tol);

        // Measured against the area-weighted mean, so a small plane far off still counts at its
        // full distance.
        var deviation = perpendicularSet.Max(p => Math.Abs(p - perpendicular));
        if (!uniform)
        {
            var measured = $"{Num(perpendicularSet.Min())} to {Num(perpendicularSet.Max())} ft across the slope, " +
                           $"{(verticalSet.Count > 0 ? Num(verticalSet.Min()) + " to " + Num(verticalSet.Max()) : "n/a")} ft straight up";

            // A thickness that is even straight up but not across the slope is
            // still accepted, as long as the underside stays close enough.
            if (!uniformVertical)
                return Refuse(RoofRejection.NonUniformThickness, measured);

            if (deviation > tol.UndersideLimit)
                return Refuse(RoofRejection.NonUniformThickness,
                    $"{measured}; the underside would be {Num(deviation)} ft off, at most {Num(tol.UndersideLimit)} allowed");
        }

        var volume = Math.Abs(shell.SignedVolume);
        // Top area times perpendicular thickness is the slab's volume when every top has an
        // underside directly beneath it, so a large gap to the shell volume means the shape is not
        // one even slab.
        var measured_ = vertical.Sum(p => p.Top.Area * p.Perpendicular!.Value);
        if (Math.Abs(volume - measured_) > tol.VolumeRatio * Math.Max(volume, measured_))
            return Refuse(RoofRejection.VolumeMismatch,
                Num(volume) + " cubic feet against " + Num(measured_) + " from the top area and the thickness");

        var edges = outline.Select(e =>
        {
            var pitch = e.EavePlane >= 0 ? Math.Tan(planes[e.EavePlane].SlopeDegrees * Math.PI / 180) : 0;
            // Eaves at the highest end slope away from the roof instead of into it.
            if (inward && e.EavePlane >= 0) pitch = -pitch;

            return new RoofEdge(
                new Vector3(e.Start.X, e.Start.Y, eaveElevation),
                new Vector3(e.End.X, e.End.Y, eaveElevation),
                e.EavePlane >= 0,
                pitch)
            {
                Offset = e.EavePlane >= 0
                    ? PlateOffset(e.EaveZ - eaveElevation, vertical_, perpendicular, pitch)
                    : 0
            };
        }).ToList();

        var pitches = 0;
        var previous = double.NegativeInfinity;
        foreach (var degrees in edges.Where(e => e.DefinesSlope)
                                     .Select(e => Math.Abs(Math.Atan(e.Slope)) * 180 / Math.PI)
                                     .OrderBy(d => d))
        {
            // Sorted angles are counted as one pitch while each step from the previous stays
            // within FlatDegrees, so 30, 30.5 and 45 degrees count as two pitches when FlatDegrees
            // is 1; the comparison is to the previous angle, not the first of the group.
            if (degrees - previous > tol.FlatDegrees) pitches++;
            previous = degrees;
        }

        if (pitches > tol.MaxPitches)
            return Refuse(RoofRejection.TooManyPitches,
                $"{pitches} distinct eave slopes, at most {tol.MaxPitches} in one footprint roof");

        var slopingEaves = edges.Count(e => e.DefinesSlope);
        var pattern = slopingEaves == 0
            ? RoofShape.Flat
            : slopingEaves == edges.Count
                ? RoofShape.Hip
                : slopingEaves == 1 ? RoofShape.Shed : RoofShape.Gable;

        var slabOutlines = openingRings.Select(loop => (IReadOnlyList<Vector3>)loop.Select(
            v => new Vector3(v.X, v.Y, eaveElevation)).ToList()).ToList();

        var topPlanes = tops
            .Where(p => p.Area >= tol.VerifiedPlaneShare * topArea)
            .Select(p => new RoofTopPlane(p.Normal, Centroid(faces, p), p.Area))
            .ToList();

        var plan = new RoofPlan(pattern,
            edges,
            eaveElevation,
            perpendicular, vertical_,
            uniform, uniformVertical,
            footprint)
        {
            Openings = slabOutlines,
            TopPlanes = topPlanes,
            UndersideDeviation = deviation
        };

        if (inward)
            return RoofAnalysis.Supported(
                // The lowest underside end of what is drawn.
                plan with { UndersideLowest = sloped.Min(p => p.ZMin) - vertical_ });

        // Outward roofs also carry their outline snapped by the footprint.
        return RoofAnalysis.Supported(plan with { Snapped = RoofFootprint.Snap(plan) });
    }

    /// <summary>
    /// Horizontal length of the outline that is the eave of one plane, counting
    /// every run of it.
    /// </summary>
    private static double EaveLength(IReadOnlyList<OutlineEdge> outline,
                                     IReadOnlyList<RoofPlane> planes,
                                     RoofPlane plane)
    {
        var index = IndexOf(planes, plane);
        return outline.Where(e => e.EavePlane == index).Sum(e => e.Length);
    }

    /// <summary>
    /// Offset of an eave from the shared eave elevation, allowing for the
    /// difference between the vertical and the perpendicular thickness on the
    /// given slope. Values within <see cref="OffsetNoise"/> count as zero.
    /// </summary>
    private static double PlateOffset(double eaveRise, double vertical,
                                      double perpendicular, double slope)
    {
        // Worked case on a flat eave: rise 0, vertical 1.2, perpendicular 1.2, slope 0 gives 0; on
        // slope 1 the perpendicular term grows by the square root of 2, so the same slab gives 1.2
        // - 1.697, about -0.497 ft.
        var offset = eaveRise + vertical - perpendicular * Math.Sqrt(1 + slope * slope);
        return Math.Abs(offset) < OffsetNoise ? 0 : offset;
    }

    /// <summary>
    /// Area-weighted centre of the faces of a plane, or the plane's own point
    /// when the faces have no area.
    /// </summary>
    private static Vector3 Centroid(IReadOnlyList<Face> faces,
                                    RoofPlane plane)
    {
        double cx = 0, cy = 0, cz = 0, total = 0;

        foreach (var index in plane.Faces)
        {
            var loop = faces[index].Vertices;
            // Fan triangulation from the first vertex, measured relative to the plane point to
            // keep the sums small; signed areas let a non-convex face still total correctly.
            for (var i = 1; i < loop.Count - 1; i++)
            {
                var a = loop[0] - plane.Point;
                var b = loop[i] - plane.Point;
                var c = loop[i + 1] - plane.Point;

                var signed = RoofFaceMath.Dot(RoofFaceMath.Cross(b - a, c - a), plane.Normal) / 2;
                cx += signed * (a.X + b.X + c.X) / 3;
                cy += signed * (a.Y + b.Y + c.Y) / 3;
                cz += signed * (a.Z + b.Z + c.Z) / 3;
                total += signed;
            }
        }

        // A face set with no area would divide by zero, so the plane's own point stands in.
        return Math.Abs(total) < 1e-6
            ? plane.Point
            : new Vector3(plane.Point.X + cx / total,
                          plane.Point.Y + cy / total,
                          plane.Point.Z + cz / total);
    }

    /// <summary>
    /// True when the spread of the values stays within the allowed spread,
    /// absolute or relative to their mean, whichever is larger.
    /// </summary>
    internal static bool IsUniform(IReadOnlyList<double> values, RoofTolerances tolerances)
    {
        // Zero or one value has no spread to measure.
        if (values.Count <= 1) return true;

        var spread = values.Max() - values.Min();
        // With an absolute spread of 0.02 ft and a ratio of 0.05, a mean of 1 ft allows 0.05 ft
        // and a mean of 0.2 ft allows 0.02 ft.
        var allowed = Math.Max(tolerances.ThicknessSpread,
                               tolerances.ThicknessSpreadRatio * values.Average());
        return spread <= allowed;
    }

    /// <summary>
    /// Walks the boundary, accumulating consecutive runs that lie in the same
    /// straight line into one outline edge. A tessellated eave reads as many
    /// short boundary edges; the dialog wants one line across each run.
    ///
    /// Collinearity is a tolerance like any other here ("slightly off") rather
    /// than "exactly equal", because hand-drawn eaves are never exact.
    /// </summary>
    private static List<OutlineEdge> Merge(IReadOnlyList<RoofBoundaryEdge> boundary,
                                           IReadOnlyList<RoofPlane> planes,
                                           RoofTolerances tol,
                                           bool eaveAtHighest = false)
    {
        var sinLimit = Math.Sin(tol.CollinearDegrees * Math.PI / 180);

        static bool CanMerge(OutlineEdge a, Vector3 bStart, Vector3 bEnd,
                             double sinLimit)
        {
            var ax = a.End.X - a.Start.X;
            var ay = a.End.Y - a.Start.Y;
            var bx = bEnd.X - bStart.X;
            var by = bEnd.Y - bStart.Y;

            // The cross product is the product of the lengths times the sine of the angle, so
            // comparing it with sinLimit times the product tests the angle without dividing; a
            // positive dot product keeps edges that reverse direction from merging.
            var cross = ax * by - ay * bx;
            var dot = ax * bx + ay * by;
            var product = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);

            return product > 0 && dot > 0 && Math.Abs(cross) <= sinLimit * product;
        }

        var result = new List<OutlineEdge>();

        foreach (var edge in boundary)
        {
            var plane = planes[edge.Plane];

            // An edge is an eave only on a sloped plane, when it runs level and sits at the
            // plane's lowest point, or at its highest when retried inward; everything else gets -1
            // so it never merges with an eave run.
            var level = plane.SlopeDegrees >= tol.FlatDegrees
                     && Math.Abs(edge.Start.Z - edge.End.Z) <= tol.LevelTolerance
                     && Math.Abs((edge.Start.Z + edge.End.Z) / 2 - (eaveAtHighest ? plane.ZMax : plane.ZMin)) <= tol.LevelTolerance;

            var eavePlane = level ? edge.Plane : -1;

            if (result.Count > 0
                && result[^1].EavePlane == eavePlane
                && CanMerge(result[^1], edge.Start, edge.End, sinLimit))
            {
                var previous = result[^1];
                // OutlineEdge is a class, so setting End on the last entry extends the run held in
                // the list.
                previous.End = edge.End;
            }
            else
            {
                result.Add(new OutlineEdge(eavePlane, edge.Start, edge.End,
                    eavePlane >= 0 ? (edge.Start.Z + edge.End.Z) / 2 : 0));
            }
        }

        // The outline is a closed loop, so the last run can be the continuation
        // of the first.
        if (result.Count > 1
            && result[^1].EavePlane == result[0].EavePlane
            && CanMerge(result[^1], result[0].Start, result[0].End, sinLimit))
        {
            // The wrapped run takes the first run's end and the last run's start, keeping the
            // loop's direction.
            result[0].Start = result[^1].Start;
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    private static int IndexOf(IReadOnlyList<RoofPlane> planes, RoofPlane plane)
    {
        for (var i = 0; i < planes.Count; i++)
            if (ReferenceEquals(planes[i], plane)) return i;
        return -1;
    }

    private static double WeightedMean(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var sum = weights.Sum();
        // Weights that sum to zero fall back to the plain mean instead of dividing by zero.
        return sum <= 0 ? values.Average() : values.Select((v, i) => v * weights[i]).Sum() / sum;
    }

    private static RoofAnalysis Refuse(RoofRejection reason, string detail)
        => RoofAnalysis.Unsupported(reason, detail);

    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>One run of the top surface's eave, with the plane that overhangs it.</summary>
    private sealed class OutlineEdge
    {
        public OutlineEdge(int eavePlane, Vector3 start, Vector3 end, double eaveZ)
        {
            EavePlane = eavePlane;
            Start = start;
            End = end;
            EaveZ = eaveZ;
        }

        /// <summary>Plane that overhangs this edge, or -1 where it is not an eave.</summary>
        public int EavePlane { get; }

        public Vector3 Start { get; set; }
        public Vector3 End { get; set; }

        /// <summary>Elevation of the eave line itself.</summary>
        public double EaveZ { get; }

        public double Length => Math.Sqrt(
            (End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));
    }
}
