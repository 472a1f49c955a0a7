using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

public static class ArcFitting
{
    public sealed record FittedArc(
        Vector2 Start,
        Vector2 End,
        Vector2 Center,
        double Radius,
        double SignedSweepRadians,
        Vector2 MidPoint,
        int FacetCount) : PathElement(Start, End);

    public sealed record StraightRun(Vector2 Start, Vector2 End) : PathElement(Start, End);

    public abstract record PathElement(Vector2 Start, Vector2 End);

    public const double RadialToleranceFt = 0.01;
    public const double MinTurnDeg = 0.5;
    public const double MaxTurnDeg = 30.0;
    public const int MinFacets = 3;
    public const double MaxArcSweepDeg = 190.0;
    public const double MaxOpenArcSweepDeg = 350.0;
    public const double MinChordLengthFt = 0.01;
    public const double DegenerateChordFraction = 0.1;
    public const double UniformChordRatio = 0.05;
    public const double UniformTurnDeg = 0.5;
    public const double PiecewiseToleranceFraction = 0.002;
    public const int MinPiecewiseFacets = 6;
    public const double MaxFilletTurnDeg = 60.0;
    public const double FilletNeighbourRatio = 2.0;
    public const int MaxFilletFacets = 3;

    // maxTurnSlackDeg loosens only the per-vertex turn window of an open path's arc runs — the closed path applies 0.0.
    // The loosening is added to MaxTurnDeg and never applied to the circle-fit tolerance.
    public static List<PathElement> FitPath(IReadOnlyList<Vector2> points, bool closed, double maxTurnSlackDeg = 0.0)
    {
        // Fewer than two points give no segment, so the result is an empty list.
        if (points.Count < 2)
            return new();

        // Two points can only form one straight run, so no reduction or fitting is tried.
        if (points.Count == 2)
            return new() { new StraightRun(points[0], points[1]) };

        // Near-duplicate vertices are removed first so that every later turn and circle test works
        // on chords that can be measured.
        var reduced = RemoveDegenerateVertices(points, closed);

        if (!closed)
            return FitOpenPath(reduced, maxTurnSlackDeg: maxTurnSlackDeg);

        return FitClosedPath(reduced);
    }

    // A near-duplicate vertex zeroes both sides of the turn-angle cross product, so any such vertex inside a run
    // forces a circle fit through chords far shorter than the tolerance formula can resolve.
    public static List<Vector2> RemoveDegenerateVertices(IReadOnlyList<Vector2> points, bool closed)
    {
        if (points.Count < 3)
            return points.ToList();

        // A closed loop has an edge from the last point back to the first, so it has one more edge
        // than an open polyline.
        int edgeCount = closed ? points.Count : points.Count - 1;
        var lengths = new List<double>(edgeCount);

        for (int i = 0; i < edgeCount; i++)
            lengths.Add(Dist(points[i], points[(i + 1) % points.Count]));

        lengths.Sort();
        // The median edge length sets the scale, so a few long or very short edges do not move the
        // threshold. For example, edges of 1, 1, 1 and 5 give 1 and a minimum chord of max(0.01,
        // 0.1) = 0.1.
        double typical = lengths[lengths.Count / 2];
        double minChord = Math.Max(MinChordLengthFt, DegenerateChordFraction * typical);

        // Walk forward from the seam, keeping a vertex only when its chord to the last kept one is fine.
        var kept = new List<Vector2> { points[0] };
        for (int i = 1; i < points.Count; i++)
        {
            if (Dist(kept[^1], points[i]) >= minChord)
                kept.Add(points[i]);
        }

        // The duplicated seam vertex of a closed loop reads as a degenerate chord of its own.
        if (closed && kept.Count > 3 && Dist(kept[^1], kept[0]) < minChord)
            kept.RemoveAt(kept.Count - 1);

        // An open polyline keeps its true final vertex.
        if (!closed && Dist(kept[^1], points[^1]) > 0.0)
            kept[^1] = points[^1];

        // If collapsing leaves fewer than three vertices, the input is returned unchanged rather
        // than turned into a degenerate path.
        if (kept.Count < 3)
            return points.ToList();

        return kept;
    }

    // True when the polyline holds a run of at least three consecutive vertices that all turn the same signed way,
    // each by at least MinTurnDeg and at most MaxTurnDeg. A closed path is walked past the seam, so a run
    // crossing it counts as one run.
    public static bool HasArcLikeRun(IReadOnlyList<Vector2> points, bool closed)
    {
        int n = points.Count;

        // At least four points are needed to hold three interior turning vertices.
        if (n < 4)
            return false;

        if (!closed)
        {
            int runLength = 0;
            int runSign = 0;

            for (int i = 1; i < n - 1; i++)
            {
                if (IsTurnInRange(points[i - 1], points[i], points[i + 1], out int sign))
                {
                    if (runLength == 0 || sign == runSign)
                    {
                        runSign = sign;
                        runLength++;
                    }
                    else
                    {
                        runLength = 1;
                        runSign = sign;
                    }

                    if (runLength >= MinFacets)
                        return true;
                }
                else
                {
                    runLength = 0;
                    runSign = 0;
                }
            }

            return false;
        }

        int wrapRun = 0;
        int wrapSign = 0;
        int longest = 0;

        // Walk the vertex ring twice round, so a run that straddles the seam is measured whole.
        for (int k = 0; k < 2 * n; k++)
        {
            int i = k % n;
            var prev = points[((i - 1) % n + n) % n];
            var cur = points[i];
            var next = points[(i + 1) % n];

            if (IsTurnInRange(prev, cur, next, out int sign))
            {
                if (wrapRun == 0 || sign == wrapSign)
                {
                    wrapSign = sign;
                    wrapRun++;
                }
                else
                {
                    wrapRun = 1;
                    wrapSign = sign;
                }

                if (wrapRun > longest)
                    longest = Math.Min(wrapRun, n);

                // Returning only once k reaches n means the whole first lap has been seen, so a
                // run that started before the seam has been counted whole.
                if (longest >= MinFacets && k >= n)
                    return true;
            }
            else
            {
                wrapRun = 0;
                wrapSign = 0;
            }
        }

        return longest >= MinFacets;
    }

    // Least-squares (algebraic) circle fit over all points.
    public static (Vector2 Center, double Radius) FitCircleLeastSquares(IReadOnlyList<Vector2> points)
    {
        int n = points.Count;

        if (n < 3)
        {
            // For fewer than three points this falls back to a three-point circle, using index n -
            // 1 when there is no second point; failure returns a NaN radius, which every caller
            // checks.
            if (!ArcMath.TryCircleThrough(points[0], points[Math.Min(1, n - 1)], points[^1], out var c, out double r))
                return (new Vector2(0, 0), double.NaN);

            return (c, r);
        }

        double sxx = 0, syy = 0, sxy = 0, sx = 0, sy = 0;
        double sxz = 0, syz = 0, sz = 0;

        // The sums are taken about the centroid, so distant coordinates do not cancel.
        double mx = 0, my = 0;
        foreach (var p in points) { mx += p.X; my += p.Y; }
        mx /= n; my /= n;

        foreach (var p in points)
        {
            double x = p.X - mx, y = p.Y - my;
            double z = x * x + y * y;
            sxx += x * x; syy += y * y; sxy += x * y;
            sx += x; sy += y;
            sxz += x * z; syz += y * z; sz += z;
        }

        // 3x3 normal equations: A^T A * [a,b,c]^T = A^T b, where a = 2*centerX, b = 2*centerY, c = r^2-centerX^2-centerY^2
        double[,] M = { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } };
        double[] rhs = { sxz, syz, sz };

        double det = Det3(M);

        // A near-singular system means the points are nearly collinear, or crowded, so the circle
        // is instead taken through the first, middle and last points.
        if (Math.Abs(det) < 1e-9)
        {
            if (!ArcMath.TryCircleThrough(points[0], points[n / 2], points[^1], out var c, out double r))
                return (new Vector2(0, 0), double.NaN);

            return (c, r);
        }

        double d1 = Det3(Replace(M, 0, rhs)) / det;
        double d2 = Det3(Replace(M, 1, rhs)) / det;
        double d3 = Det3(Replace(M, 2, rhs)) / det;

        double cx = d1 / 2, cy = d2 / 2;
        double rSquared = d3 + cx * cx + cy * cy;

        // A non-positive squared radius means no real circle; it is reported as a NaN radius, not
        // an exception.
        if (rSquared <= 0)
            return (new Vector2(cx + mx, cy + my), double.NaN);

        return (new Vector2(cx + mx, cy + my), Math.Sqrt(rSquared));
    }

    // Signed turn at `current`, radians, in [-π, π].
    public static double SignedTurn(Vector2 prev, Vector2 current, Vector2 next)
    {
        double ux = current.X - prev.X;
        double uy = current.Y - prev.Y;
        double vx = next.X - current.X;
        double vy = next.Y - current.Y;

        // atan2(cross, dot) avoids Asin/Acos instability near ±1.
        double cross = ux * vy - uy * vx;
        double dot = ux * vx + uy * vy;

        return Math.Atan2(cross, dot);
    }

    private static double Dist(Vector2 a, Vector2 b) => DistanceVector2.DistanceTo(a, b);

    private static bool IsCollinearJunction(IReadOnlyList<Vector2> points, int vertexIndex)
    {
        if (vertexIndex <= 0 || vertexIndex + 1 >= points.Count)
            return false;

        double turnDeg = Math.Abs(SignedTurnDeg(points[vertexIndex - 1], points[vertexIndex], points[vertexIndex + 1]));

        return turnDeg < MinTurnDeg;
    }

    private static double SignedTurnDeg(Vector2 prev, Vector2 current, Vector2 next)
        => SignedTurn(prev, current, next) * 180.0 / Math.PI;

    internal static bool IsTurnWithinLimits(double turnDegrees, double slackDegrees = 0.0)
    {
        double t = Math.Abs(turnDegrees);

        // The negated comparisons make a NaN turn count as within the limits.
        return !(t < MinTurnDeg - slackDegrees) && !(t > MaxTurnDeg + slackDegrees);
    }

    private static bool IsTurnInRange(Vector2 prev, Vector2 current, Vector2 next, out int sign,
        double maxTurnSlackDeg = 0.0)
    {
        sign = 0;

        // The chord guard comes first, because a near-zero chord makes the turn angle meaningless.
        if (Dist(prev, current) < RadialToleranceFt || Dist(current, next) < RadialToleranceFt)
            return false;

        double turnDeg = SignedTurnDeg(prev, current, next);

        if (Math.Abs(turnDeg) < MinTurnDeg || Math.Abs(turnDeg) > MaxTurnDeg + maxTurnSlackDeg)
            return false;

        sign = Math.Sign(turnDeg);

        // A turn of exactly zero is never in range, so sign is non-zero whenever this returns
        // true.
        return sign != 0;
    }

    private static double Det3(double[,] m)
    {
        return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
               - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
               + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }

    private static double[,] Replace(double[,] m, int col, double[] v)
    {
        var copy = (double[,])m.Clone();

        for (int row = 0; row < 3; row++)
            copy[row, col] = v[row];

        return copy;
    }

    private static List<PathElement> FitOpenPath(IReadOnlyList<Vector2> points, bool wrapped = false,
        double maxTurnSlackDeg = 0.0)
    {
        // Segment decides the candidates; smooth stretches it split apart are then refitted as arc chains.
        var raw = Segment(points, wrapped, maxTurnSlackDeg);

        raw = RefineSmoothRuns(points, raw);

        return BuildElements(points, raw);
    }

    // Post-processing on top of Segment: a smooth stretch that Segment cut into several pieces, ending exactly at
    // the stretch's end, is refitted as a chain of relaxed arcs.
    private static List<(bool IsArc, int Start, int End)> RefineSmoothRuns(
        IReadOnlyList<Vector2> points, List<(bool IsArc, int Start, int End)> raw)
    {
        var stretches = FindSmoothStretches(points);

        if (stretches.Count == 0)
            return raw;

        var runStarts = new Dictionary<int, int>();

        foreach (var (stretchStart, stretchEnd) in stretches)
            runStarts[stretchStart] = stretchEnd;

        var refined = new List<(bool IsArc, int Start, int End)>(raw.Count);
        int r = 0;

        while (r < raw.Count)
        {
            // Pieces starting at a stretch's start and covering it exactly are replaced by the stretch's arc chain.
            if (runStarts.TryGetValue(raw[r].Start, out int stretchEnd))
            {
                int runEnd = 0;

                // Pieces that reach past the stretch end stop the count, so they are not swallowed
                // into the replacement.
                while (r + runEnd < raw.Count && raw[r + runEnd].End <= stretchEnd)
                    runEnd++;

                // Only when more than one piece ends exactly at the stretch end is the stretch
                // refitted; one piece covering it is kept, because it already fits.
                if (runEnd > 1 && raw[r + runEnd - 1].End == stretchEnd)
                {
                    refined.AddRange(FitArcChain(points, raw[r].Start, stretchEnd));
                    r += runEnd;
                    continue;
                }
            }

            refined.Add(raw[r]);
            r++;
        }

        return refined;
    }

    // The maximal stretches of the polyline whose every interior vertex turns within the arc window with one same
    // sign, each holding at least MinPiecewiseFacets facets.
    private static List<(int Start, int End)> FindSmoothStretches(IReadOnlyList<Vector2> points)
    {
        var stretches = new List<(int Start, int End)>();
        int n = points.Count;
        int i = 1;

        while (i < n - 1)
        {
            if (!IsTurnInRange(points[i - 1], points[i], points[i + 1], out int sign))
            {
                i++;
                continue;
            }

            int start = i - 1;
            int end = i;

            while (end < n - 1 && IsTurnInRange(points[end - 1], points[end], points[end + 1], out int next) && next == sign)
                end++;

            if (end - start >= MinPiecewiseFacets)
                stretches.Add((start, end));

            // The next scan starts at the stretch's last vertex, so a stretch of the opposite sign
            // that shares that vertex can still be found.
            i = end;
        }

        return stretches;
    }

    // Greedy arc chain over the vertices points[start..end]. Each arc grows until its relaxed circle fit fails;
    // where not even three facets fit, a single straight facet is emitted and the walk advances by one.
    private static List<(bool IsArc, int Start, int End)> FitArcChain(
        IReadOnlyList<Vector2> points, int start, int end)
    {
        var chain = new List<(bool IsArc, int Start, int End)>();
        int s = start;

        while (s < end)
        {
            int endIndex = -1;

            // Smallest run is 3 facets (s..s+3).
            for (int e = s + 3; e <= end; e++)
            {
                if (!TryFitRelaxedArc(points, s, e))
                    break;

                endIndex = e;
            }

            if (endIndex < 0)
            {
                chain.Add((IsArc: false, s, s + 1));
                s++;
                continue;
            }

            chain.Add((IsArc: true, s, endIndex));
            s = endIndex;
        }

        return chain;
    }

    // An arc run fits when one least-squares circle passes within the piecewise tolerance of every vertex.
    private static bool TryFitRelaxedArc(IReadOnlyList<Vector2> points, int start, int end)
    {
        var run = new List<Vector2>(end - start + 1);

        for (int i = start; i <= end; i++)
            run.Add(points[i]);

        var (center, radius) = FitCircleLeastSquares(run);

        if (double.IsNaN(radius) || radius <= 0.0)
            return false;

        // A fraction of the run's chord — the start-to-end distance, not of the radius.
        double tolerance = PiecewiseToleranceFraction * Dist(points[start], points[end]);

        foreach (var p in run)
        {
            if (Math.Abs(Dist(p, center) - radius) > tolerance)
                return false;
        }

        return true;
    }

    private static List<(bool IsArc, int Start, int End)> Segment(
        IReadOnlyList<Vector2> points, bool wrapped, double maxTurnSlackDeg)
    {
        int n = points.Count;

        // Work in indices (start, end) internally.
        var raw = new List<(bool IsArc, int Start, int End)>();

        int i = 0;

        while (i <= n - 2)
        {
            // Seeding a run needs vertices i to i+3, so at least three facets must remain before
            // the end.
            if (i + 3 <= n - 1 && TryFitRunAt(points, i, maxTurnSlackDeg, out int fitEnd))
            {
                raw.Add((IsArc: true, i, fitEnd));
                i = fitEnd;
                continue;
            }

            if (TryFitFilletAt(points, i, wrapped, out int filletEnd))
            {
                raw.Add((IsArc: true, i, filletEnd));
                i = filletEnd;
                continue;
            }

            // A run of coarse turns between two boundary vertices may still be one arc.
            if (TryFitBoundedCoarseRunAt(points, i, wrapped, out int coarseEnd))
            {
                raw.Add((IsArc: true, i, coarseEnd));
                i = coarseEnd;
                continue;
            }

            // When all three gates fail, one straight facet is taken and the walk moves on by one;
            // BuildElements later joins collinear facets.
            raw.Add((IsArc: false, i, i + 1));
            i++;
        }

        return raw;
    }

    // First gate: a sustained run of identically-signed turns within MinTurnDeg..MaxTurnDeg (plus slack) whose
    // vertices stay on the circle through its first three points.
    private static bool TryFitRunAt(IReadOnlyList<Vector2> points, int i, double maxTurnSlackDeg, out int endIndex)
    {
        endIndex = i;

        int n = points.Count;

        if (!IsTurnInRange(points[i], points[i + 1], points[i + 2], out int orientation, maxTurnSlackDeg))
            return false;

        // points[i], points[i+1], points[i+2] — three consecutive points seed the circle.
        if (!ArcMath.TryCircleThrough(points[i], points[i + 1], points[i + 2], out var center, out double radius))
            return false;

        int e = i + 2;

        while (e + 1 <= n - 1)
        {
            // A near-zero facet would give a meaningless turn, so the run stops before it.
            if (Dist(points[e], points[e + 1]) < RadialToleranceFt)
                break;

            if (Math.Abs(Dist(points[e + 1], center) - radius) > RadialToleranceFt)
                break;

            double turnDeg = SignedTurnDeg(points[e - 1], points[e], points[e + 1]);
            double magnitude = Math.Abs(turnDeg);

            if (Math.Sign(turnDeg) != orientation || magnitude < MinTurnDeg || magnitude > MaxTurnDeg + maxTurnSlackDeg)
                break;

            e += 1;
        }

        int runLength = e - i;

        if (runLength < MinFacets)
            return false;

        // A run of exactly MinFacets facets must be uniform in chord length and turn.
        if (runLength == MinFacets && !IsUniformThreeFacetRun(points, i))
            return false;

        endIndex = e;

        return true;
    }

    // Third gate: uniform coarse facets — chord spread within UniformChordRatio of the longest chord, every turn
    // in (MaxTurnDeg, MaxFilletTurnDeg] with one sign, and a run boundary at both ends.
    private static bool TryFitBoundedCoarseRunAt(IReadOnlyList<Vector2> points, int i, bool wrapped, out int endIndex)
    {
        endIndex = i;

        int n = points.Count;

        if (!IsRunBoundary(points, i, wrapped))
            return false;

        if (!IsCoarseTurn(points, i + 1, out int runSign))
            return false;

        // End vertices of the facets whose turns the run is built from.
        int e = i + 1;

        while (IsCoarseTurn(points, e + 1, out int next) && next == runSign)
            e++;

        // The boundary closes one facet past the last turning vertex.
        int end = e + 1;

        // A run reaching past the last vertex, or one shorter than MinFacets, is refused.
        if (end > n - 1 || end - i < MinFacets)
            return false;

        if (!IsRunBoundary(points, end, wrapped))
            return false;

        double minChord = double.MaxValue;
        double maxChord = 0.0;

        for (int k = i; k < end; k++)
        {
            double chord = Dist(points[k], points[k + 1]);

            minChord = Math.Min(minChord, chord);
            maxChord = Math.Max(maxChord, chord);
        }

        // Zero chords are refused so the ratio never divides by zero.
        if (maxChord <= 0.0 || (maxChord - minChord) / maxChord > UniformChordRatio)
            return false;

        var run = new List<Vector2>(end - i + 1);

        for (int k = i; k <= end; k++)
            run.Add(points[k]);

        var (center, radius) = FitCircleLeastSquares(run);

        if (double.IsNaN(radius) || radius <= 0.0)
            return false;

        // Every vertex within the radial tolerance of the fitted circle.
        foreach (var p in run)
        {
            if (Math.Abs(Dist(p, center) - radius) > RadialToleranceFt)
                return false;
        }

        endIndex = end;

        return true;
    }

    // A vertex turning in (MaxTurnDeg, MaxFilletTurnDeg] with clearly non-zero outgoing and incoming chords.
    private static bool IsCoarseTurn(IReadOnlyList<Vector2> points, int vertexIndex, out int sign)
    {
        sign = 0;

        if (vertexIndex <= 0 || vertexIndex + 1 > points.Count - 1)
            return false;

        if (Dist(points[vertexIndex - 1], points[vertexIndex]) < RadialToleranceFt
            || Dist(points[vertexIndex], points[vertexIndex + 1]) < RadialToleranceFt)
            return false;

        double turnDeg = SignedTurnDeg(points[vertexIndex - 1], points[vertexIndex], points[vertexIndex + 1]);
        double magnitude = Math.Abs(turnDeg);

        if (magnitude <= MaxTurnDeg || magnitude > MaxFilletTurnDeg)
            return false;

        sign = Math.Sign(turnDeg);

        return sign != 0;
    }

    // A vertex a coarse run must end at: a strong turn or a collinear crease. An open path's own ends have no
    // neighbour on one side and are not boundaries; a wrapped path's ends see across the seam.
    private static bool IsRunBoundary(IReadOnlyList<Vector2> points, int vertexIndex, bool wrapped)
    {
        int beforeIndex = NeighbourBefore(vertexIndex, points.Count, wrapped);
        int afterIndex = NeighbourAfter(vertexIndex, points.Count, wrapped);

        if (beforeIndex < 0 || afterIndex < 0)
            return false;

        double turnDeg = Math.Abs(SignedTurnDeg(points[beforeIndex], points[vertexIndex], points[afterIndex]));

        // A boundary is a vertex that is nearly straight, under MinTurnDeg, or sharper than any
        // fillet turn, over MaxFilletTurnDeg.
        return turnDeg < MinTurnDeg || turnDeg > MaxFilletTurnDeg;
    }

    // Second gate: a short fillet of 2–3 facets between two long straight neighbours.
    private static bool TryFitFilletAt(IReadOnlyList<Vector2> points, int i, bool wrapped, out int endIndex)
    {
        endIndex = i;

        int beforeIndex = NeighbourBefore(i, points.Count, wrapped);

        if (beforeIndex < 0)
            return false;

        // The loop tries runs of MinFacets - 1 facets (two) up to MaxFilletFacets, shortest first,
        // and takes the first that fits.
        for (int lead = MinFacets - 1; lead <= MaxFilletFacets; lead++)
        {
            int e = i + lead;

            if (e > points.Count - 1)
                break;

            int afterIndex = NeighbourAfter(e, points.Count, wrapped);

            if (afterIndex >= 0 && IsFilletRun(points, i, e, beforeIndex, afterIndex))
            {
                endIndex = e;

                return true;
            }
        }

        return false;
    }

    // A fillet turns gently at both tangent points, coarsely at each interior vertex, all with one sign; its facets
    // are uniform, its neighbouring chords at least FilletNeighbourRatio times its longest facet, and its vertices
    // lie on one circle.
    private static bool IsFilletRun(IReadOnlyList<Vector2> points, int start, int end, int before, int after)
    {
        if (!IsTurnInRange(points[before], points[start], points[start + 1], out int sign))
            return false;

        if (!IsTurnInRange(points[end - 1], points[end], points[after], out int endSign) || endSign != sign)
            return false;

        for (int k = start + 1; k < end; k++)
        {
            double turnDeg = SignedTurnDeg(points[k - 1], points[k], points[k + 1]);
            double magnitude = Math.Abs(turnDeg);

            if (magnitude <= MaxTurnDeg || magnitude > MaxFilletTurnDeg || Math.Sign(turnDeg) != sign)
                return false;
        }

        double minChord = double.MaxValue;
        double maxChord = 0.0;

        for (int k = start; k < end; k++)
        {
            double chord = Dist(points[k], points[k + 1]);

            minChord = Math.Min(minChord, chord);
            maxChord = Math.Max(maxChord, chord);
        }

        if (maxChord <= 0.0 || (maxChord - minChord) / maxChord > UniformChordRatio)
            return false;

        // Both neighbouring chords must be long compared with the fillet, so a short corner
        // between long straight edges counts, but a chain of short facets does not.
        if (Dist(points[before], points[start]) < FilletNeighbourRatio * maxChord)
            return false;

        if (Dist(points[end], points[after]) < FilletNeighbourRatio * maxChord)
            return false;

        var run = new List<Vector2>(end - start + 1);

        for (int k = start; k <= end; k++)
            run.Add(points[k]);

        var (center, radius) = FitCircleLeastSquares(run);

        if (double.IsNaN(radius) || radius <= 0.0)
            return false;

        foreach (var p in run)
        {
            if (Math.Abs(Dist(p, center) - radius) > RadialToleranceFt)
                return false;
        }

        return true;
    }

    private static bool IsUniformThreeFacetRun(IReadOnlyList<Vector2> points, int i)
    {
        double a = Dist(points[i], points[i + 1]);
        double b = Dist(points[i + 1], points[i + 2]);
        double c = Dist(points[i + 2], points[i + 3]);

        double maxLen = Math.Max(a, Math.Max(b, c));
        double minLen = Math.Min(a, Math.Min(b, c));

        if (maxLen <= 0 || (maxLen - minLen) / maxLen > UniformChordRatio)
            return false;

        // points[i], points[i + 1], points[i + 2] (and the following triple) — the two consecutive turns.
        double t1 = Math.Abs(SignedTurnDeg(points[i], points[i + 1], points[i + 2]));
        double t2 = Math.Abs(SignedTurnDeg(points[i + 1], points[i + 2], points[i + 3]));

        return Math.Abs(t1 - t2) <= UniformTurnDeg;
    }

    private static int NeighbourBefore(int i, int count, bool wrapped)
    {
        if (i > 0)
            return i - 1;

        // A wrapped path repeats its first vertex at the end, so the vertex before index 0 is
        // count - 2, not count - 1, which is the same point as index 0.
        return wrapped && count >= 3 ? count - 2 : -1;
    }

    private static int NeighbourAfter(int i, int count, bool wrapped)
    {
        if (i < count - 1)
            return i + 1;

        // Likewise the vertex after the repeated last point is index 1, because index 0 is that
        // same point.
        return wrapped && count >= 3 ? 1 : -1;
    }

    private static List<PathElement> BuildElements(
        IReadOnlyList<Vector2> points, List<(bool IsArc, int Start, int End)> raw)
    {
        var result = new List<PathElement>();
        int idx = 0;

        while (idx < raw.Count)
        {
            if (!raw[idx].IsArc)
            {
                int runStart = raw[idx].Start;
                int runEnd = raw[idx].End;
                int next = idx + 1;

                // A straight facet is joined to the next one only when the vertex between them is
                // close to collinear; a real corner keeps two separate runs.
                while (next < raw.Count && !raw[next].IsArc && IsCollinearJunction(points, runEnd))
                {
                    runEnd = raw[next].End;
                    next++;
                }

                result.Add(new StraightRun(points[runStart], points[runEnd]));
                idx = next;
            }
            else
            {
                AddArc(result, points, raw[idx].Start, raw[idx].End, MaxOpenArcSweepDeg);
                idx++;
            }
        }

        return result;
    }

    private static List<PathElement> FitClosedPath(IReadOnlyList<Vector2> points)
    {
        int n = points.Count;

        // A ring that is one whole circle becomes a single arc; otherwise the ring is rotated to start at a seam
        // and fitted as a wrapped open path.
        if (IsFullCircle(points))
        {
            // points[0] — repeated so the circle scan meets the seam.
            var doubled = new List<Vector2>(points) { points[0] };
            var circleResult = new List<PathElement>();
            AddArc(circleResult, doubled, 0, n, MaxArcSweepDeg);

            return circleResult;
        }

        int seam = FindSeam(points);

        // points[(seam + k) % n] and the repeat of points[seam] — the ring vertices rotated to begin at the seam.
        var seamPoints = new List<Vector2>(n + 1);

        for (int k = 0; k < n; k++)
            seamPoints.Add(points[(seam + k) % n]);

        // Repeating the seam vertex closes the ring as an open polyline, so the last facet back to
        // the seam is fitted like any other.
        seamPoints.Add(points[seam]);

        return FitOpenPath(seamPoints, wrapped: true);
    }

    // A loop whose every vertex turns one way and lies on one circle is a polygon-approximated full circle.
    private static bool IsFullCircle(IReadOnlyList<Vector2> points)
    {
        int n = points.Count;

        // Fewer than six vertices is treated as a polygon, never as a circle.
        if (n < 6)
            return false;

        for (int k = 0; k < n; k++)
        {
            // Every vertex must turn within the arc window with the same sign as the one before,
            // so one corner anywhere rules out a full circle.
            if (!IsTurnAndSignValid(points, k))
                return false;
        }

        var (center, radius) = FitCircleLeastSquares(points);

        if (double.IsNaN(radius) || radius <= 0)
            return false;

        foreach (var p in points)
        {
            if (Math.Abs(Dist(p, center) - radius) > RadialToleranceFt)
                return false;
        }

        return true;
    }

    // The first vertex that does not continue a same-signed turning sequence, else the start of the longest edge.
    private static int FindSeam(IReadOnlyList<Vector2> points)
    {
        int n = points.Count;

        for (int k = 0; k < n; k++)
        {
            if (!IsSeamContinuation(points, k))
                return k;
        }

        int longest = 0;
        double longestChord = -1.0;

        for (int k = 0; k < n; k++)
        {
            // When every vertex continues the turn, the longest edge is the likely flat spot, so
            // the seam goes there.
            double chord = Dist(points[k], points[(k + 1) % n]);

            if (chord > longestChord)
            {
                longestChord = chord;
                longest = k;
            }
        }

        return longest;
    }

    private static bool IsSeamContinuation(IReadOnlyList<Vector2> points, int k)
    {
        int n = points.Count;
        var prev = points[((k - 1) % n + n) % n];
        var cur = points[k];
        var next = points[(k + 1) % n];

        if (Dist(prev, cur) < RadialToleranceFt || Dist(cur, next) < RadialToleranceFt)
            return false;

        double turnDeg = SignedTurnDeg(prev, cur, next);
        double magnitude = Math.Abs(turnDeg);

        if (magnitude < MinTurnDeg || magnitude > MaxFilletTurnDeg)
            return false;

        // A vertex continues the sequence only when the turn before it has the same sign, so the
        // first vertex of a turning run is not a continuation and becomes the seam.
        return Math.Sign(SignedTurnDeg(points[((k - 2) % n + n) % n], prev, cur)) == Math.Sign(turnDeg);
    }

    private static bool IsTurnAndSignValid(IReadOnlyList<Vector2> points, int k)
    {
        int n = points.Count;
        var prev = points[((k - 1) % n + n) % n];
        var cur = points[k];
        var next = points[(k + 1) % n];

        if (!IsTurnInRange(prev, cur, next, out int sign))
            return false;

        return Math.Sign(SignedTurnDeg(points[((k - 2) % n + n) % n], prev, cur)) == sign;
    }

    private static void AddArc(
        List<PathElement> result, IReadOnlyList<Vector2> points, int s, int e, double maxSweepDeg)
    {
        // points[s .. e] — the run's vertices seed the whole-run fit.
        var run = new List<Vector2>(e - s + 1);

        for (int i = s; i <= e; i++)
            run.Add(points[i]);

        var (center, radius) = FitCircleLeastSquares(run);

        // When the circle fit fails, the run falls back to one straight run from its first to its
        // last vertex, so no points are dropped.
        if (double.IsNaN(radius) || radius <= 0)
        {
            result.Add(new StraightRun(points[s], points[e]));
            return;
        }

        double startAngle = ArcMath.AngleOf(center, points[s]);
        double sweep = ArcMath.SweepAround(center, run);

        EmitArcOrSplit(result, points, s, e, center, radius, startAngle, sweep, maxSweepDeg);
    }

    private static void EmitArcOrSplit(
        List<PathElement> result,
        IReadOnlyList<Vector2> points,
        int s, int e,
        Vector2 center, double radius, double startAngle, double sweep,
        double maxSweepDeg)
    {
        if (Math.Abs(sweep) <= maxSweepDeg * Math.PI / 180.0)
        {
            // The midpoint lies halfway along the sweep from the start angle.
            double midAngle = startAngle + sweep / 2.0;
            var mid = ArcMath.PointOnCircle(center, radius, midAngle);

            result.Add(new FittedArc(points[s], points[e], center, radius, sweep, mid, e - s));
            return;
        }

        // The sweep exceeds the limit: split the run in half and recurse. Each side strictly shrinks.
        int split = s + (e - s) / 2;

        // With e - s of 1, split equals s, so forcing s + 1 gives a one-facet half and the other
        // half is empty; a single facet never exceeds a sweep limit of 180 degrees or more, so the
        // recursion stops.
        if (split <= s || split >= e)
            split = s + 1;

        double halfSweep = ArcMath.SweepAround(center, points, s, split);
        double halfStartAngle = ArcMath.AngleOf(center, points[split]);
        // The second half takes whatever sweep the first did not, so the two halves always add
        // back to the whole run's sweep.
        double otherSweep = sweep - halfSweep;

        EmitArcOrSplit(result, points, s, split, center, radius, startAngle, halfSweep, maxSweepDeg);
        EmitArcOrSplit(result, points, split, e, center, radius, halfStartAngle, otherSweep, maxSweepDeg);
    }
}
