using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Finds the walls in a plan region. A wall is a stretch of boundary whose opposite
/// face lies anti-parallel at a plausible wall thickness. Each wall is reported as a
/// band with a centreline, a thickness and a level range.
/// </summary>
public static class WallBandExtractor
{
    /// <summary>Nearest distance at which an opposite face still counts as the wall's other side.</summary>
    private const double MinHitFt = 0.02;

    /// <summary>Farthest distance at which an opposite face still counts as the wall's other side.</summary>
    private const double MaxHitFt = 3.28;

    /// <summary>cos 150 degrees: a dot product must lie below this to count as anti-parallel.</summary>
    private const double AntiParallelDot = -0.8660254;

    /// <summary>Fewest consecutive valid vertices that form a band.</summary>
    private const int MinBandVertices = 4;

    /// <summary>Share of the median thickness a hit may differ by and still belong to the same wall.</summary>
    private const double ThicknessRelativeTolerance = 0.1;

    /// <summary>Lower bound of the thickness tolerance.</summary>
    private const double ThicknessAbsoluteToleranceFt = 0.02;

    /// <summary>How far past a run's ends a ray may cross it and still hit it.</summary>
    private const double RunEndToleranceFt = 0.002;

    /// <summary>Largest angle between the direction to a cap run's far end and the vertex normal for the cap to be probed.</summary>
    private const double CapGateDegrees = 45.0;

    /// <summary>A summed normal shorter than this has no usable direction.</summary>
    private const double MinNormalLength = 0.5;

    /// <summary>Crossings at or nearer than this are the ray's own origin.</summary>
    private const double MinRayDistanceFt = 1e-9;

    /// <summary>Shorter centrelines are not walls.</summary>
    private const double MinCenterlineFt = 0.5;

    /// <summary>A centreline shorter than this share of its chain is degenerate.</summary>
    private const double MinCenterlineToChainRatio = 0.5;

    /// <summary>At or above this share of hits landing on the band's own chain, the band is rejected.</summary>
    private const double MaxOwnChainHitFraction = 0.5;

    /// <summary>Two bands sharing at least this share of the smaller run set are the same wall.</summary>
    private const double TwinOverlap = 0.5;

    /// <summary>Factor by which the longest twin must exceed the lowest-index one to represent the group.</summary>
    private const double TwinLongerRatio = 1.005;

    private const double SameVertexFt = 1e-06;
    private const double FullCircleRadians = 6.283185307179586;
    private const double FullCircleToleranceRadians = 0.001;

    /// <summary>Tolerance for concentric centres and circle fit error; also the shortest usable chord.</summary>
    private const double ConcentricCenterToleranceFt = 0.01;

    /// <summary>Spacing of level samples along the centreline.</summary>
    private const double SampleSpacingFt = 0.5;

    // Upper bound on level samples per centreline segment.
    private const int MaxSamplesPerChord = 40;

    /// <summary>Distance kept clear of each centreline vertex when sampling levels.</summary>
    private const double SampleInsetFt = 0.004;

    // Slack allowed on the turn limit at a smooth vertex.
    private const double SmoothTurnSlackDegrees = 1e-06;

    /// <summary>Cosine of <see cref="CapGateDegrees"/>.</summary>
    private static readonly double CapGateCosine = Math.Cos(CapGateDegrees * (System.Math.PI / 180.0));

    /// <summary>A circular wall: centre, radius, thickness and signed sweep of its centreline arc.</summary>
    public sealed record CircularFit(
        Vector2 Center,
        double Radius,
        double Thickness,
        double SweepRadians,
        Vector2 Start,
        Vector2 End);

    /// <summary>
    /// A wall found in the region. ConsumedRuns is sorted and includes the runs of any merged twins
    /// and their claimed caps. CircularFit is null unless both faces fit concentric circles.
    /// </summary>
    public sealed record Band(
        IReadOnlyList<Vector2> Centerline,
        double Thickness,
        double ThicknessSpread,
        IReadOnlyList<int> ConsumedRuns,
        double MinZ,
        double MaxZ,
        CircularFit? CircularFit);

    public sealed record RejectedChain(RejectionReason Reason);

    public sealed record Result(
        IReadOnlyList<Band> Bands,
        IReadOnlyList<RejectedChain> Rejected,
        int Chains)
    {
        /// <summary>
        /// Returned when no smooth chain exists. No rejections are reported in that case.
        /// </summary>
        public static Result None { get; } = new([], [], 0);
    }

    /// <summary>
    /// Extract runs in these steps: build loops, split them into smooth chains, index run
    /// ownership, cast rays per chain, and merge twin bands. Ownership must be filled before any
    /// chain is extracted, because partner lookup reads it.
    /// </summary>
    public static Result Extract(WallPlanRegion region)
    {
        RunInfo[] steps = [.. region.Runs.Select(r => new RunInfo(r))];

        var candidates = new List<Candidate>();
        var rejected = new List<RejectedChain>();

        // Per run: the first chain that claims it, and its index within that chain.
        int[] chainOfRun = new int[steps.Length];
        int[] positionInChain = new int[steps.Length];
        // -1 marks a run that belongs to no chain. FindPartnerRuns relies on this to ignore such
        // runs.
        Array.Fill(chainOfRun, -1);

        var loops = BuildLoops(region.Runs, steps);
        var chains = FindSmoothChains(loops);

        if (chains.Count == 0)
        {
            return Result.None;
        }

        foreach (Chain chain in chains)
        {
            for (int j = 0; j < chain.ChordRuns.Length; j++)
            {
                int run = chain.ChordRuns[j];
                // The first chain to claim a run keeps it. A run that also appears in a later
                // chain keeps that first owner and position.
                if (chainOfRun[run] < 0)
                {
                    chainOfRun[run] = chain.Id;
                    positionInChain[run] = j;
                }
            }
        }

        // Indexed by chain id. A whole-loop chain stores its chord count, so partner spans on it
        // can wrap. Any other chain stores 0, which FindPartnerRuns treats as open.
        int[] loopLengths = [.. chains.Select(c => c.WholeLoop ? c.ChordRuns.Length : 0)];

        foreach (Chain chain in chains)
        {
            ExtractChain(region, steps, chain, chainOfRun, positionInChain, loopLengths, candidates, rejected);
        }

        return new Result(PairTwins(candidates, steps), rejected, chains.Count);
    }

    /// <summary>
    /// Chains the boundary runs into polylines. Each open polyline is oriented so that
    /// its first run starts at its first point. For each chord the method records
    /// whether its run points along it.
    /// </summary>
    private static List<Loop> BuildLoops(
        IReadOnlyList<WallPlanRegion.BoundaryRun> source,
        RunInfo[] runs)
    {
        var segments = new List<(Vector2 Start, Vector2 End)>(source.Count);
        foreach (WallPlanRegion.BoundaryRun run in source)
        {
            segments.Add((run.Start, run.End));
        }

        var loops = new List<Loop>();
        foreach (PolylineChaining.Chain chain in PolylineChaining.BuildChains(
            segments, 0.0001))
        {
            var points = chain.Points.ToList();
            var chords = chain.ChordIndices.ToList();

            // An open polyline starts where its first run starts.
            if (!chain.Closed && chords.Count > 0 && points.Count > 0)
            {
                RunInfo run = runs[chords[0]];

                if (run.Start.DistanceTo(points[0]) > run.End.DistanceTo(points[0]))
                {
                    points.Reverse();
                    chords.Reverse();
                }
            }

            var forward = new bool[chords.Count];
            for (int j = 0; j < forward.Length; j++)
            {
                Vector2 a = points[j];
                Vector2 b = points[(j + 1) % points.Count];
                RunInfo run = runs[chords[j]];

                // A run matches the chord in the direction whose endpoint gaps sum smaller. Ties
                // count as forward.
                forward[j] = run.Start.DistanceTo(a) + run.End.DistanceTo(b) <=
                             run.Start.DistanceTo(b) + run.End.DistanceTo(a);
            }

            loops.Add(new Loop(chain.Closed, [.. points], [.. chords], forward));
        }

        return loops;
    }

    /// <summary>
    /// Splits each loop into chains of vertices whose turn is within limits. A closed
    /// loop that is smooth everywhere becomes one whole-loop chain. Otherwise each
    /// stretch of at least two smooth vertices becomes a chain, with the runs beside it
    /// as its caps.
    /// </summary>
    private static List<Chain> FindSmoothChains(List<Loop> loops)
    {
        var chains = new List<Chain>();

        foreach (Loop loop in loops)
        {
            int n = loop.Points.Length;
            if (n < 3)
            {
                continue;
            }

            // The ends of an open loop, vertices at near-zero chords and vertices where
            // the run direction flips are never smooth.
            var smoothAt = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!loop.Closed && (i == 0 || i == n - 1))
                {
                    continue;
                }

                // On an open loop, i is never 0 here, so i-1 is already the chord entering vertex
                // i. On a closed loop it wraps to the last chord.
                int prevIdx = loop.Closed ? ((i - 1 + n) % n) : (i - 1);
                Vector2 prev = loop.Points[(i - 1 + n) % n];
                Vector2 curv = loop.Points[i];
                Vector2 next = loop.Points[(i + 1) % n];

                // A chord shorter than 0.01 ft gives no reliable turn angle, so its vertices break
                // the chain.
                if (prev.DistanceTo(curv) < ConcentricCenterToleranceFt ||
                    curv.DistanceTo(next) < ConcentricCenterToleranceFt)
                {
                    continue;
                }

                // A flip in run direction between the two chords means the runs do not follow one
                // another, so the vertex ends the chain even if the geometry turns smoothly.
                if (loop.Forward[prevIdx] != loop.Forward[i])
                {
                    continue;
                }

                double turn = ArcFitting.SignedTurn(prev, curv, next) * 180.0 / Math.PI;
                smoothAt[i] = ArcFitting.IsTurnWithinLimits(turn, SmoothTurnSlackDegrees);
            }

            if (loop.Closed)
            {
                if (smoothAt.All(s => s))
                {
                    // Vertex 0 is repeated at the end, so a whole-loop chain has one more point
                    // than chords, like an open chain.
                    var vertices = Enumerable.Range(0, n).Append(0).ToList();
                    var chordList = Enumerable.Range(0, n).ToList();
                    AddChain(chains, loop, vertices, chordList, wholeLoop: true, startCap: -1, endCap: -1);
                    continue;
                }
            }

            // This always finds an index. An open loop's end vertices are never smooth, and a
            // closed loop reaching this line has at least one non-smooth vertex.
            int anchor = Array.FindIndex(smoothAt, s => !s);

            var runs = new List<List<int>>();
            List<int>? current = null;
            // The walk starts just after a non-smooth vertex and ends on it, at step n. The last
            // stretch is therefore always closed and added, and a stretch never splits across
            // index 0.
            for (int step = 1; step <= n; step++)
            {
                int idx = (anchor + step) % n;
                if (smoothAt[idx])
                {
                    current ??= [];
                    current.Add(idx);
                }
                else if (current is not null)
                {
                    runs.Add(current);
                    current = null;
                }
            }

            foreach (List<int> run in runs)
            {
                if (run.Count < 2)
                {
                    continue;
                }

                // The non-smooth vertices on either side become the chain's end points. The chord
                // leaving the entry vertex is the chain's first chord.
                int entry = (run[0] - 1 + n) % n;
                int exit = (run[^1] + 1) % n;

                var verts = new List<int> { entry };
                verts.AddRange(run);
                verts.Add(exit);

                var chordsOut = new List<int> { entry };
                chordsOut.AddRange(run);

                // Caps are the chords just outside the chain: the chord entering the entry vertex
                // and the chord leaving the exit vertex. An open loop has no cap past its own
                // ends, marked -1.
                int startCap = loop.Closed ? ((entry - 1 + n) % n) : (entry > 0 ? entry - 1 : -1);
                int endCap = loop.Closed ? exit : (exit < n - 1 ? exit : -1);

                AddChain(chains, loop, verts, chordsOut, wholeLoop: false, startCap, endCap);
            }
        }

        return chains;
    }

    private static void AddChain(
        List<Chain> chains,
        Loop loop,
        List<int> vertices,
        List<int> chords,
        bool wholeLoop,
        int startCap,
        int endCap)
    {
        // A chain runs the way its first run points.
        if (!loop.Forward[chords[0]])
        {
            vertices.Reverse();
            chords.Reverse();
            (startCap, endCap) = (endCap, startCap);
        }
        chains.Add(new Chain(
            chains.Count,
            wholeLoop,
            [.. vertices.Select(v => loop.Points[v])],
            [.. chords.Select(c => loop.RunOfChord[c])],
            startCap >= 0 ? loop.RunOfChord[startCap] : -1,
            endCap >= 0 ? loop.RunOfChord[endCap] : -1));
    }

    private static void ExtractChain(
        WallPlanRegion region,
        RunInfo[] runs,
        Chain chain,
        int[] chainOfRun,
        int[] positionInChain,
        int[] loopLengths,
        List<Candidate> candidates,
        List<RejectedChain> rejected)
    {
        var hits = new Hit[chain.Points.Length];
        int cast = 0;

        for (int j = 0; j < hits.Length; j++)
        {
            hits[j] = CastVertex(runs, chain, j);
            if (hits[j].Valid)
            {
                cast++;
            }
        }

        int cut = 0;
        int misshapen = 0;
        int thicknessSpread = 0;
        RejectionReason? finest = null;

        // Each maximal stretch of consecutive valid hits is judged on its own. One chain can
        // therefore yield several bands.
        for (int from = 0; from < hits.Length;)
        {
            if (!hits[from].Valid)
            {
                from++;
                continue;
            }

            int to = from;
            while (to + 1 < hits.Length && hits[to + 1].Valid)
            {
                to++;
            }

            // A stretch needs at least 4 valid vertices.
            if (to - from + 1 < MinBandVertices)
            {
                // Too few consecutive hits to form a band.
                cut++;
                from = to + 1;
                continue;
            }

            // Every vertex must hit at about the same distance. A jump means the ray
            // reached another boundary, not the wall's other face.
            if (!HasConstantThickness(hits, from, to))
            {
                misshapen++;
                from = to + 1;
                continue;
            }

            Candidate candidate = BuildCandidate(chain, hits, from, to, chainOfRun, positionInChain, loopLengths);
            RejectionReason? levels = CheckAndMeasureLevels(region, runs, candidate);

            // A shape or level failure is the most specific reason, and it takes precedence in the
            // chain's report. If several stretches fail this way, the last one is kept.
            if (levels is { } failure)
            {
                finest = failure;
            }
            else
            {
                candidates.Add(candidate);
                thicknessSpread++;
            }

            from = to + 1;
        }

        // Once any stretch became a band, the chain is not reported as rejected, even if other
        // stretches failed.
        if (thicknessSpread > 0)
        {
            return;
        }

        // No stretch became a band: report the chain once.
        RejectionReason reason = finest ?? (cast == 0 ? RejectionReason.NoHit
            : misshapen > 0 ? RejectionReason.ThicknessSpread
            : RejectionReason.TooFewHits);
        rejected.Add(new RejectedChain(reason));
    }

    /// <summary>
    /// Casts a ray from a chain vertex along its outward normal to the wall's opposite
    /// face. At the ends of an open chain, two rays are tried first. One points toward
    /// the cap run's far end. The other is the normal turned by half the end's turn.
    /// </summary>
    private static Hit CastVertex(RunInfo[] runs, Chain chain, int j)
    {
        // in_ and out_ are the runs entering and leaving the vertex. At the ends of an open chain
        // one of them is -1. A whole-loop chain wraps to its last or first chord.
        int in_ = j > 0 ? chain.ChordRuns[j - 1] : chain.WholeLoop ? chain.ChordRuns[^1] : -1;
        int out_ = j < chain.Last ? chain.ChordRuns[j] : chain.WholeLoop ? chain.ChordRuns[0] : -1;

        // The adjoining runs and the end caps are skipped, because the ray starts on them and
        // would otherwise hit them at once.
        var skip = new Excluded(in_, out_,
            j == 0 ? chain.StartCapRun : -1,
            j == chain.Last ? chain.EndCapRun : -1);

        // Sum of the adjoining runs' left normals and directions.
        double nx = 0, ny = 0;
        double tx = 0, ty = 0;
        if (in_ >= 0)
        {
            // (-dy, dx) is the left normal of a run. Adding the two runs' normals bisects the
            // corner at the vertex.
            nx -= runs[in_].DirY; ny += runs[in_].DirX;
            tx += runs[in_].DirX; ty += runs[in_].DirY;
        }
        if (out_ >= 0)
        {
            nx -= runs[out_].DirY; ny += runs[out_].DirX;
            tx += runs[out_].DirX; ty += runs[out_].DirY;
        }

        (nx, ny) = Unit(nx, ny);
        (tx, ty) = Unit(tx, ty);

        Vector2 origin = chain.Points[j];

        if ((j == 0 || j == chain.Last) && !chain.WholeLoop)
        {
            // Toward the cap run's far end, when that direction lies close to the normal.
            int runE = j == 0 ? chain.StartCapRun : chain.EndCapRun;
            if (runE >= 0)
            {
                RunInfo runCap = runs[runE];
                // The cap's far end is the endpoint farther from the chain's end vertex.
                Vector2 far = runCap.Start.DistanceTo(origin) <= runCap.End.DistanceTo(origin)
                    ? runCap.End : runCap.Start;

                var (lx, ly) = Unit(far.X - origin.X, far.Y - origin.Y);
                // The cap is probed only within 45 degrees of the normal. A cap bending away from
                // the wall would aim the ray off its far face.
                if (CapIsAlongTheNormal(lx * nx + ly * ny))
                {
                    Hit fromCap = Probe(runs, skip, origin, lx, ly, tx, ty);
                    if (fromCap.Valid)
                    {
                        // ViaCap lets BuildCandidate claim this cap run for the band.
                        fromCap.ViaCap = true;
                        return fromCap;
                    }
                }
            }

            // The normal turned by half the turn at the chain's end.
            if (chain.Points.Length >= 4)
            {
                double turn = j == 0
                    ? ArcFitting.SignedTurn(chain.Points[0], chain.Points[1], chain.Points[2])
                    : ArcFitting.SignedTurn(chain.Points[j - 2], chain.Points[j - 1], chain.Points[j]);
                // The start and end rotate in opposite senses, so both lean back toward the wall's
                // interior by half the end turn.
                double angle = j == 0 ? -turn / 2.0 : turn / 2.0;
                double cs = Math.Cos(angle);
                double sn = Math.Sin(angle);

                Hit fromCorner = Probe(runs, skip, origin, nx * cs - ny * sn, nx * sn + ny * cs, tx, ty);
                if (fromCorner.Valid)
                {
                    return fromCorner;
                }
            }
        }

        return Probe(runs, skip, origin, nx, ny, tx, ty);
    }

    /// <summary>
    /// Casts one ray. The hit is valid when the run struck is anti-parallel to the
    /// tangent and lies within wall distance.
    /// </summary>
    private static Hit Probe(
        RunInfo[] runs, Excluded excluded, Vector2 origin, double dirX, double dirY,
        double tangentX, double tangentY)
    {
        var result = new Hit { Run = -1, NormalX = dirX, NormalY = dirY };

        // A zero normal has no direction.
        if (Math.Sqrt(dirX * dirX + dirY * dirY) < MinNormalLength)
        {
            return result;
        }

        if (!TryRay(runs, excluded, origin, dirX, dirY, out int hitRun, out double distance))
        {
            return result;
        }

        result.Run = hitRun;
        result.Distance = distance;

        // The struck run must run against the chain's tangent (cos below -0.866, over 150 degrees
        // apart), as the opposite face of a wall does.
        double dot = runs[hitRun].DirX * tangentX + runs[hitRun].DirY * tangentY;
        result.Valid = IsAntiParallel(dot) &&
                       distance >= MinHitFt &&
                       distance <= MaxHitFt;

        return result;
    }

    internal static bool IsAntiParallel(double dot) => dot < AntiParallelDot;

    internal static bool CapIsAlongTheNormal(double cosine) => cosine >= CapGateCosine;

    /// <summary>
    /// Finds the nearest run the ray crosses, skipping the excluded runs.
    /// </summary>
    private static bool TryRay(
        RunInfo[] runs, Excluded excluded, Vector2 origin, double dirX, double dirY,
        out int hitRun, out double hitDistance)
    {
        hitRun = -1;
        hitDistance = double.PositiveInfinity;

        for (int i = 0; i < runs.Length; i++)
        {
            if (excluded.Contains(i))
            {
                continue;
            }

            ref readonly RunInfo run = ref runs[i];

            double sx = run.End.X - run.Start.X;
            double sy = run.End.Y - run.Start.Y;

            // A run parallel to the ray is never crossed.
            double den = dirX * sy - dirY * sx;
            // The threshold scales with the run length, because the run's direction is not
            // normalised here.
            if (Math.Abs(den) <= 1.0e-12 * run.Length)
            {
                continue;
            }

            double wx = run.Start.X - origin.X;
            double wy = run.Start.Y - origin.Y;
            // Because the ray direction is a unit vector, this parameter is the distance in feet.
            double distance = (wx * sy - wy * sx) / den;
            // Anything nearer than the best hit so far is kept, so the loop ends with the nearest
            // crossing.
            if (distance <= MinRayDistanceFt || distance >= hitDistance)
            {
                continue;
            }

            // The position is the fraction along the run, 0 at its start and 1 at its end.
            double position = (wx * dirY - wy * dirX) / den;
            // This converts the foot tolerance into a fraction of the run. For example, on a 2 ft
            // run it is 0.001.
            double endTolerance = RunEndToleranceFt / run.Length;
            if (position < -endTolerance || position > 1.0 + endTolerance)
            {
                continue;
            }

            hitDistance = distance;
            hitRun = i;
        }

        return hitRun >= 0;
    }

    private static (double X, double Y) Unit(double x, double y)
    {
        double length = Math.Sqrt(x * x + y * y);
        // A zero vector returns (0, 0) instead of dividing by zero.
        return length < 1e-300 ? (0, 0) : (x / length, y / length);
    }

    private static bool HasConstantThickness(Hit[] hits, int from, int to)
    {
        double[] distances = new double[to - from + 1];
        for (int k = 0; k < distances.Length; k++)
        {
            distances[k] = hits[from + k].Distance;
        }

        return IsConstantThickness(distances);
    }

    /// <summary>
    /// Checks that every distance lies within tolerance of the median. The tolerance
    /// is a tenth of the median, but never less than
    /// <see cref="ThicknessAbsoluteToleranceFt"/>.
    /// </summary>
    internal static bool IsConstantThickness(IReadOnlyList<double> distances)
    {
        double[] ordered = [.. distances.OrderBy(d => d)];
        // With an even count this takes the upper median. For example, 0.48, 0.50, 0.52, 0.60
        // gives a median of 0.52 and a tolerance of max(0.02, 0.052) = 0.052. The value 0.60 is
        // 0.08 off, so the check fails.
        double median = ordered[ordered.Length / 2];

        double tolerance = Math.Max(ThicknessAbsoluteToleranceFt, ThicknessRelativeTolerance * median);

        return distances.All(d => Math.Abs(d - median) <= tolerance);
    }

    private static Candidate BuildCandidate(
        Chain chain, Hit[] hits, int from, int to,
        int[] chainOfRun, int[] positionInChain, int[] loopLengths)
    {
        // The vertices are the wall's face; the centreline lies half a hit along each normal.
        int count = to - from + 1;
        var faceA = new Vector2[count];
        var centerline = new Vector2[count];
        var distances = new double[count];
        var hitRun = new int[count];

        for (int k = 0; k < count; k++)
        {
            Hit h = hits[from + k];

            faceA[k] = chain.Points[from + k];
            // The centreline lies halfway along each vertex's own ray, so it follows the ray
            // direction, including a cap or corner direction at the ends.
            centerline[k] = new Vector2(
                faceA[k].X + h.NormalX * (h.Distance / 2.0),
                faceA[k].Y + h.NormalY * (h.Distance / 2.0));
            distances[k] = h.Distance;
            hitRun[k] = h.Run;
        }

        double thickness = AreaWeightedThickness(centerline, distances);

        double centerlineLength = 0;
        double chainLength = 0;
        for (int k = 1; k < count; k++)
        {
            centerlineLength += centerline[k].DistanceTo(centerline[k - 1]);
            chainLength += faceA[k].DistanceTo(faceA[k - 1]);
        }

        // Vertices from..to bound count-1 chords, and these are the runs the band's face owns.
        int[] ownRuns = [.. chain.ChordRuns.Skip(from).Take(count - 1)];
        var onOwnChain = new HashSet<int>(chain.ChordRuns);
        // Hits on any run of the band's own chain count, not only the band's stretch. A high share
        // means the ray crossed back to the same outline.
        int ownChainHits = hitRun.Count(onOwnChain.Contains);

        return new Candidate(chain, from, to)
        {
            Face = faceA,
            Centerline = centerline,
            Thickness = thickness,
            Spread = distances.Max() - distances.Min(),
            CenterlineLength = centerlineLength,
            ChainLength = chainLength,
            // Share of hits that landed on the band's own chain.
            OwnChainHitFraction = (double)ownChainHits / count,
            OwnRuns = ownRuns,
            PartnerRuns = FindPartnerRuns(chain.Id, hitRun, chainOfRun, positionInChain, loopLengths),

            // A cap is claimed only when the end vertex's hit came through it.
            StartCapRun = from == 0 && hits[from].ViaCap ? chain.StartCapRun : -1,
            EndCapRun = to == chain.Last && hits[to].ViaCap ? chain.EndCapRun : -1
        };
    }

    /// <summary>
    /// Mean hit distance, weighted by the centreline length around each vertex.
    /// </summary>
    internal static double AreaWeightedThickness(
        IReadOnlyList<Vector2> centerline, IReadOnlyList<double> distances)
    {
        int count = centerline.Count;

        var weights = new double[count];
        for (int k = 0; k < count; k++)
        {
            // Each vertex gets half of each adjoining segment. For example, segments of 1 ft and 3
            // ft give weights 0.5, 2 and 1.5, so the end vertices count less than the middle one.
            double previous = k > 0 ? centerline[k].DistanceTo(centerline[k - 1]) : 0;
            double next = k < count - 1 ? centerline[k].DistanceTo(centerline[k + 1]) : 0;

            weights[k] = (previous + next) / 2.0;
        }

        double total = weights.Sum();

        // A degenerate centreline falls back to the plain mean.
        return total > 1e-12 ? Enumerable.Range(0, count).Sum(k => weights[k] * distances[k]) / total : distances.Average();
    }

    /// <summary>
    /// Collects the runs a band owns on the far side. The partner is the chain the band
    /// hits most often. The band owns the partner's runs that fall in the span of
    /// positions its hits reach, wrapping around on a closed loop. It also owns the hit
    /// runs themselves, except at the two ends, where a hit run counts only if it
    /// belongs to a chain.
    /// </summary>
    internal static HashSet<int> FindPartnerRuns(
        int chainId, int[] hitRuns, int[] chainOfRun, int[] positionInChain, IReadOnlyList<int>? loopLengths = null)
    {
        var reaches = new Dictionary<int, HashSet<int>>();
        foreach (int run in hitRuns)
        {
            // Hits on runs no chain claimed (-1) and hits on the band's own chain are never
            // counted as partner evidence.
            int owner = chainOfRun[run];
            if (owner >= 0 && owner != chainId)
            {
                if (!reaches.TryGetValue(owner, out var reached))
                {
                    reaches[owner] = reached = [];
                }

                reached.Add(run);
            }
        }

        var result = new HashSet<int>();
        if (reaches.Count > 0)
        {
            // Ties go to the lowest chain id.
            int best = reaches.OrderByDescending(p => p.Value.Count).ThenBy(p => p.Key).First().Key;
            int loop = loopLengths is not null && best < loopLengths.Count ? loopLengths[best] : 0;

            // Positions on the partner chain that the hits landed on.
            int[] reachPositions = [.. hitRuns
                .Where(run => chainOfRun[run] == best)
                .Select(run => positionInChain[run])];

            // On a whole-loop partner the span wraps around the loop.
            (int first, int span) = loop > 0
                ? WalkedSpan(reachPositions, loop)
                : (reachPositions.Min(), reachPositions.Max() - reachPositions.Min() + 1);

            for (int run = 0; run < chainOfRun.Length; run++)
            {
                if (chainOfRun[run] == best)
                {
                    int offset = positionInChain[run] - first;
                    if (loop > 0)
                    {
                        // The offset is normalised to the range 0 to loop-1 even when first is
                        // negative or past the end, so a span that wraps from the loop's end to
                        // its start is matched.
                        offset = (offset % loop + loop) % loop;
                    }

                    if (offset >= 0 && offset < span)
                    {
                        result.Add(run);
                    }
                }
            }
        }

        // Interior hit runs are always owned. A hit at either end is owned only when it lies on
        // some chain, so a stray run struck past a wall's end is not consumed.
        for (int k = 0; k < hitRuns.Length; k++)
        {
            if (k == 0 || k == hitRuns.Length - 1)
            {
                if (chainOfRun[hitRuns[k]] >= 0)
                {
                    result.Add(hitRuns[k]);
                }
            }
            else
            {
                result.Add(hitRuns[k]);
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the first position and the length of the span covered when the positions
    /// are walked in order around a loop of the given length. Each step takes the short
    /// way round.
    /// </summary>
    private static (int First, int Span) WalkedSpan(IReadOnlyList<int> positions, int loopLength)
    {
        int low = 0;
        int high = 0;
        int walk = 0;

        for (int k = 1; k < positions.Count; k++)
        {
            // The step is taken modulo the loop length and then folded into the range -loop/2 to
            // loop/2, so each move goes the short way round. For positions 9, 0, 1 on a loop of
            // 10, the steps are +1 and +1, so the walk runs from 0 to 2 and the result is first 9,
            // span 3.
            int step = ((positions[k] - positions[k - 1]) % loopLength + loopLength) % loopLength;
            if (step > loopLength / 2)
            {
                step -= loopLength;
            }

            walk += step;
            low = Math.Min(low, walk);
            high = Math.Max(high, walk);
        }

        // The span is capped at the loop length, because a walk that circles more than once still
        // covers each run only once. The first position may be negative, and callers wrap it.
        return (positions[0] + low, Math.Min(loopLength, high - low + 1));
    }

    /// <summary>
    /// Rejects three shapes. The first is a centreline much shorter than its chain. The
    /// second is a band whose hits land mostly on its own chain. The third is a band
    /// too short to be a wall.
    /// </summary>
    internal static RejectionReason? RejectShape(double centerlineLength, double chainLength, double ownChainHitFraction)
    {
        // The checks run in this order, and the first failure is the reason reported.
        if (centerlineLength < chainLength * MinCenterlineToChainRatio)
        {
            return RejectionReason.Degenerate;
        }

        if (ownChainHitFraction >= MaxOwnChainHitFraction)
        {
            return RejectionReason.HitsOnOwnChain;
        }

        if (centerlineLength < MinCenterlineFt)
        {
            return RejectionReason.TooShort;
        }

        return null;
    }

    /// <summary>
    /// Checks the band's shape, then measures its level range. Levels are sampled along
    /// the centreline, then widened by the side levels of the band's own and partner
    /// runs.
    /// </summary>
    private static RejectionReason? CheckAndMeasureLevels(
        WallPlanRegion region, RunInfo[] runs, Candidate band)
    {
        if (RejectShape(band.CenterlineLength, band.ChainLength, band.OwnChainHitFraction) is { } shapeReason)
        {
            return shapeReason;
        }

        var own = band.OwnRuns;

        // A centreline sample outside the region means the band spans a void.
        if (!TrySampleLevels(region, band, out double minZ, out double maxZ))
        {
            return RejectionReason.Void;
        }

        // Side levels are only widened, never narrowed. A run with no side levels leaves the
        // sampled range unchanged.
        foreach (int run in own.Concat(band.PartnerRuns))
        {
            if (region.TryGetSideLevels(runs[run].Start, runs[run].End, out double lo, out double hi))
            {
                minZ = Math.Min(minZ, lo);
                maxZ = Math.Max(maxZ, hi);
            }
        }

        band.MinZ = minZ;
        band.MaxZ = maxZ;
        return null;
    }

    private static bool TrySampleLevels(WallPlanRegion region, Candidate band, out double minZ, out double maxZ)
    {
        minZ = double.MaxValue;
        maxZ = double.MinValue;

        for (int j = 0; j + 1 < band.Centerline.Length; j++)
        {
            Vector2 a = band.Centerline[j];
            Vector2 b = band.Centerline[j + 1];

            double chord = a.DistanceTo(b);
            // Samples are spaced about every 0.5 ft, with at least 2 and at most 40. For example,
            // a 1.2 ft chord gives ceil(2.4)+1 = 4 samples.
            int sampleCount = Math.Clamp((int)Math.Ceiling(chord / SampleSpacingFt) + 1, 2, MaxSamplesPerChord);

            // Keep the samples clear of the vertices.
            double inset = Math.Min(0.25, SampleInsetFt / chord);

            for (int k = 0; k < sampleCount; k++)
            {
                double f = inset + (1.0 - 2.0 * inset) * k / (sampleCount - 1);
                var p = new Vector2(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);

                // A single sample outside the region rejects the whole band.
                if (!region.TryGetLevels(p, out double lo, out double hi))
                {
                    return false;
                }

                minZ = Math.Min(minZ, lo);
                maxZ = Math.Max(maxZ, hi);
            }
        }

        return true;
    }

    private static List<Band> PairTwins(List<Candidate> candidates, RunInfo[] runs)
    {
        (List<int> order, Dictionary<int, List<int>> twinsOf) = ChooseTwins(
            candidates.Select(c => c.OwnRuns.Concat(c.PartnerRuns).ToHashSet()).ToList(),
            candidates.Select(c => c.CenterlineLength).ToList(),
            candidates.Select(c => c.Chain.Id).ToList());

        return order
            .Select(i => BuildBand(candidates[i], twinsOf[i].Select(t => candidates[t]), runs))
            .ToList();
    }

    /// <summary>
    /// Groups bands from different chains that share most of their runs. Each group
    /// gets one representative: its lowest-index band, or its longest band when that
    /// one is clearly longer. Representatives are placed first. Every other band joins
    /// the first chosen band it overlaps with, or is kept on its own. The kept bands
    /// are returned in index order.
    /// </summary>
    internal static (List<int> Order, Dictionary<int, List<int>> TwinsOf) ChooseTwins(
        IReadOnlyList<HashSet<int>> sets,
        IReadOnlyList<double> centerlineLengths,
        IReadOnlyList<int>? chains = null)
    {
        int count = sets.Count;
        var parent = Enumerable.Range(0, count).ToArray();

        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Each lookup points nodes at their grandparent, which shortens later lookups.
                parent[x] = parent[parent[x]]; // path halving
                x = parent[x];
            }
            return x;
        }

        // Bands from the same chain are never twins, so separate stretches of one chain both
        // survive.
        bool IsTwin(int first, int second) =>
            (chains is null || chains[first] != chains[second]) &&
            OverlapsLikeTwins(sets[first], sets[second]);

        for (int first = 0; first < count; first++)
        {
            for (int second = first + 1; second < count; second++)
            {
                if (IsTwin(first, second))
                {
                    // Groups are merged by transitive overlap, so two bands can share a group
                    // without overlapping each other directly.
                    parent[Find(second)] = Find(first);
                }
            }
        }

        var firstOfGroup = new HashSet<int>();
        foreach (var group in Enumerable.Range(0, count).GroupBy(Find))
        {
            var ordered = group.OrderBy(i => i).ToList();
            int longer = ordered.OrderByDescending(i => centerlineLengths[i]).First();
            // The longest band replaces the lowest-index one only if it is more than 0.5% longer.
            // For example, 10.04 ft against 10 ft keeps the lowest index.
            bool genuine = centerlineLengths[longer] > TwinLongerRatio * centerlineLengths[ordered[0]];
            firstOfGroup.Add(genuine ? longer : ordered[0]);
        }

        // Representatives first, in their own order.
        var order = new List<int>();
        var twinsOf = new Dictionary<int, List<int>>();

        // Representatives are placed first, so within a group they become the bands that the
        // others attach to.
        foreach (int twin in Enumerable.Range(0, count).Where(firstOfGroup.Contains)
            .Concat(Enumerable.Range(0, count).Where(i => !firstOfGroup.Contains(i))))
        {
            // A band joins the first kept band it directly overlaps with. A group member that
            // overlaps no kept band stays as its own band.
            int target = order.FirstOrDefault(candidate => IsTwin(twin, candidate), -1);
            if (target < 0)
            {
                order.Add(twin);
                twinsOf[twin] = [];
            }
            else
            {
                twinsOf[target].Add(twin);
            }
        }

        // The output keeps index order, whatever the order in which bands were chosen.
        order.Sort();
        return (order, twinsOf);
    }

    /// <summary>
    /// Two run sets overlap like twins when they share at least
    /// <see cref="TwinOverlap"/> of the smaller set.
    /// </summary>
    private static bool OverlapsLikeTwins(HashSet<int> first, HashSet<int> second)
    {
        int overlap = first.Count(second.Contains);
        // The overlap is measured against the smaller set. For example, 3 shared runs between sets
        // of 4 and 10 meet 0.5 × 4. An empty overlap never matches, even between empty sets.
        return overlap > 0 && overlap >= TwinOverlap * Math.Min(first.Count, second.Count);
    }

    /// <summary>
    /// Builds a band from its representative. The band consumes the runs and claimed
    /// caps of the representative and all of its twins.
    /// </summary>
    private static Band BuildBand(Candidate candidate, IEnumerable<Candidate> twins, RunInfo[] runs)
    {
        var consumed = new SortedSet<int>();
        // The representative's own geometry is used. Twins only add runs to the consumed set.
        foreach (Candidate member in twins.Prepend(candidate))
        {
            consumed.UnionWith(member.OwnRuns);
            consumed.UnionWith(member.PartnerRuns);

            if (member.StartCapRun >= 0)
            {
                consumed.Add(member.StartCapRun);
            }

            if (member.EndCapRun >= 0)
            {
                consumed.Add(member.EndCapRun);
            }
        }

        return new Band(
            candidate.Centerline,
            candidate.Thickness,
            candidate.Spread,
            [.. consumed],
            candidate.MinZ,
            candidate.MaxZ,
            TryFitCircle(candidate, runs));
    }

    /// <summary>
    /// Fits one circle to the band's face and another to the partner runs' endpoints.
    /// The band is circular when both fit within tolerance, share a centre, and the
    /// sweep of the centreline about that centre is accepted.
    /// </summary>
    private static CircularFit? TryFitCircle(Candidate band, RunInfo[] runs)
    {
        Vector2[] centreline = band.Face;
        var other = new List<Vector2>();
        // The runs are taken in index order, so the far-face point list is stable. Near-duplicate
        // endpoints are dropped, so shared vertices do not count twice.
        foreach (int run in band.PartnerRuns.Order())
        {
            AddDistinct(other, runs[run].Start);
            AddDistinct(other, runs[run].End);
        }

        // A circle fit needs at least three distinct points on each face.
        if (centreline.Length < 3 || other.Count < 3)
        {
            return null;
        }

        (Vector2 nearCenter, double nearRadius) = ArcFitting.FitCircleLeastSquares(centreline);
        (Vector2 farCenter, double farRadius) = ArcFitting.FitCircleLeastSquares(other);

        // A NaN radius marks a fit that failed, for example on collinear points.
        if (double.IsNaN(nearRadius) || double.IsNaN(farRadius) ||
            nearCenter.DistanceTo(farCenter) > ConcentricCenterToleranceFt)
        {
            return null;
        }

        // Both point sets must lie on their circles.
        if (centreline.Max(p => Math.Abs(p.DistanceTo(nearCenter) - nearRadius)) > ConcentricCenterToleranceFt ||
            other.Max(p => Math.Abs(p.DistanceTo(farCenter) - farRadius)) > ConcentricCenterToleranceFt)
        {
            return null;
        }

        // The reported centre and radius average the two faces, which places the arc on the
        // centreline. The wall's thickness is the difference in radius.
        Vector2 center = new(
            (nearCenter.X + farCenter.X) / 2.0,
            (nearCenter.Y + farCenter.Y) / 2.0);
        double radius = (nearRadius + farRadius) / 2.0;

        double? sweepRadians = AcceptedSweep(
            band.Closed,
            ArcMath.SweepAround(center, band.Centerline));
        if (sweepRadians is null)
        {
            return null;
        }

        double radiansFirst = ArcMath.AngleOf(center, band.Centerline[0]);
        // The start is the first centreline point projected onto the averaged circle, so the arc's
        // ends may differ slightly from the polyline's.
        Vector2 start = ArcMath.PointOnCircle(center, radius, radiansFirst);

        return new CircularFit(
            center,
            radius,
            Math.Abs(nearRadius - farRadius),
            sweepRadians.Value,

            // A closed band ends where it starts.
            start,
            band.Closed ? start : ArcMath.PointOnCircle(
                center,
                radius,
                radiansFirst + sweepRadians.Value));
    }

    /// <summary>
    /// A closed band is accepted only as a full circle, returned as exactly plus or
    /// minus 2π. An open band is accepted when the arc-wall sweep limit allows it.
    /// </summary>
    internal static double? AcceptedSweep(bool closed, double sweepRadians)
    {
        // A NaN sweep fails the negated comparison below, so a closed band with an undefined sweep
        // is rejected rather than accepted.
        double magnitude = Math.Abs(sweepRadians);
        if (closed)
        {
            // For example, a sweep of -6.2830 is within 0.001 of 2π and comes back as exactly -2π,
            // so a closed arc ends on its start.
            if (!(Math.Abs(magnitude - FullCircleRadians) <= FullCircleToleranceRadians))
            {
                return null;
            }

            return Math.CopySign(FullCircleRadians, sweepRadians);
        }

        if (!ArcWallFeasibility.IsSweepWithinLimit(sweepRadians))
        {
            return null;
        }

        return sweepRadians;
    }

    private static void AddDistinct(List<Vector2> points, Vector2 point)
    {
        // The check is linear in the list size, and points within 1e-6 ft count as the same.
        if (!points.Any(p => p.DistanceTo(point) < SameVertexFt))
        {
            points.Add(point);
        }
    }

    private readonly struct RunInfo
    {
        public RunInfo(WallPlanRegion.BoundaryRun run)
        {
            Start = run.Start;
            End = run.End;

            double dx = End.X - Start.X;
            double dy = End.Y - Start.Y;

            Length = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length run gets a zero direction, so it never passes the anti-parallel test.
            DirX = Length < 1e-300 ? 0 : dx / Length;
            DirY = Length < 1e-300 ? 0 : dy / Length;
        }

        public Vector2 Start { get; }
        public Vector2 End { get; }
        public double Length { get; }
        public double DirX { get; }
        public double DirY { get; }
    }

    private sealed class Loop
    {
        public Loop(bool closed, Vector2[] points, int[] runOfChord, bool[] forward)
        {
            Closed = closed;
            Points = points;
            RunOfChord = runOfChord;
            Forward = forward;
        }

        /// <summary>
        /// <see langword="false"/> for an open polyline.
        /// </summary>
        public bool Closed { get; }

        /// <summary>
        /// The polyline's vertices.
        /// </summary>
        public Vector2[] Points { get; }

        /// <summary>
        /// The run index of each chord.
        /// </summary>
        public int[] RunOfChord { get; }

        /// <summary>
        /// One flag per chord: true where its run points along the chord.
        /// </summary>
        public bool[] Forward { get; }
    }

    /// <summary>
    /// A smooth stretch of a loop, oriented along its runs.
    /// </summary>
    private sealed class Chain
    {
        public Chain(int id, bool wholeLoop, Vector2[] points, int[] chordRuns, int startCapRun, int endCapRun)
        {
            Id = id;
            WholeLoop = wholeLoop;
            Points = points;
            ChordRuns = chordRuns;
            StartCapRun = startCapRun;
            EndCapRun = endCapRun;
        }

        public int Id { get; }

        /// <summary>
        /// The chain is a whole closed loop.
        /// </summary>
        public bool WholeLoop { get; }

        /// <summary>
        /// One more vertex than chords.
        /// </summary>
        public Vector2[] Points { get; }

        public int[] ChordRuns { get; }

        /// <summary>
        /// The run just before the chain's first vertex, or -1.
        /// </summary>
        public int StartCapRun { get; }

        public int EndCapRun { get; }

        public int Last => Points.Length - 1;
    }

    /// <summary>
    /// The runs a ray from a vertex ignores: the runs beside the vertex and, at the
    /// chain's ends, its cap runs.
    /// </summary>
    private readonly struct Excluded
    {
        private readonly int _a, _b, _c, _d;

        public Excluded(int a, int b, int c, int d)
        {
            _a = a;
            _b = b;
            _c = c;
            _d = d;
        }

        public bool Contains(int run)
        {
            // -1 entries never match, because run indices start at 0.
            return run == _a || run == _b || run == _c || run == _d;
        }
    }

    private sealed class Candidate
    {
        public Candidate(Chain chain, int first, int last)
        {
            Chain = chain;
            First = first;
            Last = last;
        }

        public Chain Chain { get; }

        /// <summary>
        /// Index of the band's first chain vertex.
        /// </summary>
        public int First { get; }

        /// <summary>
        /// Index of the band's last chain vertex.
        /// </summary>
        public int Last { get; }

        /// <summary>
        /// The band covers a whole closed loop.
        /// </summary>
        public bool Closed => Chain.WholeLoop && First == 0 && Last == Chain.Last;

        public Vector2[] Face { get; init; } = [];
        public Vector2[] Centerline { get; init; } = [];
        public double Thickness { get; init; }
        public double Spread { get; init; }
        public int[] OwnRuns { get; init; } = [];
        public HashSet<int> PartnerRuns { get; init; } = [];

        public double CenterlineLength { get; init; }
        public double ChainLength { get; init; }
        public double OwnChainHitFraction { get; init; }

        /// <summary>
        /// These are set after construction by CheckAndMeasureLevels, and only for bands that pass.
        /// </summary>
        public double MinZ { get; set; }
        public double MaxZ { get; set; }

        public int StartCapRun { get; init; } = -1;
        public int EndCapRun { get; init; } = -1;
    }

    private struct Hit
    {
        public bool Valid;
        public bool ViaCap;
        public int Run;
        public double Distance;
        public double NormalX;
        public double NormalY;
    }

    public enum RejectionReason
    {
        NoHit,
        TooFewHits,
        ThicknessSpread,
        HitsOnOwnChain,
        Degenerate,
        TooShort,
        Void,
    }
}
