using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Reassembles masonry leaves from a wall's plan region. Every opposite pair of
/// boundary runs is laid as a candidate strip, and the ones that are not walls are
/// dropped.
/// </summary>
/// <remarks>
/// <para>
/// Each pair is laid as a candidate wall — centre line along the shared direction,
/// thickness the gap between the two runs, both taken where the run pair actually
/// overlaps — and two tests remove the ones that are not walls:
/// </para>
/// <list type="bullet">
/// <item><description>
/// the strip must lie in the footprint: the region must give levels at a grid of
/// points inside it</description></item>
/// <item><description>
/// no other run may cross it.
/// </description></item>
/// </list>
/// <para>
/// Coinciding strips are reduced to one by <see cref="RemoveDuplicates"/>, and
/// <see cref="AlignEndPieces"/> turns a strip laid across its natural reading back
/// where a longer strip carries on through it.
/// </para>
/// </remarks>
public static class WallStripExtractor
{
    /// <summary>
    /// Below this a strip is a sliver or a rounding fragment, not a leaf.
    /// </summary>
    private const double MinStripThickness = 0.02;

    /// <summary>
    /// Two runs face each other when the dot product of their directions is at most
    /// the negative of this.
    /// </summary>
    private const double AngleTolerance = 0.98;

    /// <summary>
    /// A run pair is a wall when the strip it lays is no more than this many times as
    /// thick as it is long.
    /// </summary>
    private const double MaxAspectRatio = 3.0;

    /// <summary>
    /// The minimum distance between the two centre-line ends.
    /// </summary>
    private const double MinStripLength = 0.1;
    private const double MinOverlap = 0.001;
    private const double MinThickness = 0.005;
    /// <summary>
    /// The inset as a fraction of strip size is clamped into [Inset, MaxInset]. In TrySample, Inset
    /// is also divided by length.
    /// </summary>
    private const double Inset = 0.004;
    private const double MaxInset = 0.1;
    private const double InsetFraction = 0.2;

    private const double SampleSpacing = 0.5;
    private const int MaxSamplesPerSide = 40;
    private const double SameStripTolerance = 0.001;

    /// <summary>
    /// A natural reading whose long side exceeds its short side by more than this
    /// ratio is not an end piece.
    /// </summary>
    private const double MaxEndPieceRatio = 1.5;

    private const double EndPieceTolerance = 0.05;

    /// <summary>
    /// Lays the wall strips of <paramref name="region"/>. <paramref name="consumedRuns"/>
    /// are runs already carrying a façade the caller created from a user component;
    /// walls are not laid across them.
    /// </summary>
    public static Result Extract(WallPlanRegion region, IReadOnlySet<int>? consumedRuns = null)
    {
        var runs = region.Runs.Select(r => new RunInfo(r)).ToArray();
        var strips = new List<Found>();
        var candidates = 0;
        var rejectedCrossing = 0;
        var rejectedVoid = 0;

        for (var i = 0; i < runs.Length; i++)
        {
            // Any pair that includes a consumed run is skipped, so no wall is laid across a façade
            // run.
            if (consumedRuns is not null && consumedRuns.Contains(i))
            {
                continue;
            }

            for (var j = i + 1; j < runs.Length; j++)
            {
                if (consumedRuns is not null && consumedRuns.Contains(j))
                {
                    continue;
                }

                if (!TryLay(runs[i], runs[j], out var quad, out var centreLine, out var natural))
                {
                    continue;
                }

                candidates++;
                // The crossing test runs first. A candidate rejected here is counted only as
                // crossing, never also as void.
                if (CrossesAnyRun(quad, runs, i, j))
                {
                    rejectedCrossing++;
                    continue;
                }

                if (!TrySample(region, quad, out var minZ, out var maxZ))
                {
                    rejectedVoid++;
                    continue;
                }

                // Where the region knows levels along either side of the strip, the
                // strip takes the lowest floor and the highest roof of them.
                foreach (var end in new[]
                         {
                             (a: quad[0], b: quad[1]),
                             (a: quad[3], b: quad[2]),
                         })
                {
                    // Side levels only widen the range that was already sampled. They never narrow
                    // it.
                    if (region.TryGetSideLevels(end.a, end.b, out var floor, out var roof))
                    {
                        minZ = Math.Min(minZ, floor);
                        maxZ = Math.Max(maxZ, roof);
                    }
                }

                // Both readings get the same levels, so AlignEndPieces can swap one for the other
                // without losing heights.
                centreLine.MinZ = minZ;
                centreLine.MaxZ = maxZ;
                if (natural is not null)
                {
                    natural.MinZ = minZ;
                    natural.MaxZ = maxZ;
                }

                strips.Add(new Found(centreLine, natural));
            }
        }

        // Duplicates are removed before alignment, so Continues never matches a piece against its
        // own coincident copy.
        var laid = RemoveDuplicates(strips);
        AlignEndPieces(laid);
        return new Result(laid.Select(f => f.Strip).ToList(), candidates, rejectedCrossing, rejectedVoid);
    }

    /// <summary>
    /// Finds where a's span and b's span overlap and lays the strip between them: the
    /// centre line runs midway between the two runs along the overlap, and the gap
    /// between them is its thickness. A strip thicker than it is long is laid across
    /// instead, with its natural reading returned in <paramref name="natural"/>.
    /// </summary>
    private static bool TryLay(in RunInfo a, in RunInfo b, out Vector2[] quad,
        out WallProcessor.WallSegment2D? centreLine, out WallProcessor.WallSegment2D? natural)
    {
        quad = Array.Empty<Vector2>();
        centreLine = null;
        natural = null;

        // Only runs facing each other can bound a leaf.
        if (a.Ux * b.Ux + a.Uy * b.Uy >= -AngleTolerance)
        {
            return false;
        }

        // Project b's endpoints onto a's axis and clamp them to a's own span [0, a.Length]. For
        // example, with a running from (0,0) to (4,0) and b from (5,0.3) to (1,0.3), from = 5 and
        // to = 1, so lo = 1 and hi = 4.
        var from = (b.Start.X - a.Start.X) * a.Ux + (b.Start.Y - a.Start.Y) * a.Uy;
        var to = (b.End.X - a.Start.X) * a.Ux + (b.End.Y - a.Start.Y) * a.Uy;
        var lo = Math.Max(0, Math.Min(from, to));
        var hi = Math.Min(a.Length, Math.Max(from, to));
        // Runs that only touch, or overlap by less than MinOverlap, cannot bound a strip.
        if (lo >= hi - MinOverlap)
        {
            return false;
        }

        var pStart = new Vector2(a.Start.X + a.Ux * lo, a.Start.Y + a.Uy * lo);
        var pEnd = new Vector2(a.Start.X + a.Ux * hi, a.Start.Y + a.Uy * hi);
        var f0 = ProjectOnto(pStart, b);
        var f1 = ProjectOnto(pEnd, b);

        // This is a's left-hand normal. The gaps are positive only when b lies to the left of a,
        // so a pair with b on the right is dropped. Each unordered pair is tried only once (j >
        // i).
        var awayX = -a.Uy;
        var awayY = a.Ux;
        var gap0 = (f0.X - pStart.X) * awayX + (f0.Y - pStart.Y) * awayY;
        var gap1 = (f1.X - pEnd.X) * awayX + (f1.Y - pEnd.Y) * awayY;
        // Both ends must be at least MinThickness apart. One sliver end is enough to reject a pair
        // that converges.
        if (gap0 < MinThickness || gap1 < MinThickness)
        {
            return false;
        }

        // The thickness is the mean of the two end gaps. For example, gaps of 0.2 and 0.3 give
        // 0.25.
        var thickness = (gap0 + gap1) / 2;
        var firstMid = new Vector2((pStart.X + f0.X) / 2, (pStart.Y + f0.Y) / 2);
        var secondMid = new Vector2((pEnd.X + f1.X) / 2, (pEnd.Y + f1.Y) / 2);

        var length = Distance(firstMid, secondMid);
        // A strip may be at most three times as thick as it is long. A 0.3 thick strip therefore
        // needs a length of at least 0.1.
        if (length < MinStripLength || thickness / length > MaxAspectRatio)
        {
            return false;
        }

        // A strip thicker than it is long is laid across its centre line; the
        // reading along the runs is kept as its natural form.
        if (thickness > length)
        {
            // The natural reading keeps the along-run geometry. The laid strip is turned 90° about
            // the same centre and its length and thickness swap. For example, length 0.2 and
            // thickness 0.3 become a strip 0.3 long and 0.2 thick.
            natural = new WallProcessor.WallSegment2D(firstMid, secondMid, thickness);
            var centre = new Vector2((firstMid.X + secondMid.X) / 2, (firstMid.Y + secondMid.Y) / 2);
            var acrossX = -(secondMid.Y - firstMid.Y) / length;
            var acrossY = (secondMid.X - firstMid.X) / length;
            firstMid = new Vector2(centre.X - acrossX * thickness / 2, centre.Y - acrossY * thickness / 2);
            secondMid = new Vector2(centre.X + acrossX * thickness / 2, centre.Y + acrossY * thickness / 2);
            thickness = length;
        }

        if (Math.Min(thickness, length) < MinStripThickness)
        {
            return false;
        }

        // The corners go along a, across to b, back along b, and across again. Because b lies to
        // a's left, this order runs counter-clockwise.
        quad = [pStart, pEnd, f1, f0];
        centreLine = new WallProcessor.WallSegment2D(firstMid, secondMid, thickness);
        return true;
    }

    private static Vector2 ProjectOnto(Vector2 p, in RunInfo run)
    {
        var t = (p.X - run.Start.X) * run.Ux + (p.Y - run.Start.Y) * run.Uy;
        return new Vector2(run.Start.X + run.Ux * t, run.Start.Y + run.Uy * t);
    }

    /// <summary>
    /// True when any run other than the two facing runs passes through the strip.
    /// </summary>
    private static bool CrossesAnyRun(Vector2[] quad, RunInfo[] runs, int skipFirst, int skipSecond)
    {
        // The inset is 20% of the shorter side, kept within [Inset, MaxInset]. Sides of 1 and 0.3
        // give 0.06. A side of 0.01 gives 0.002, which is raised to 0.004.
        var inset = Math.Clamp(InsetFraction * Math.Min(Distance(quad[0], quad[1]), Distance(quad[0], quad[3])), Inset, MaxInset);

        var planes = new (double X, double Y, double Nx, double Ny)[4];
        for (var e = 0; e < 4; e++)
        {
            var from = quad[e];
            var to = quad[(e + 1) % 4];
            var length = Distance(from, to);
            // Each edge's left normal points inward because the quad is counter-clockwise. A
            // zero-length edge would make this normal undefined.
            planes[e] = (from.X, from.Y, -(to.Y - from.Y) / length, (to.X - from.X) / length);
        }

        var minX = quad.Min(p => p.X);
        var maxX = quad.Max(p => p.X);
        var minY = quad.Min(p => p.Y);
        var maxY = quad.Max(p => p.Y);

        for (var r = 0; r < runs.Length; r++)
        {
            if (r == skipFirst || r == skipSecond)
            {
                continue;
            }

            ref var run = ref runs[r];
            // A run whose bounding box misses the strip's bounding box cannot cross it.
            if (run.MaxX < minX || run.MinX > maxX || run.MaxY < minY || run.MinY > maxY)
            {
                continue;
            }

            // Cyrus–Beck against the strip pulled in from each edge. Boundary runs
            // share endpoints, so a plain segment–segment test would find every run
            // crossing every wall at the corners it is built on.
            var enter = 0.0;
            var leave = 1.0;
            foreach (var p in planes)
            {
                var da = (run.Start.X - p.X) * p.Nx + (run.Start.Y - p.Y) * p.Ny - inset;
                var db = (run.End.X - p.X) * p.Nx + (run.End.Y - p.Y) * p.Ny - inset;

                // Both ends are outside the same pulled-in edge, so the run misses the strip
                // entirely.
                if (da < 0 && db < 0)
                {
                    enter = 1;
                    leave = 0;
                    break;
                }

                if (da >= 0 && db >= 0)
                {
                    continue;
                }

                // This is the fraction along the run where it crosses this edge's plane. A run
                // going from outside to inside raises the entry point; one going from inside to
                // outside lowers the exit point.
                var at = da / (da - db);
                if (da < 0)
                {
                    enter = Math.Max(enter, at);
                }
                else
                {
                    leave = Math.Min(leave, at);
                }
            }

            // A crossing counts only when a positive length of run remains inside the inset strip.
            if (leave - enter > 1e-9)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Samples the footprint's levels over a grid of points inside the strip and
    /// returns the lowest floor and the highest roof; false when any point lies
    /// outside the footprint.
    /// </summary>
    private static bool TrySample(WallPlanRegion region, Vector2[] quad, out double minZ, out double maxZ)
    {
        // The starting values are always overwritten, because at least 2 × 3 points are sampled.
        minZ = double.MaxValue;
        maxZ = double.MinValue;

        var length = Distance(quad[0], quad[1]);
        var across = (Distance(quad[0], quad[3]) + Distance(quad[1], quad[2])) / 2;
        // Samples are taken every SampleSpacing, with 2 to 40 along and 3 to 40 across. A length
        // of 2 gives ceil(4) + 1 = 5 along.
        var along = Math.Clamp((int)Math.Ceiling(length / SampleSpacing) + 1, 2, MaxSamplesPerSide);
        var depth = Math.Clamp((int)Math.Ceiling(across / SampleSpacing) + 1, 3, MaxSamplesPerSide);

        // The along-inset is a fraction of length, capped at 0.25 so that t stays in [inset, 1 −
        // inset]. For example, a length of 1 gives 0.004.
        var inset = Math.Min(0.25, Inset / length);

        for (var i = 0; i < along; i++)
        {
            var t = inset + (1 - 2 * inset) * i / (along - 1);
            var from = Lerp(quad[0], quad[1], t);
            var to = Lerp(quad[3], quad[2], t);
            for (var j = 0; j < depth; j++)
            {
                // Using j + 0.5 puts each point at the middle of a cell, so no sample lies on a
                // long side.
                var point = Lerp(from, to, (j + 0.5) / depth);
                if (!region.TryGetLevels(point, out var floor, out var roof))
                {
                    return false;
                }

                minZ = Math.Min(minZ, floor);
                maxZ = Math.Max(maxZ, roof);
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps one strip of each set that coincide; of those, the one with the largest
    /// extent in Y.
    /// </summary>
    private static List<Found> RemoveDuplicates(List<Found> strips)
    {
        var kept = new List<Found>();
        foreach (var found in strips)
        {
            var i = kept.FindIndex(other => IsSameStrip(found.Strip, other.Strip));
            if (i < 0)
            {
                kept.Add(found);
                continue;
            }

            var extent = Math.Abs(found.Strip.End.Y - found.Strip.Start.Y);
            var keptExtent = Math.Abs(kept[i].Strip.End.Y - kept[i].Strip.Start.Y);
            // The new strip replaces the kept one only when its Y extent is larger by more than
            // MinOverlap. On a tie, the first strip found stays.
            if (extent > keptExtent + MinOverlap)
            {
                kept[i] = found;
            }
        }

        return kept;
    }

    /// <summary>
    /// A strip that was laid across its natural reading goes back to that reading
    /// when it is nearly square and another strip carries straight on through it.
    /// </summary>
    private static void AlignEndPieces(List<Found> strips)
    {
        foreach (var found in strips)
        {
            if (found.Natural is not { } natural)
            {
                continue;
            }

            // Here "thickness" is the larger side and "thin" the smaller, whichever reading each
            // one came from.
            var thickness = Math.Max(natural.Thickness, natural.Length);
            var thin = Math.Min(natural.Thickness, natural.Length);
            if (thickness / thin > MaxEndPieceRatio)
            {
                continue;
            }

            // Only one other strip carrying on through the piece is needed.
            if (strips.Any(other => !ReferenceEquals(other, found) && Continues(other.Strip, natural)))
            {
                found.Strip = natural;
            }
        }
    }

    /// <summary>
    /// True when <paramref name="wall"/> is longer than <paramref name="piece"/>, has
    /// the same thickness, and carries straight through it along the same line.
    /// </summary>
    private static bool Continues(WallProcessor.WallSegment2D wall, WallProcessor.WallSegment2D piece)
    {
        var length = wall.Length;
        var pieceLength = piece.Length;
        if (length <= pieceLength || Math.Abs(wall.Thickness - piece.Thickness) > EndPieceTolerance)
        {
            return false;
        }

        var ux = (wall.End.X - wall.Start.X) / length;
        var uy = (wall.End.Y - wall.Start.Y) / length;
        double Offset(Vector2 p) => Math.Abs((p.X - wall.Start.X) * uy - (p.Y - wall.Start.Y) * ux);
        double Along(Vector2 p) => (p.X - wall.Start.X) * ux + (p.Y - wall.Start.Y) * uy;

        var px = (piece.End.X - piece.Start.X) / pieceLength;
        var py = (piece.End.Y - piece.Start.Y) / pieceLength;
        // The two strips only need to be parallel, in either direction, within 0.995.
        if (Math.Abs(ux * px + uy * py) < .995)
        {
            return false;
        }

        if (Offset(piece.Start) > EndPieceTolerance || Offset(piece.End) > EndPieceTolerance)
        {
            return false;
        }

        var pStart = Along(piece.Start);
        var pEnd = Along(piece.End);
        // The piece's span along the wall must overlap the wall's extent [0, length], widened by
        // the tolerance at each end.
        return Math.Min(pStart, pEnd) <= length + EndPieceTolerance
               && Math.Max(pStart, pEnd) >= -EndPieceTolerance;
    }

    private static bool IsSameStrip(WallProcessor.WallSegment2D a, WallProcessor.WallSegment2D b)
    {
        var aLength = a.Length;
        var bLength = b.Length;
        if (Math.Abs(a.Thickness - b.Thickness) > SameStripTolerance || Math.Abs(aLength - bLength) > SameStripTolerance)
        {
            return false;
        }

        var acx = (a.Start.X + a.End.X) / 2;
        var acy = (a.Start.Y + a.End.Y) / 2;
        var bcx = (b.Start.X + b.End.X) / 2;
        var bcy = (b.Start.Y + b.End.Y) / 2;
        if (Math.Sqrt((bcx - acx) * (bcx - acx) + (bcy - acy) * (bcy - acy)) > SameStripTolerance)
        {
            return false;
        }

        var parallel = Math.Abs((a.End.X - a.Start.X) * (b.End.X - b.Start.X) + (a.End.Y - a.Start.Y) * (b.End.Y - b.Start.Y)) / (aLength * bLength);
        // A square strip can match another square strip turned 90° about the same centre, even
        // when their directions are nearly perpendicular.
        return parallel > .999 || (Math.Abs(a.Thickness - aLength) <= SameStripTolerance && parallel < MinOverlap);
    }

    private static double Distance(Vector2 a, Vector2 b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static Vector2 Lerp(Vector2 a, Vector2 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private readonly struct RunInfo
    {
        public RunInfo(WallPlanRegion.BoundaryRun run)
        {
            Start = run.Start;
            End = run.End;
            Length = run.Length;
            // The direction is a unit vector along the run. Zero-length runs divide by zero here.
            Ux = (End.X - Start.X) / Length;
            Uy = (End.Y - Start.Y) / Length;
            MinX = Math.Min(Start.X, End.X);
            MaxX = Math.Max(Start.X, End.X);
            MinY = Math.Min(Start.Y, End.Y);
            MaxY = Math.Max(Start.Y, End.Y);
        }

        public Vector2 Start { get; }
        public Vector2 End { get; }
        public double Length { get; }
        public double Ux { get; }
        public double Uy { get; }
        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
    }

    /// <summary>
    /// A laid strip and, where it was laid across, the natural reading along its run
    /// pair.
    /// </summary>
    private sealed class Found(WallProcessor.WallSegment2D strip, WallProcessor.WallSegment2D? natural)
    {
        public WallProcessor.WallSegment2D Strip { get; set; } = strip;
        public WallProcessor.WallSegment2D? Natural { get; } = natural;
    }

    /// <param name="Candidates">Run pairs that were laid as strips.</param>
    /// <param name="RejectedCrossing">Candidates dropped because a run passed through them.</param>
    /// <param name="RejectedVoid">Candidates dropped because they reach outside the footprint.</param>
    public sealed record Result(List<WallProcessor.WallSegment2D> Strips, int Candidates,
        int RejectedCrossing, int RejectedVoid);
}
