/*
 * Indexes a set of 3D faces in plan (XY): non-vertical faces become polygons with holes, a Z range
 * and a fitted plane, while near-vertical faces become straight sides with their own Z range.
 * Create filters the input, and the constructor buckets faces into a uniform grid, files every
 * corner into small snap cells, then traces the boundary of the union of all polygons once into
 * Runs. Point queries go through the grid to a short candidate list and test each face's outline
 * and holes. Tracing samples both sides of every polygon edge, cuts runs where coverage changes,
 * snaps cuts to nearby corners, merges collinear pieces, drops slivers and sorts. Segment queries
 * test against the outlines, the sides or the Runs.
 */
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Solid geometry's merged 2D cross-sections as the base's model space. Each solid slab
/// contributes its cross-section, sweeping vertically between its own top and foot, and
/// overlapping cross-sections union in the plan. Built once, so the many queries the base
/// extraction and its openings need stay cheap.
/// </summary>
public sealed class WallPlanRegion
{
    /// <summary>
    /// A straight piece of boundary. Its direction matters: SameLine and Shadows only relate runs
    /// pointing the same way.
    /// </summary>
    public readonly record struct BoundaryRun(Vector2 Start, Vector2 End)
    {
        public double Length => Distance(Start, End);
    }

    /// <summary>
    /// Distance to either side of an edge at which coverage is probed; a solid narrower than this
    /// can read as empty on both sides.
    /// </summary>
    private const double ProbeOffset = 0.004;
    /// <summary>
    /// Spacing of coverage samples along an edge, also passed as the tolerance of the vertical-face
    /// test. An edge of length 1.05 gets ceil(10.5) = 11 samples.
    /// </summary>
    private const double SampleStep = 0.1;
    /// <summary>
    /// Bisection in Cut stops once the bracketing interval is no longer than this along the edge.
    /// </summary>
    private const double CutTolerance = 0.001;

    // A cutting edge ending by a model corner cuts at it exactly rather than near it.
    private const double SnapRadius = 0.005;
    /// <summary>
    /// Corner index cell size; ten times SnapRadius, so the 3x3 cells around a cut cover every
    /// corner within reach.
    /// </summary>
    private const double SnapCellSize = 0.05;
    /// <summary>
    /// Runs shorter than this after cutting are discarded.
    /// </summary>
    private const double MinRunLength = 0.01;

    /// <summary>
    /// Perpendicular distance under which a point counts as lying on a line (SameLine,
    /// SnapToCorner, TryGetSideLevels).
    /// </summary>
    private const double SameLineOffset = 0.003;
    /// <summary>
    /// Largest cross product of two unit directions (the sine of their angle) for runs to count as
    /// parallel.
    /// </summary>
    private const double SameLineDirection = 0.001;
    /// <summary>
    /// Gap along a shared line that two runs may leave and still merge.
    /// </summary>
    private const double TouchGap = 0.003;

    // Below this a face is a drawing artifact.
    private const double MinFaceArea = 1e-8;
    /// <summary>
    /// Shorter edges and segments are skipped, which also keeps divisions by length away from zero.
    /// </summary>
    private const double MinEdgeLength = 1e-6;
    /// <summary>
    /// Parametric slack in EdgeCrossings: accepts hits just past a ring edge's ends, rejects hits
    /// at the query's own ends and merges near-equal hits.
    /// </summary>
    private const double CrossingTolerance = 1e-9;

    /// <summary>
    /// Serves TryGetSide twice: as the least plan length of a side and as the most any vertex may
    /// stray from the side's chord.
    /// </summary>
    private const double MaxSideBend = 0.01;
    /// <summary>
    /// A side must share at least this much length with a queried segment to count.
    /// </summary>
    private const double MinSideOverlap = 0.01;

    /// <summary>
    /// A probe point of a vertical face must be this close to some run to lie on the boundary.
    /// </summary>
    private const double BoundaryTouch = 0.02;

    // A part of an outline this far from a longer run in the same direction is the same face
    // re-meshed or smoothed along its length, not geometry of its own.
    private const double SliverDistance = 0.008;
    /// <summary>
    /// Cosine threshold for "same direction", roughly two degrees.
    /// </summary>
    private const double SliverDirection = 0.9994;

    /// <summary>
    /// One non-vertical face in plan: outline, holes, Z range, and a plane z = A·x + B·y + C.
    /// </summary>
    private sealed class SolidFace
    {
        public SolidFace(Vector2[] outline, Vector2[][] holes, double minZ, double maxZ,
            (double A, double B, double C) plane)
        {
            Outline = outline;
            Holes = holes;
            MinZ = minZ;
            MaxZ = maxZ;
            _plane = plane;
            // Bounds are taken once so Contains and the region grid can reject by box before any
            // ring test.
            MinX = outline.Min(p => p.X);
            MaxX = outline.Max(p => p.X);
            MinY = outline.Min(p => p.Y);
            MaxY = outline.Max(p => p.Y);
            _holeBounds = holes
                .Select(h => (MinX: h.Min(p => p.X), MinY: h.Min(p => p.Y),
                    MaxX: h.Max(p => p.X), MaxY: h.Max(p => p.Y))).ToArray();
            // Each hole is filed in every cell its bounding box touches, so a point needs to test
            // only the holes of its own cell.
            if (holes.Length > HoleGridThreshold)
            {
                // Only a crowded face indexes its holes; the rest test straight through.
                _holeCellSize = Math.Max(0.5, Math.Max(MaxX - MinX, MaxY - MinY) / 64);
                _holeColumns = (int)Math.Floor((MaxX - MinX) / _holeCellSize) + 1;
                _holeRows = (int)Math.Floor((MaxY - MinY) / _holeCellSize) + 1;
                _holeCells = new List<int>[_holeColumns * _holeRows];
                for (var h = 0; h < holes.Length; h++)
                {
                    var (hMinX, hMinY, hMaxX, hMaxY) = _holeBounds[h];
                    var (c0, r0) = HoleCellOf(hMinX, hMinY);
                    var (c1, r1) = HoleCellOf(hMaxX, hMaxY);
                    for (var r = r0; r <= r1; r++)
                    {
                        for (var c = c0; c <= c1; c++)
                        {
                            (_holeCells[r * _holeColumns + c] ??= new List<int>()).Add(h);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Faces with more holes than this get the hole grid.
        /// </summary>
        private const int HoleGridThreshold = 16;

        public Vector2[] Outline { get; }
        public Vector2[][] Holes { get; }
        public double MinZ { get; }
        public double MaxZ { get; }
        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }

        /// <summary>
        /// Coefficients of z = A·x + B·y + C from PlaneOf.
        /// </summary>
        private readonly (double A, double B, double C) _plane;
        private readonly (double MinX, double MinY, double MaxX, double MaxY)[] _holeBounds;
        /// <summary>
        /// Null when the face has no more than HoleGridThreshold holes; cells no hole reaches also
        /// stay null.
        /// </summary>
        private readonly List<int>[]? _holeCells;
        private readonly double _holeCellSize;
        private readonly int _holeColumns;
        private readonly int _holeRows;

        /// <summary>
        /// Clamping keeps the plane from extrapolating past the face's own vertices: with z = 0.1x
        /// + 2, MinZ 2 and MaxZ 3, x = 15 gives 3.5, clamped to 3.
        /// </summary>
        public double LevelAt(Vector2 p) =>
            Math.Clamp(_plane.A * p.X + _plane.B * p.Y + _plane.C, MinZ, MaxZ);

        /// <summary>
        /// Cheapest test first: bounding box, then outline, then holes, either all of them or only
        /// those filed in the point's hole cell.
        /// </summary>
        public bool Contains(Vector2 p)
        {
            if (p.X < MinX || p.X > MaxX || p.Y < MinY || p.Y > MaxY)
                return false;
            if (!PointInRing(p, Outline))
                return false;
            if (_holeCells == null)
            {
                for (var h = 0; h < Holes.Length; h++)
                    if (InHole(h, p)) return false;
                return true;
            }
            var (col, row) = HoleCellOf(p.X, p.Y);
            var indices = _holeCells[row * _holeColumns + col];
            // No hole's bounds reach this cell, so the point is in solid.
            if (indices == null) return true;
            foreach (var h in indices)
                if (InHole(h, p)) return false;
            return true;
        }

        /// <summary>
        /// The box test skips the ring walk for most holes.
        /// </summary>
        private bool InHole(int index, Vector2 p)
        {
            var (minX, minY, maxX, maxY) = _holeBounds[index];
            return p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY
                && PointInRing(p, Holes[index]);
        }

        /// <summary>
        /// Clamped so points on the far bounds land in the last row or column.
        /// </summary>
        private (int Col, int Row) HoleCellOf(double x, double y) => (
            Math.Clamp((int)Math.Floor((x - MinX) / _holeCellSize), 0, _holeColumns - 1),
            Math.Clamp((int)Math.Floor((y - MinY) / _holeCellSize), 0, _holeRows - 1));
    }

    /// <summary>
    /// Plan chord of a vertical face, with the face's Z range.
    /// </summary>
    private readonly record struct Side(Vector2 Start, Vector2 End, double MinZ, double MaxZ)
    {
        public double MinX => Math.Min(Start.X, End.X);
        public double MaxX => Math.Max(Start.X, End.X);
        public double MinY => Math.Min(Start.Y, End.Y);
        public double MaxY => Math.Max(Start.Y, End.Y);
    }

    /// <summary>
    /// Only faces that passed Create's filters; indices into this array are what the grid cells
    /// store.
    /// </summary>
    private readonly SolidFace[] _faces;
    private readonly Side[] _sides;
    /// <summary>
    /// Region grid over all faces' plan bounds; each cell lists the faces whose bounding box
    /// reaches it, and cells no face reaches stay null.
    /// </summary>
    private readonly List<int>[] _cells;
    private readonly double _minX;
    private readonly double _minY;
    private readonly double _cellSize;
    private readonly int _columns;
    private readonly int _rows;

    /// <summary>
    /// Needs at least one face, since the Min and Max calls below throw on an empty list; Create
    /// guarantees that.
    /// </summary>
    private WallPlanRegion(List<SolidFace> faces, List<Side> sides)
    {
        _faces = faces.ToArray();
        _sides = sides.ToArray();

        // Set here because BuildRuns, run at the end of this constructor, reads it through
        // SnapToCorner.
        _corners = [];
        _minX = faces.Min(f => f.MinX);
        _minY = faces.Min(f => f.MinY);
        var width = faces.Max(f => f.MaxX) - _minX;
        var height = faces.Max(f => f.MaxY) - _minY;
        // Cell size is at least 1, else the longer extent over 128. An extent of 300 by 40 gives
        // 2.34375, so 129 columns and 18 rows.
        _cellSize = Math.Max(1.0, Math.Max(width, height) / 128);
        _columns = (int)Math.Floor(width / _cellSize) + 1;
        _rows = (int)Math.Floor(height / _cellSize) + 1;
        _cells = new List<int>[_columns * _rows];
        for (var i = 0; i < _faces.Length; i++)
        {
            var f = _faces[i];
            var (c0, r0) = CellOf(f.MinX, f.MinY);
            var (c1, r1) = CellOf(f.MaxX, f.MaxY);
            for (var r = r0; r <= r1; r++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    (_cells[r * _columns + c] ??= new List<int>()).Add(i);
                }
            }
        }

        // Corners of outlines and holes alike are filed by their snap cell for SnapToCorner.
        foreach (var f in _faces)
        {
            foreach (var corner in f.Outline.Concat(f.Holes.SelectMany(h => h)))
            {
                var key = ((int)Math.Floor(corner.X / SnapCellSize),
                    (int)Math.Floor(corner.Y / SnapCellSize));
                if (!_corners.TryGetValue(key, out var corners))
                    _corners[key] = corners = [];
                corners.Add(corner);
            }
        }

        // Last on purpose: AddEdge probes through Contains, which needs the grid, and snaps
        // through the corner index.
        Runs = BuildRuns();
    }

    /// <summary>
    /// Snap cell to the model corners inside it, duplicates included.
    /// </summary>
    private readonly Dictionary<(int Column, int Row), List<Vector2>> _corners;

    /// <summary>The boundary extracted once, with the faces coming apart along their outlines.</summary>
    public IReadOnlyList<BoundaryRun> Runs { get; }

    /// <summary>
    /// Returns null when no non-vertical face with area remains; vertical faces only feed the
    /// sides. Faces under three vertices are ignored, and holes under three vertices are dropped.
    /// </summary>
    public static WallPlanRegion? Create(IEnumerable<Domain.Model.Face> faces)
    {
        var solids = new List<SolidFace>();
        var sides = new List<Side>();
        foreach (var face in faces)
        {
            if (face.Vertices.Count < 3) continue;
            if (FaceUtils.IsVerticalFace(face, SampleStep))
            {
                if (TryGetSide(face, out var side)) sides.Add(side);
                continue;
            }

            var outline = face.Vertices.Select(v => new Vector2(v.X, v.Y)).ToArray();
            // Absolute area, so rings of either winding are kept.
            if (Math.Abs(SignedArea(outline)) < MinFaceArea) continue;
            var holes = (face.Holes ?? [])
                .Where(h => h.Vertices.Count >= 3)
                .Select(h => h.Vertices.Select(v => new Vector2(v.X, v.Y)).ToArray())
                .ToArray();
            solids.Add(new SolidFace(outline, holes,
                face.Vertices.Min(v => v.Z), face.Vertices.Max(v => v.Z),
                PlaneOf(face.Vertices)));
        }
        return solids.Count == 0 ? null : new WallPlanRegion(solids, sides);
    }

    /// <summary>
    /// Plane through the centroid with the polygon's normal, solved for z. A normal (0,0,1) with
    /// centroid height 3 gives (0, 0, 3).
    /// </summary>
    private static (double A, double B, double C) PlaneOf(List<Vector3> vertices)
    {
        var normal = Geometry3D.ComputePolygonNormal(vertices);
        var origin = Geometry3D.CalculateCentroid(vertices);
        var a = -normal.X / normal.Z;
        var b = -normal.Y / normal.Z;
        return (a, b, origin.Z - a * origin.X - b * origin.Y);
    }

    /// <summary>
    /// Takes the two vertices farthest apart in plan as the chord (a pairwise search over all
    /// vertices). Fails when the chord is shorter than MaxSideBend or any vertex lies more than
    /// MaxSideBend off the chord's line.
    /// </summary>
    private static bool TryGetSide(Domain.Model.Face face, out Side side)
    {
        side = default;
        var vertices = face.Vertices;

        var best = 0.0;
        var i = 0;
        var j = 0;
        for (var a = 0; a < vertices.Count; a++)
        {
            for (var b = a + 1; b < vertices.Count; b++)
            {
                var d = (vertices[a].X - vertices[b].X) * (vertices[a].X - vertices[b].X)
                      + (vertices[a].Y - vertices[b].Y) * (vertices[a].Y - vertices[b].Y);
                // Strict comparison keeps the first pair found on ties.
                if (d <= best) continue;
                best = d;
                i = a;
                j = b;
            }
        }
        var length = Math.Sqrt(best);
        if (length < MaxSideBend) return false;

        var start = new Vector2(vertices[i].X, vertices[i].Y);
        var end = new Vector2(vertices[j].X, vertices[j].Y);
        var ux = (end.X - start.X) / length;
        var uy = (end.Y - start.Y) / length;
        foreach (var v in vertices)
        {
            // Cross product with the unit chord direction is the perpendicular distance of the
            // vertex.
            if (Math.Abs((v.X - start.X) * uy - (v.Y - start.Y) * ux) > MaxSideBend)
                return false;
        }
        side = new Side(start, end, vertices.Min(p => p.Z), vertices.Max(p => p.Z));
        return true;
    }

    /// <summary>
    /// A point is in the region when any candidate face contains it.
    /// </summary>
    public bool Contains(Vector2 point)
    {
        var candidates = CandidatesAt(point);
        if (candidates == null)
            return false;
        foreach (var i in candidates)
        {
            if (_faces[i].Contains(point))
                return true;
        }
        return false;
    }

    /// <summary>The vertical extent of the solids at a point; false when none cover it.</summary>
    public bool TryGetLevels(Vector2 point, out double minZ, out double maxZ)
    {
        // Combines the whole Z ranges of covering faces, not their levels at the point.
        minZ = double.MaxValue;
        maxZ = double.MinValue;
        var candidates = CandidatesAt(point);
        if (candidates == null)
            return false;
        var found = false;
        foreach (var i in candidates)
        {
            var face = _faces[i];
            if (!face.Contains(point))
                continue;
            found = true;
            minZ = Math.Min(minZ, face.MinZ);
            maxZ = Math.Max(maxZ, face.MaxZ);
        }
        return found;
    }

    /// <summary>Highest surface level of solid covering the point.</summary>
    public bool TryGetHeadAt(Vector2 point, out double head)
    {
        // Maximum over covering faces of each face's plane level at the point, clamped to that
        // face's Z range.
        head = double.MinValue;
        var candidates = CandidatesAt(point);
        if (candidates == null)
            return false;
        var found = false;
        foreach (var i in candidates)
        {
            var face = _faces[i];
            if (!face.Contains(point))
                continue;
            found = true;
            head = Math.Max(head, face.LevelAt(point));
        }
        return found;
    }

    /// <summary>Lowest surface level of solid covering the point.</summary>
    public bool TryGetFootAt(Vector2 point, out double foot)
    {
        // Succeeds only when at least two faces cover the point; with one covering face, foot
        // still holds that face's level but the result is false.
        foot = double.MaxValue;
        var candidates = CandidatesAt(point);
        if (candidates == null)
            return false;
        var covering = 0;
        foreach (var i in candidates)
        {
            var face = _faces[i];
            if (!face.Contains(point))
                continue;
            covering++;
            foot = Math.Min(foot, face.LevelAt(point));
        }
        return covering >= 2;
    }

    /// <summary>The ordinates along an edge where it crosses a solid's boundary, in order.</summary>
    public IReadOnlyList<double> EdgeCrossings(Vector2 from, Vector2 to)
    {
        // For each ring edge, t is the fraction along this query and u the fraction along the ring
        // edge. Parallel edges are skipped, so a collinear overlap yields no crossing. For
        // (0,0)–(10,0) against (4,−1)–(4,1): denom 20, t 0.4, u 0.5. Faces are screened by
        // bounding box, not the grid.
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var minX = Math.Min(from.X, to.X);
        var maxX = Math.Max(from.X, to.X);
        var minY = Math.Min(from.Y, to.Y);
        var maxY = Math.Max(from.Y, to.Y);

        var found = new List<double>();

        void Cross(Vector2[] ring)
        {
            for (var j = 0; j < ring.Length; j++)
            {
                var p0 = ring[j];
                var p1 = ring[(j + 1) % ring.Length];
                var ex = p1.X - p0.X;
                var ey = p1.Y - p0.Y;
                var denom = dx * ey - dy * ex;
                if (Math.Abs(denom) < 1e-12)
                    continue;
                var rx = p0.X - from.X;
                var ry = p0.Y - from.Y;
                var t = (rx * ey - ry * ex) / denom;
                var u = (rx * dy - ry * dx) / denom;
                if (u < -CrossingTolerance || u > 1 + CrossingTolerance)
                    continue;
                if (t > CrossingTolerance && t < 1 - CrossingTolerance)
                    found.Add(t);
            }
        }

        foreach (var face in _faces)
        {
            if (face.MaxX < minX || face.MinX > maxX || face.MaxY < minY || face.MinY > maxY)
                continue;
            Cross(face.Outline);
            foreach (var hole in face.Holes)
                Cross(hole);
        }
        // Sorted, then values within CrossingTolerance of the last kept one are collapsed, so an
        // edge shared by two faces gives a single crossing.
        found.Sort();

        var merged = new List<double>();
        foreach (var t in found)
        {
            if (merged.Count == 0 || t - merged[^1] > CrossingTolerance)
                merged.Add(t);
        }
        return merged;
    }

    /// <summary>
    /// Fractions along the side's chord at which IsBoundaryFace probes.
    /// </summary>
    private static readonly double[] BoundaryProbes = [0.1, 0.3, 0.5, 0.7, 0.9];

    /// <summary>
    /// Whether a vertical face lies along the extracted boundary over its whole length.
    /// </summary>
    public bool IsBoundaryFace(Domain.Model.Face face)
    {
        // Non-vertical faces and faces TryGetSide rejects are never boundary faces. Each of the
        // five probe points must be within BoundaryTouch of some run; runs are scanned linearly.
        if (face.Vertices.Count < 3
            || !FaceUtils.IsVerticalFace(face, SampleStep)
            || !TryGetSide(face, out var side))
        {
            return false;
        }

        foreach (var t in BoundaryProbes)
        {
            var point = new Vector2(
                side.Start.X + (side.End.X - side.Start.X) * t,
                side.Start.Y + (side.End.Y - side.Start.Y) * t);
            if (!Runs.Any(run => DistanceToRun(point, run) <= BoundaryTouch))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Distance to the nearest point of the run, with the projection clamped to its ends. A run
    /// shorter than 1e-6 is measured from its start.
    /// </summary>
    private static double DistanceToRun(Vector2 p, BoundaryRun run)
    {
        var dx = run.End.X - run.Start.X;
        var dy = run.End.Y - run.Start.Y;
        var len2 = dx * dx + dy * dy;
        var t = len2 < 1e-12 ? 0 : Math.Clamp(((p.X - run.Start.X) * dx + (p.Y - run.Start.Y) * dy) / len2, 0, 1);
        return Distance(p, new Vector2(run.Start.X + dx * t, run.Start.Y + dy * t));
    }

    /// <summary>Vertical extent of the vertical sides lying along the segment.</summary>
    public bool TryGetSideLevels(Vector2 from, Vector2 to, out double minZ, out double maxZ)
    {
        // A side counts when both its ends lie within tolerance of the segment's infinite line and
        // its projection overlaps the segment by at least MinSideOverlap. For (0,0)–(5,0) and side
        // (4,0.002)–(7,0.001): offsets 0.002 and 0.001, overlap min(7,5) − max(4,0) = 1, so it
        // counts.
        const double tolerance = SameLineOffset;

        minZ = double.MaxValue;
        maxZ = double.MinValue;
        var length = Distance(from, to);
        if (length < MinEdgeLength)
            return false;
        var ux = (to.X - from.X) / length;
        var uy = (to.Y - from.Y) / length;

        var minEdgeX = Math.Min(from.X, to.X) - tolerance;
        var maxEdgeX = Math.Max(from.X, to.X) + tolerance;
        var minEdgeY = Math.Min(from.Y, to.Y) - tolerance;
        var maxEdgeY = Math.Max(from.Y, to.Y) + tolerance;

        var found = false;
        foreach (var side in _sides)
        {
            // Padded box test rejects far sides before any arithmetic.
            if (side.MaxX < minEdgeX || side.MinX > maxEdgeX || side.MaxY < minEdgeY || side.MinY > maxEdgeY)
                continue;
            var a = Math.Abs((side.Start.X - from.X) * uy - (side.Start.Y - from.Y) * ux);
            var b = Math.Abs((side.End.X - from.X) * uy - (side.End.Y - from.Y) * ux);
            if (a > tolerance || b > tolerance)
                continue;
            var p0 = (side.Start.X - from.X) * ux + (side.Start.Y - from.Y) * uy;
            var p1 = (side.End.X - from.X) * ux + (side.End.Y - from.Y) * uy;
            var overlap = Math.Min(Math.Max(p0, p1), length) - Math.Max(Math.Min(p0, p1), 0);
            if (overlap < MinSideOverlap)
                continue;
            found = true;
            minZ = Math.Min(minZ, side.MinZ);
            maxZ = Math.Max(maxZ, side.MaxZ);
        }
        return found;
    }

    /// <summary>
    /// Clamped, so points beyond the far extents fall into edge cells, where the faces still reject
    /// them by their own bounds.
    /// </summary>
    private (int Column, int Row) CellOf(double x, double y) => (
        Math.Clamp((int)Math.Floor((x - _minX) / _cellSize), 0, _columns - 1),
        Math.Clamp((int)Math.Floor((y - _minY) / _cellSize), 0, _rows - 1));

    /// <summary>
    /// Null when the point lies below the grid's minimum corner or no face reaches its cell.
    /// </summary>
    private List<int>? CandidatesAt(Vector2 point)
    {
        if (point.X < _minX || point.Y < _minY)
            return null;
        var (col, row) = CellOf(point.X, point.Y);
        return _cells[row * _columns + col];
    }

    /// <summary>
    /// Every ring edge is traced once, even when two faces share it. The pieces are merged along
    /// shared lines, slivers are dropped, and the result is sorted by its coordinates.
    /// </summary>
    private IReadOnlyList<BoundaryRun> BuildRuns()
    {
        var pieces = new List<BoundaryRun>();
        var seen = new HashSet<(long, long, long, long)>();

        foreach (var face in _faces)
        {
            AddRing(pieces, seen, face.Outline);
            foreach (var hole in face.Holes)
                AddRing(pieces, seen, hole);
        }

        // Equal boundaries from different readings give the same runs in the same order.
        return DropSlivers(MergeCollinear(pieces))
            .OrderBy(r => r.Start.X).ThenBy(r => r.Start.Y)
            .ThenBy(r => r.End.X).ThenBy(r => r.End.Y)
            .ToList();
    }

    /// <summary>
    /// Drops runs lying along a longer run in the same direction: the same face
    /// re-meshed or smoothed along its length.
    /// </summary>
    private static List<BoundaryRun> DropSlivers(List<BoundaryRun> runs)
    {
        // Runs are visited longest first, so a run is only ever tested against kept runs at least
        // as long. The stamp marks kept runs already tested for this run, since one run can sit in
        // several cells.
        var kept = new List<BoundaryRun>();
        var cells = new Dictionary<(int Column, int Row), List<int>>();
        var seen = new int[runs.Count];
        var stamp = 0;
        foreach (var run in runs.OrderByDescending(r => r.Length))
        {
            stamp++;
            var shadowed = false;
            foreach (var cell in CellsOf(run.Start, run.End))
            {
                if (!cells.TryGetValue(cell, out var indices)) continue;
                foreach (var i in indices)
                {
                    if (seen[i] == stamp) continue;
                    seen[i] = stamp;
                    if (!Shadows(kept[i], run)) continue;
                    shadowed = true;
                    break;
                }
                if (shadowed) break;
            }
            if (shadowed) continue;
            AddToCells(cells, run, kept.Count);
            kept.Add(run);
        }
        return kept;
    }

    /// <summary>
    /// True when both runs point the same way within SliverDirection and both ends of run lie
    /// within SliverDistance of longer. Runs bounding solid from opposite sides point opposite
    /// ways, so they never shadow each other.
    /// </summary>
    private static bool Shadows(BoundaryRun longer, BoundaryRun run)
    {
        var lengthLonger = longer.Length;
        var lengthRun = run.Length;
        var cos = ((longer.End.X - longer.Start.X) * (run.End.X - run.Start.X)
                 + (longer.End.Y - longer.Start.Y) * (run.End.Y - run.Start.Y))
                / (lengthLonger * lengthRun);
        return cos > SliverDirection
            && DistanceToRun(run.Start, longer) <= SliverDistance
            && DistanceToRun(run.End, longer) <= SliverDistance;
    }

    /// <summary>
    /// Hash cells for DropSlivers and MergeCollinear. The padding exceeds TouchGap and
    /// SliverDistance, so runs within those distances share a cell.
    /// </summary>
    private const double CellSize = 2.0;
    private const double CellPadding = 0.01;

    /// <summary>
    /// Yields every cell of the run's padded bounding box. (0,0)–(3,1) spans columns −1..1 and rows
    /// −1..0, six cells.
    /// </summary>
    private static IEnumerable<(int Column, int Row)> CellsOf(Vector2 a, Vector2 b)
    {
        var x0 = (int)Math.Floor((Math.Min(a.X, b.X) - CellPadding) / CellSize);
        var x1 = (int)Math.Floor((Math.Max(a.X, b.X) + CellPadding) / CellSize);
        var y0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - CellPadding) / CellSize);
        var y1 = (int)Math.Floor((Math.Max(a.Y, b.Y) + CellPadding) / CellSize);
        for (var x = x0; x <= x1; x++)
        {
            for (var y = y0; y <= y1; y++)
            {
                yield return (x, y);
            }
        }
    }

    /// <summary>
    /// Files the run's index under every cell CellsOf yields for it.
    /// </summary>
    private static void AddToCells(
        Dictionary<(int Column, int Row), List<int>> cells, BoundaryRun run, int index)
    {
        foreach (var cell in CellsOf(run.Start, run.End))
        {
            if (!cells.TryGetValue(cell, out var indices))
                cells[cell] = indices = [];
            indices.Add(index);
        }
    }

    /// <summary>
    /// Walks pairs (k, j) starting with k as the last index, so the closing edge from last to first
    /// corner is included.
    /// </summary>
    private void AddRing(List<BoundaryRun> pieces, HashSet<(long, long, long, long)> seen, Vector2[] ring)
    {
        for (int j = 0, k = ring.Length - 1; j < ring.Length; k = j++)
        {
            var a = ring[k];
            var b = ring[j];
            // An edge shared by two faces is traced once.
            if (!seen.Add(EdgeKey(a, b)))
                continue;
            AddEdge(pieces, a, b);
        }
    }

    // The same two corners in either reading, reversed or not.
    private static (long, long, long, long) EdgeKey(Vector2 a, Vector2 b)
    {
        // Coordinates are rounded to 1e-4, then the smaller point goes first, so A→B and B→A give
        // one key. (1.00004, 2) becomes (10000, 20000).
        var p0 = (Quantize(a.X), Quantize(a.Y));
        var p1 = (Quantize(b.X), Quantize(b.Y));
        return p0.CompareTo(p1) <= 0 ? (p0.Item1, p0.Item2, p1.Item1, p1.Item2)
            : (p1.Item1, p1.Item2, p0.Item1, p0.Item2);
    }

    /// <summary>
    /// Scales by 10,000 and rounds to the nearest integer.
    /// </summary>
    private static long Quantize(double value) => (long)Math.Round(value * 10000);

    /// <summary>
    /// Samples coverage at subdivision midpoints. State bit 1 means solid on the left, bit 2 solid
    /// on the right; 0 and 3 are outside or inside, not boundary. Each block of equal states 1 or 2
    /// becomes a run, its ends found by bisection unless the block reaches an end of the edge.
    /// </summary>
    private void AddEdge(List<BoundaryRun> pieces, Vector2 a, Vector2 b)
    {
        var length = Distance(a, b);
        if (length < MinEdgeLength)
            return;
        var ux = (b.X - a.X) / length;
        var uy = (b.Y - a.Y) / length;

        // Probes one ProbeOffset to each side along the left normal (−uy, ux).
        int StateAt(double t)
        {
            var x = a.X + ux * t * length;
            var y = a.Y + uy * t * length;
            var left = Contains(new Vector2(x - uy * ProbeOffset, y + ux * ProbeOffset));
            var right = Contains(new Vector2(x + uy * ProbeOffset, y - ux * ProbeOffset));
            return (left ? 1 : 0) | (right ? 2 : 0);
        }

        // Bisects to where the state changes between two samples.
        double Cut(double lo, double hi, int stateLo)
        {
            // Keeps StateAt(lo) equal to stateLo while halving. With length 1 and ten
            // subdivisions, the 0.1 bracket takes seven halvings to fall under 0.001.
            while ((hi - lo) * length > CutTolerance)
            {
                var mid = (lo + hi) / 2;
                if (StateAt(mid) == stateLo)
                    lo = mid;
                else
                    hi = mid;
            }
            return SnapToCorner(a, ux, uy, length, (lo + hi) / 2);
        }

        // At least one sample. Length 0.25 gives three samples, at t = 1/6, 1/2 and 5/6.
        var subdivisions = Math.Max(1, (int)Math.Ceiling(length / SampleStep));
        var states = new int[subdivisions];
        for (var j = 0; j < subdivisions; j++)
            states[j] = StateAt((j + 0.5) / subdivisions);

        // Groups consecutive equal states into blocks running from i to end.
        var i = 0;
        while (i < subdivisions)
        {
            var end = i;
            while (end + 1 < subdivisions && states[end + 1] == states[i]) end++;
            if (states[i] is 1 or 2)
            {
                // The start is cut between the previous sample and the block's first, the previous
                // state being the one that holds at lo.
                var lo = i == 0 ? 0 : Cut((i - 0.5) / subdivisions, (i + 0.5) / subdivisions, states[i - 1]);
                // The end is cut between the block's last sample and the next, the block's own
                // state holding at lo.
                var hi = end == subdivisions - 1 ? 1 : Cut((end + 0.5) / subdivisions, (end + 1.5) / subdivisions, states[i]);
                var runStart = new Vector2(a.X + ux * lo * length, a.Y + uy * lo * length);
                var runEnd = new Vector2(a.X + ux * hi * length, a.Y + uy * hi * length);
                if (Distance(runStart, runEnd) >= MinRunLength)
                {
                    // The run keeps the solid on its left;
                    // 1 solid on the left only, 2 solid on the right only.
                    pieces.Add(states[i] == 1
                        ? new BoundaryRun(runStart, runEnd)
                        : new BoundaryRun(runEnd, runStart));
                }
            }
            // Moves to the first sample of the next block.
            i = end + 1;
        }
    }

    /// <summary>
    /// The cut as computed, unless a model corner sits within reach of the edge there,
    /// in which case the walls turn at that corner and every run lands on it.
    /// </summary>
    private double SnapToCorner(Vector2 a, double ux, double uy, double length, double t)
    {
        // Only corners within SameLineOffset of the edge's line are considered. Among them it
        // takes the one nearest the cut along the edge, if nearer than SnapRadius, and clamps it
        // to the edge's range.
        var x = a.X + ux * t * length;
        var y = a.Y + uy * t * length;
        var cellX = (int)Math.Floor(x / SnapCellSize);
        var cellY = (int)Math.Floor(y / SnapCellSize);

        var best = t;
        var bestOffset = SnapRadius;
        for (var dX = -1; dX <= 1; dX++)
        {
            for (var dY = -1; dY <= 1; dY++)
            {
                if (!_corners.TryGetValue((cellX + dX, cellY + dY), out var corners))
                    continue;
                foreach (var c in corners)
                {
                    var along = (c.X - a.X) * ux + (c.Y - a.Y) * uy;
                    var aside = Math.Abs((c.X - a.X) * uy - (c.Y - a.Y) * ux);
                    var offset = Math.Abs(along / length - t) * length;
                    if (aside > SameLineOffset || offset >= bestOffset)
                        continue;
                    bestOffset = offset;
                    best = Math.Clamp(along / length, 0, 1);
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Groups pieces with union-find over pairs sharing a cell and passing SameLine. Because
    /// grouping chains, pieces that never meet directly can join through a third. Each group
    /// becomes one run along its longest piece.
    /// </summary>
    private static List<BoundaryRun> MergeCollinear(List<BoundaryRun> pieces)
    {
        var parent = Enumerable.Range(0, pieces.Count).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each step points the node at its grandparent.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        var cells = new Dictionary<(int Column, int Row), List<int>>();
        for (var i = 0; i < pieces.Count; i++)
            AddToCells(cells, pieces[i], i);

        // Holds the last i that tested each j, so a pair found in several cells is tested once.
        var visited = new int[pieces.Count];
        Array.Fill(visited, -1);
        for (var i = 0; i < pieces.Count; i++)
        {
            foreach (var cell in CellsOf(pieces[i].Start, pieces[i].End))
            {
                // Present because pieces[i] was filed under these same cells.
                foreach (var j in cells[cell])
                {
                    // Only against later pieces, each pair checked once.
                    if (j <= i || visited[j] == i)
                        continue;
                    visited[j] = i;
                    if (SameLine(pieces[i], pieces[j]))
                        parent[Find(j)] = Find(i);
                }
            }
        }

        // Every element is visited once, grouped by root.
        var groups = Enumerable.Range(0, pieces.Count)
            .GroupBy(Find);
        var merged = new List<BoundaryRun>();
        foreach (var group in groups)
        {
            var group_pieces = group.Select(i => pieces[i]).ToList();
            // The merged run takes the longest piece's direction and line.
            var reference = group_pieces.MaxBy(r => r.Length);
            var length = reference.Length;
            var ux = (reference.End.X - reference.Start.X) / length;
            var uy = (reference.End.Y - reference.Start.Y) / length;

            // Everything along the longest run of the group, so the projections are related.
            double Along(Vector2 p) => (p.X - reference.Start.X) * ux + (p.Y - reference.Start.Y) * uy;

            // The span may start before or end past the reference. With reference (0,0)–(2,0) and
            // piece (1.999,0.001)–(3,0.001), from is 0 and to is 3, giving (0,0)–(3,0).
            var from = group_pieces.Min(r => Math.Min(Along(r.Start), Along(r.End)));
            var to = group_pieces.Max(r => Math.Max(Along(r.Start), Along(r.End)));
            merged.Add(new BoundaryRun(
                new Vector2(reference.Start.X + ux * from, reference.Start.Y + uy * from),
                new Vector2(reference.Start.X + ux * to, reference.Start.Y + uy * to)));
        }

        return merged;
    }

    /// <summary>
    /// Requires matching direction, parallel within SameLineDirection, both ends of b within
    /// SameLineOffset of a's line, and b's projection overlapping [0, lengthA] or within TouchGap
    /// of it.
    /// </summary>
    private static bool SameLine(BoundaryRun a, BoundaryRun b)
    {
        var lengthA = a.Length;
        var lengthB = b.Length;
        var aux = (a.End.X - a.Start.X) / lengthA;
        var auy = (a.End.Y - a.Start.Y) / lengthA;
        var bux = (b.End.X - b.Start.X) / lengthB;
        var buy = (b.End.Y - b.Start.Y) / lengthB;

        // Same direction only, never reversed.
        if (aux * bux + auy * buy <= 0)
            return false;
        if (Math.Abs(aux * buy - auy * bux) > SameLineDirection)
            return false;

        var offsetA = Math.Abs((b.Start.X - a.Start.X) * auy - (b.Start.Y - a.Start.Y) * aux);
        var offsetB = Math.Abs((b.End.X - a.Start.X) * auy - (b.End.Y - a.Start.Y) * aux);
        if (offsetA > SameLineOffset || offsetB > SameLineOffset)
            return false;

        var along0 = (b.Start.X - a.Start.X) * aux + (b.Start.Y - a.Start.Y) * auy;
        var along1 = (b.End.X - a.Start.X) * aux + (b.End.Y - a.Start.Y) * auy;
        return Math.Min(along0, along1) <= lengthA + TouchGap
            && Math.Max(along0, along1) >= -TouchGap;
    }

    /// <summary>
    /// Plain Euclidean distance in plan.
    /// </summary>
    private static double Distance(Vector2 a, Vector2 b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise rings. A unit square in counter-clockwise
    /// order gives 1.
    /// </summary>
    private static double SignedArea(Vector2[] ring)
    {
        var area = 0.0;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            area += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
        }
        return area / 2;
    }

    /// <summary>
    /// Even-odd count of ring edges crossed by a ray toward +X. The half-open Y test counts a
    /// vertex on the ray once, and ensures the two Y values differ before dividing.
    /// </summary>
    private static bool PointInRing(Vector2 p, Vector2[] ring)
    {
        var inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
