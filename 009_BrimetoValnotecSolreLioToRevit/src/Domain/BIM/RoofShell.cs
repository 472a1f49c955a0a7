/*
 * Checks the topology of a set of polygon faces, groups faces into connected bodies, and closes an
 * open roof sheet into a solid. Each pass welds nearby corners through VertexWelder, so edges are
 * keyed by vertex indices. Faces that share an edge are joined with a union-find over a parent
 * list. Analyze counts edge kinds and components and measures volume and unclosed area; Bodies
 * reuses the same joining to split the faces into groups. CloseSheet turns faces upward, adds a
 * lowered reversed copy and side walls on the open edges, then runs Analyze on the result to
 * accept or reject it.
 */
using System.Globalization;

using Tekla.Common.Geometry;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Topology checks on a set of faces, grouping of faces into bodies, and the closing of
/// an open roof sheet into a solid.
/// </summary>
internal static class RoofShell
{
    /// <summary>
    /// Two vertices within this of one another are one vertex to this shell.
    /// </summary>
    public const double WeldTolerance = 0.002;

    // A face whose normal has a vertical part below this share of its length is within
    // about 5 degrees of vertical.
    private const double MinUpward = 0.087;

    /// <summary>
    /// Faces with fewer than 3 corners or a vector area below 1e-6 are only counted as degenerate.
    /// Every other face gets one index that is shared by vectorAreas and parent, so the union-find
    /// entries stay in step with the kept faces.
    /// </summary>
    public static RoofShellFacts Analyze(IReadOnlyList<Face> worldFaces)
    {
        // A fresh welder per call means vertex indices, and so edge keys, are only comparable
        // within this call.
        var welder = new VertexWelder(WeldTolerance);
        int degenerate = 0;

        var vectorAreas = new List<(Vector3 Centroid, Vector3 Area)>();
        // directedCount is keyed in loop order, while faceOfEdge puts the smaller index first so
        // both directions of an edge share one key. faceOfEdge remembers the first face that used
        // the edge, and any later face on that edge is unioned with it.
        var directedCount = new Dictionary<(int, int), int>();
        var faceOfEdge = new Dictionary<(int, int), int>();
        var parent = new List<int>();

        void CountLoop(IReadOnlyList<Vector3> loop, int faceIndex)
        {
            List<int> corners = [.. loop.Select(welder.Add)];
            for (int index = 0; index < corners.Count; index++)
            {
                int from = corners[index];
                int to = corners[(index + 1) % corners.Count];
                // Two corners welded into one index, for example 0.001 apart, give a zero-length
                // edge that is skipped rather than counted.
                if (from == to)
                {
                    continue;
                }

                directedCount[(from, to)] = directedCount.GetValueOrDefault((from, to)) + 1;

                var key = from < to ? (from, to) : (to, from);
                if (faceOfEdge.TryGetValue(key, out int other))
                {
                    Union(parent, faceIndex, other);
                }
                else
                {
                    faceOfEdge[key] = faceIndex;
                }
            }
        }

        foreach (Face face in worldFaces)
        {
            Vector3 area = RoofFaceMath.VectorArea(face);
            if (face.Vertices.Count < 3 || RoofFaceMath.Length(area) < 1e-6)
            {
                degenerate++;
                continue;
            }

            int faceIndex = vectorAreas.Count;
            // For a flat face, any point of its plane gives the same dot product with the vector
            // area in SignedVolume, so the first vertex serves as the face's point.
            vectorAreas.Add((face.Vertices[0], area));
            parent.Add(faceIndex);

            // Holes are counted wound opposite to the outer loop; a hole given the same
            // way round as the outer loop is reversed first.
            CountLoop(face.Vertices, faceIndex);

            Vector3 outerArea = RoofFaceMath.VectorArea(face.Vertices);
            foreach (FaceHole hole in face.Holes)
            {
                // A positive dot product means the hole and the outer loop wind the same way.
                bool sameWay = RoofFaceMath.Dot(RoofFaceMath.VectorArea(hole.Vertices), outerArea) > 0;
                IReadOnlyList<Vector3> loop = sameWay
                    ? [.. Enumerable.Reverse(hole.Vertices)]
                    : hole.Vertices;

                CountLoop(loop, faceIndex);
            }
        }

        int boundary = 0;
        int nonManifold = 0;
        int inconsistent = 0;
        // An edge used once is a boundary, and more than two uses is non-manifold. Two uses that
        // are not one each way, such as 2 forwards and 0 backwards, mean the two faces are wound
        // against each other. Every key had at least one directed use, so a total of 0 cannot
        // occur.
        foreach ((int from, int to) in faceOfEdge.Keys)
        {
            int forwards = directedCount.GetValueOrDefault((from, to));
            int backwards = directedCount.GetValueOrDefault((to, from));
            int total = forwards + backwards;

            if (total == 1)
            {
                boundary++;
            }
            else if (total > 2)
            {
                nonManifold++;
            }
            else if (forwards != 1 || backwards != 1)
            {
                inconsistent++;
            }
        }

        // Components are the distinct roots among the kept faces; Find also shortens the paths
        // while doing this.
        int components = Enumerable.Range(0, vectorAreas.Count).Select(i => Find(parent, i)).Distinct().Count();
        double volume = SignedVolume(vectorAreas);
        double residual = AreaResidual(vectorAreas);
        double total_area = vectorAreas.Sum(face => RoofFaceMath.Length(face.Area));

        return new RoofShellFacts(
            vectorAreas.Count, degenerate, boundary, nonManifold, inconsistent,
            components, volume, residual, total_area);
    }

    /// <summary>
    /// Groups the faces into bodies, each face kept whole: one body per set of faces
    /// joined through edges they share.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Face>> Bodies(IReadOnlyList<Face> faces)
    {
        // This follows the same joining as Analyze but needs no direction counts, so hole winding
        // does not matter here.
        var welder = new VertexWelder(WeldTolerance);
        var kept = new List<Face>();
        var parent = new List<int>();
        var faceOfEdge = new Dictionary<(int, int), int>();

        void Join(IReadOnlyList<Vector3> loop, int faceIndex)
        {
            List<int> corners = [.. loop.Select(welder.Add)];
            for (int index = 0; index < corners.Count; index++)
            {
                int from = corners[index];
                int to = corners[(index + 1) % corners.Count];
                if (from == to)
                {
                    continue;
                }

                var key = from < to ? (from, to) : (to, from);
                if (faceOfEdge.TryGetValue(key, out int other))
                {
                    Union(parent, faceIndex, other);
                }
                else
                {
                    faceOfEdge[key] = faceIndex;
                }
            }
        }

        foreach (Face face in faces)
        {
            // Degenerate faces appear in no body at all.
            if (face.Vertices.Count < 3 || RoofFaceMath.Length(RoofFaceMath.VectorArea(face)) < 1e-6)
            {
                continue;
            }

            int faceIndex = kept.Count;
            kept.Add(face);
            parent.Add(faceIndex);
            Join(face.Vertices, faceIndex);

            foreach (FaceHole hole in face.Holes)
            {
                Join(hole.Vertices, faceIndex);
            }
        }

        var bodies = new List<List<Face>>();
        var bodyOf = new Dictionary<int, int>();
        // Bodies are numbered in the order their first face is met, and faces keep input order
        // within a body. For faces A, B and C where A and C share an edge, the result is [A, C],
        // [B].
        for (int index = 0; index < kept.Count; index++)
        {
            int root = Find(parent, index);
            if (!bodyOf.TryGetValue(root, out int body))
            {
                body = bodies.Count;
                bodyOf[root] = body;
                bodies.Add([]);
            }

            bodies[body].Add(kept[index]);
        }

        return bodies;
    }

    /// <summary>
    /// This is the divergence-theorem sum of (point − reference)·area over faces, divided by 3. It
    /// is positive when the normals point outward. For a closed shell the reference cancels,
    /// because the areas sum to zero. For example, a unit cube taking its centre as reference gives
    /// 0.5 per face, 3 in total, and a volume of 1.
    /// </summary>
    private static double SignedVolume(IReadOnlyList<(Vector3 Centroid, Vector3 Area)> faces)
    {
        if (faces.Count == 0)
        {
            return 0.0;
        }

        var centre = new Vector3(
            faces.Average(face => face.Centroid.X),
            faces.Average(face => face.Centroid.Y),
            faces.Average(face => face.Centroid.Z));

        return faces.Sum(face => RoofFaceMath.Dot(face.Centroid - centre, face.Area)) / 3.0;
    }

    /// <summary>
    /// The vector areas of a closed surface sum to zero, so the length of the sum measures how much
    /// is left open. A unit cube missing its top gives 1.
    /// </summary>
    private static double AreaResidual(IReadOnlyList<(Vector3 Centroid, Vector3 Area)> faces) =>
        RoofFaceMath.Length(new Vector3(
            faces.Sum(face => face.Area.X),
            faces.Sum(face => face.Area.Y),
            faces.Sum(face => face.Area.Z)));

    /// <summary>
    /// Path halving: each step points a node at its grandparent, so later lookups are shorter.
    /// </summary>
    private static int Find(List<int> parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }

        return i;
    }

    /// <summary>
    /// The root of a is hung under the root of b, with no rank or size kept.
    /// </summary>
    private static void Union(List<int> parent, int a, int b)
    {
        int rootA = Find(parent, a);
        int rootB = Find(parent, b);
        if (rootA != rootB)
        {
            parent[rootA] = rootB;
        }
    }

    /// <summary>
    /// Sweeps an open sheet of faces down by the roof's thickness and closes its sides,
    /// giving the faces of the solid, or null with the reason when the sheet cannot be
    /// closed into one.
    /// </summary>
    public static IReadOnlyList<Face>? CloseSheet(IReadOnlyList<Face> faces, double thickness, out string reason)
    {
        // Stays empty when a solid is returned.
        reason = string.Empty;

        if (faces.Count == 0 || thickness <= 0.0)
        {
            reason = faces.Count == 0 ? "there are no faces" : "the thickness is not positive";
            return null;
        }

        var kept = new List<Face>(faces.Count);
        double measured = 0.0;
        double times_area = 0.0;

        foreach (Face face in faces)
        {
            Vector3 area = RoofFaceMath.VectorArea(face.Vertices);
            double magnitude = RoofFaceMath.Length(area);

            if (face.Vertices.Count < 3 || magnitude < 1e-6)
            {
                continue;
            }

            // For example, a face whose normal has a vertical part of 0.05 of its length is
            // rejected here, and the whole sheet with it.
            if (Math.Abs(area.Z) < MinUpward * magnitude)
            {
                reason = "a face is within 5 degrees of vertical, so it is not a roof surface";
                return null;
            }

            // Outward means up: each face is turned to face up, and each hole the other way.
            List<FaceHole> holes = [.. face.Holes
                .Where(hole => hole.Vertices.Count >= 3)
                .Select(hole => new FaceHole(
                    RoofFaceMath.VectorArea(hole.Vertices).Z > 0 ? [.. Enumerable.Reverse(hole.Vertices)] : [.. hole.Vertices]))];

            // The with expression keeps the face's other properties and replaces only the loops.
            Face up = face with
            {
                Vertices = area.Z > 0 ? [.. face.Vertices] : [.. Enumerable.Reverse(face.Vertices)],
                Holes = holes
            };

            // measured sums area magnitudes and times_area sums their upward parts, so their ratio
            // is the area-weighted mean vertical share of the normals. For example, areas 2 and 1
            // with shares 1 and 0.5 give 2.5 / 3 ≈ 0.833.
            Vector3 upward = RoofFaceMath.VectorArea(up);
            measured += RoofFaceMath.Length(upward);
            times_area += upward.Z;
            kept.Add(up);
        }

        if (kept.Count == 0)
        {
            reason = "no face has any area";
            return null;
        }

        double height = times_area / measured;
        // The negated test also rejects a NaN height. Worked through, a thickness of 0.5 at height
        // 0.833 gives a drop of 0.6.
        if (!(height >= MinUpward))
        {
            reason = "the faces have no area facing up";
            return null;
        }

        // The vertical drop that gives the thickness measured square to the faces, by
        // their area-weighted mean slope.
        double drop = thickness / height;

        // Each edge keeps its original corner positions A and B, so the walls use the exact
        // coordinates rather than the welded ones.
        var welder = new VertexWelder(WeldTolerance);
        var edges = new List<(int From, int To, Vector3 A, Vector3 B)>();
        var uses = new Dictionary<(int, int), int>();

        foreach (Face face in kept)
        {
            foreach (IReadOnlyList<Vector3> loop in Loops(face))
            {
                List<int> corners = [.. loop.Select(welder.Add)];
                for (int index = 0; index < loop.Count; index++)
                {
                    int from = corners[index];
                    int to = corners[(index + 1) % loop.Count];

                    if (from == to)
                    {
                        continue;
                    }

                    edges.Add((from, to, loop[index], loop[(index + 1) % loop.Count]));
                    uses[(from, to)] = uses.GetValueOrDefault((from, to)) + 1;
                }
            }
        }

        // With all faces turned up and holes reversed, neighbouring faces walk a shared edge in
        // opposite directions. The same direction twice therefore means two faces lie over each
        // other.
        int overlapping = uses.Count(pair => pair.Value > 1);
        if (overlapping > 0)
        {
            reason = $"{overlapping} edge(s) are used by two faces in the same direction, so the faces overlap or fold over";
            return null;
        }

        // An edge whose reverse is never used lies on the sheet's rim, either its outer edge or
        // the edge of a hole; these get the side walls.
        List<(int From, int To, Vector3 A, Vector3 B)> open = [.. edges.Where(edge => !uses.ContainsKey((edge.To, edge.From)))];
        if (open.Count == 0)
        {
            reason = "every edge is shared by two faces, so the faces are not an open sheet";
            return null;
        }

        var sealedFaces = new List<Face>(kept.Count * 2 + open.Count);
        sealedFaces.AddRange(kept);
        // Each lowered copy is reversed, so the copies face down and walk every edge against the
        // sheet above.
        sealedFaces.AddRange(kept.Select(face => Lowered(face, drop)));

        foreach ((int _, int _, Vector3 a, Vector3 b) in open)
        {
            // The wall a, a below, b below, b walks its top edge b→a, against the sheet's a→b. Its
            // bottom edge runs from a below to b below, against the lowered copy, so every wall
            // edge pairs up. The two trailing properties are left null.
            sealedFaces.Add(new Face([a, Down(a, drop), Down(b, drop), b], [], null, null));
        }

        // The finished faces must pass the same checks as any input, with a positive volume
        // confirming that outward means outward.
        RoofShellFacts sealed_ = Analyze(sealedFaces);
        if (!sealed_.IsSealed || sealed_.SignedVolume <= 0.0)
        {
            reason = "the sheet and its lowered copy do not close into a solid (" +
                sealed_.AreaResidual.ToString("0.###", CultureInfo.InvariantCulture) + " square feet unclosed)";
            return null;
        }

        return sealedFaces;
    }

    /// <summary>
    /// Yields the outer loop first, then each hole.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Vector3>> Loops(Face face)
    {
        yield return face.Vertices;
        foreach (FaceHole hole in face.Holes)
        {
            yield return hole.Vertices;
        }
    }

    // The same loop walked the other way round, so it gives the lowered copy of a face
    // the opposite normal to the sheet's and its boundary the opposite direction.
    private static Face Lowered(Face face, double drop) =>
        new([.. Enumerable.Reverse(face.Vertices).Select(v => Down(v, drop))],
            [.. face.Holes.Select(hole => new FaceHole([.. Enumerable.Reverse(hole.Vertices).Select(v => Down(v, drop))]))],
            null,
            null);

    private static Vector3 Down(Vector3 point, double drop) =>
        new Vector3(point.X, point.Y, point.Z - drop);

    /// <summary>
    /// Merges points within the tolerance of one another into one index, looking them up
    /// in a grid of cells the size of the tolerance.
    /// </summary>
    internal sealed class VertexWelder
    {
        private readonly double _tolerance;
        /// <summary>
        /// Maps each grid cell to the points stored in it, with their indices.
        /// </summary>
        private readonly Dictionary<(long X, long Y, long Z), List<(int Index, Vector3 Point)>> _cells;
        /// <summary>
        /// Points in index order; an index returned by Add is a position in this list.
        /// </summary>
        private readonly List<Vector3> _points;

        public VertexWelder(double tolerance)
        {
            _tolerance = tolerance;
            _cells = [];
            _points = [];
        }

        public IReadOnlyList<Vector3> Points => _points;

        /// <summary>
        /// Since a cell is as wide as the tolerance, any point within tolerance lies in one of the
        /// 27 cells around this one. The first match found is returned, which need not be the
        /// nearest, and -1 means none.
        /// </summary>
        public int Find(Vector3 point)
        {
            (long x, long y, long z) = CellOf(point);

            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (!_cells.TryGetValue((x + dx, y + dy, z + dz), out var bucket))
                        {
                            continue;
                        }

                        foreach ((int index, Vector3 other) in bucket)
                        {
                            if (RoofFaceMath.Length(point - other) <= _tolerance)
                            {
                                return index;
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The first point of a group stays its representative, so groups do not chain. With points
        /// at 0, 0.0015 and 0.003, the second joins the first, but the third is 0.003 from it and
        /// gets a new index.
        /// </summary>
        public int Add(Vector3 point)
        {
            int existing = Find(point);
            if (existing >= 0)
            {
                return existing;
            }

            (long x, long y, long z) = CellOf(point);
            if (!_cells.TryGetValue((x, y, z), out var bucket))
            {
                _cells[(x, y, z)] = bucket = [];
            }

            bucket.Add((_points.Count, point));
            _points.Add(point);
            return _points.Count - 1;
        }

        /// <summary>
        /// For example, X = 0.005 with tolerance 0.002 falls in cell 2, and negative values floor
        /// downward.
        /// </summary>
        private (long X, long Y, long Z) CellOf(Vector3 point) =>
            ((long)Math.Floor(point.X / _tolerance), (long)Math.Floor(point.Y / _tolerance), (long)Math.Floor(point.Z / _tolerance));
    }
}
