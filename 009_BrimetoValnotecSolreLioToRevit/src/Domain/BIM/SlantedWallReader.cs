using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Reads the faces of a converter body that leans into a slanted wall: one tilted slab, a
    /// leaning curved wall, or a reason why the body cannot be written as a wall.
    /// </summary>
    public static class SlantedWallReader
    {
        /// <summary>The cosine of one degree; two unit normals farther apart are two faces that are not parallel.</summary>
        private readonly static double _parallelCosine = System.Math.Cos(System.Math.PI / 180);

        /// <summary>A turn that leaves the faces as they are.</summary>
        public static readonly FaceTurn NoTurn = faces => faces;

        private const string Tapered = "its two faces lean by different angles (tapered)";
        private const string Warped = "its lean changes along its length (warped)";
        private const string Twisted = "its top is turned against its base (twisted)";
        private const string InwardPastCentre = "it leans inward past its centre";
        private const string CurvedWithOpenings = "a curved wall that leans and has openings";
        private const string NoFlatBottom = "a curved wall that leans has no flat bottom at its lowest level";
        private const string NoFlatTop = "a curved wall that leans has no flat top at its highest level";

        /// <summary>
        /// Reads a converter body that may be inclined. <see cref="SlantedWallReading.None"/> when
        /// no face leans, otherwise the slab, the curved wall, or the reason it is unsupported.
        /// </summary>
        public static SlantedWallReading Read(IReadOnlyList<Face> solidFaces)
        {
            if (!AnyFaceLeans(solidFaces)) return SlantedWallReading.None;

            List<List<Face>> bodies = FaceUtils.GroupConnectedFacesForWalls([.. solidFaces]);
            // Zero groups read as no lean. One group is read directly. Several groups are judged
            // together.
            return bodies.Count > 1 ? ReadBodies(bodies) : bodies.Count == 1 ? ReadGroup(bodies[0]) : SlantedWallReading.None;
        }

        /// <summary>
        /// Reads several connected bodies: refused when the largest one leans or when the leaning
        /// bodies make up a sizeable share of the whole area.
        /// </summary>
        private static SlantedWallReading ReadBodies(List<List<Face>> groups)
        {
            List<(SlantedWallReading Reading, double Area)> slabs = [.. groups.Select(group => (Reading: ReadGroup(group), Area: AreaOf(group)))];

            List<(SlantedWallReading Reading, double Area)> leaning = [.. slabs.Where(body => body.Reading.Kind != SlantKind.None)];
            if (leaning.Count == 0) return SlantedWallReading.None;

            (SlantedWallReading Reading, double Area) kept = slabs.MaxBy(body => body.Area);
            double allSlabs = slabs.Sum(body => body.Area);

            // The body set is refused when the largest body leans, or when leaning bodies hold 30%
            // or more of the total area. For example, upright 10 and leaning 3 gives 3/13 ≈ 0.23,
            // which is not refused.
            return kept.Reading.Kind != SlantKind.None || leaning.Sum(body => body.Area) / allSlabs >= 0.3
                ? Unsupported("several bodies and at least one leans")
                : SlantedWallReading.None;
        }

        /// <summary>
        /// Extracts the wall segments of a body through the given extraction, turning the faces
        /// and the segments to the reading's lean.
        /// </summary>
        public static List<WallSegment> Extract(SlantedWallReading reading, Func<FaceTurn, List<WallSegment>> extract)
        {
            if (reading.Kind == SlantKind.Curved)
            {
                List<Face> band = [.. reading.Band];
                // A curved wall swaps any non-empty face list for its upright band, and an empty
                // list passes through unchanged. Each extracted segment is then laid back to the
                // lean.
                return [.. extract(faces => faces.Count == 0 ? faces : band).Select(segment => Slanted(reading, segment))];
            }

            if (reading.Kind != SlantKind.Slab) return extract(NoTurn);

            SlantedWallFrame frame = new(reading);
            // Faces are turned upright before extraction, and each segment is turned back to the
            // lean afterwards, so extraction only ever sees an upright slab.
            return [.. extract(faces => [.. faces.Select(face => frame.Upright(face))]).Select(segment => frame.Back(segment))];
        }

        /// <summary>The tolerance for pairing holes on the two faces of a wall, wider the more a slab leans.</summary>
        public static double HolePairingTolerance(SlantedWallReading reading)
        {
            if (reading.Kind != SlantKind.Slab) return 0.1;

            // The tolerance grows with the sine of the lean and is capped below 1. For example,
            // 30° gives 0.1 + 0.5 = 0.6, while 70° would give about 1.04 and is held at 0.99.
            return System.Math.Min(0.1 + System.Math.Sin(reading.AngleDegrees * System.Math.PI / 180), 0.99);
        }

        /// <summary>
        /// The reason the reading or its extracted segments cannot be written as a wall;
        /// <see langword="null"/> when they can.
        /// </summary>
        public static string Refusal(SlantedWallReading reading, IReadOnlyList<WallSegment> segments)
        {
            if (reading.Kind == SlantKind.Unsupported) return reading.Reason;

            if (reading.Kind == SlantKind.Curved) return LeansPastItsCentre(segments) ? InwardPastCentre : null;

            if (reading.Kind != SlantKind.Slab) return null;

            foreach (WallSegment segment in segments)
            {
                // Arcs are not checked against the run direction.
                if (segment.IsArc) continue;

                double dx = segment.End.X - segment.Start.X;
                double dy = segment.End.Y - segment.Start.Y;
                double length = System.Math.Sqrt(dx * dx + dy * dy);
                // Segments of almost zero length in plan have no direction to check.
                if (length <= 1E-9) continue;

                // A straight piece more than one degree off the run direction is refused. The
                // absolute value lets a piece run either way along the wall.
                if (System.Math.Abs(dx * reading.RunDirection.X + dy * reading.RunDirection.Y) / length < _parallelCosine)
                    return "a piece of it runs up the slope instead of along the wall";
            }

            return null;
        }

        private static SlantedWallReading Unsupported(string reason)
            => new(SlantKind.Unsupported, reason, 0, default, default, default, 0, 0, 0, null, null);

        /// <summary>
        /// A lean counts only from 4° to 85°, inclusive. Below 4° a face is taken as upright, and
        /// above 85° as level.
        /// </summary>
        private static bool Leans(double lean) => lean >= 4 && lean <= 85;

        private static bool AnyFaceLeans(IReadOnlyList<Face> faces)
        {
            foreach (Face face in faces)
                if (face.Vertices.Count >= 3 && Leans(WallLean.LeanDegrees(Geometry3D.ComputePolygonNormal(face.Vertices))))
                    return true;

            return false;
        }

        /// <summary>
        /// The polygon normal's length is twice the face area, hence the halving. Faces with fewer
        /// than three corners add nothing.
        /// </summary>
        private static double AreaOf(List<Face> faces)
            => faces.Where(face => face.Vertices.Count >= 3).Sum(face => Geometry3D.ComputePolygonNormal(face.Vertices).Length / 2);

        /// <summary>
        /// Reads one connected body: a slab between two parallel planes, an open slab with one
        /// leaning face, or a curved wall.
        /// </summary>
        private static SlantedWallReading ReadGroup(List<Face> group)
        {
            // A body whose faces average under one square unit is not read as a slanted wall.
            if (AreaOf(group) / group.Count < 1) return SlantedWallReading.None;

            List<Plane> planes = ClusterByPlane(group);
            if (planes.Count == 0) return SlantedWallReading.None;

            // Sides are the planes that are not level, largest first. Later steps rely on this
            // order to take the two dominant planes.
            List<Plane> sides = [.. planes.Where(plane => WallLean.LeanDegrees(plane.Normal) <= 85).OrderByDescending(plane => plane.Area)];
            double area = sides.Sum(plane => plane.Area);
            if (area <= 0) return SlantedWallReading.None;

            // Too little of the side area leans for the body to be a slanted wall.
            if (sides.Sum(plane => Leans(WallLean.LeanDegrees(plane.Normal)) ? plane.Area : 0) / area < 0.3) return SlantedWallReading.None;

            (double baseZ, double topZ) = ZRange(group);

            // With one plane, both faces of the slab are that plane, so the thickness comes out as
            // zero.
            if (planes.Count == 1) return BuildSlab(group, sides[0], sides[0], baseZ, topZ);

            // No two planes dominate the sides: the body may be curved.
            if (sides.Count >= 2 && (sides[0].Area + sides[1].Area) / area < 0.25) return NotASlab(group, sides, baseZ, topZ);

            // This is tried before the two-plane test, so a slab whose back is split into several
            // faces is still read.
            SlantedWallReading open = ReadOpenSlab(group, sides, baseZ, topZ);
            if (open is not null) return open;
            if (sides.Count == 1) return SlantedWallReading.None;

            Plane first = sides[0];
            Plane second = sides[1];
            double angleA = WallLean.LeanDegrees(first.Normal);
            double angleB = WallLean.LeanDegrees(second.Normal);

            // Both of the two main faces are upright, so the body does not lean.
            if (angleA < 4 & angleB < 4) return SlantedWallReading.None;

            // The two main planes are more than one degree apart. A mix of leaning and upright is
            // refused; otherwise the body may still be curved.
            if (System.Math.Abs(RoofFaceMath.Dot(first.Normal, second.Normal)) < _parallelCosine)
            {
                return Leans(angleA) != Leans(angleB)
                    ? Unsupported("one face leans and the other does not (battered or tapered)") : NotASlab(group, sides, baseZ, topZ);
            }

            // The mean lean of the two faces is under 4°, so the body does not lean.
            if ((angleA + angleB) / 2 < 4) return SlantedWallReading.None;

            // Two parallel planes closer than 0.01 are the same plane, so there is no thickness
            // between them.
            if (System.Math.Abs(RoofFaceMath.Dot(second.Point - first.Point, first.Normal)) < 0.01) return Unsupported("its faces are not two parallel planes");

            // Every corner must lie on one of the two faces.
            foreach (Face face in group)
                foreach (Vector3 vertex in AllVertices(face))
                    if (DistanceToPlane(vertex, first) > 0.01 & DistanceToPlane(vertex, second) > 0.01)
                        return Unsupported("its corners are not on two parallel faces (twisted or warped)");

            // The slab is read here, but it is kept only if its end faces stay vertical.
            SlantedWallReading reading = BuildSlab(group, first, second, baseZ, topZ);

            return EndFacesStayVertical(group, first, second, reading)
                ? reading : Unsupported("it also leans along its length");
        }

        /// <summary>
        /// Reads a body whose sides are not two parallel planes: a curved wall when its leaning
        /// faces point in at least three directions, otherwise refused.
        /// </summary>
        private static SlantedWallReading NotASlab(List<Face> group, List<Plane> sides, double baseZ, double topZ)
        {
            // Fewer than three leaning directions cannot make a curve, within one degree and with
            // opposite normals counted once.
            if (LeaningDirections(sides) < 3) return Unsupported("its faces are not two parallel planes");

            return ReadCurved(group, baseZ, topZ);
        }

        /// <summary>
        /// Reads a leaning curved wall, and refuses where that curve cannot be written.
        /// </summary>
        /// <returns>The curved reading with its band and leaning faces; otherwise the report's reason.</returns>
        private static SlantedWallReading ReadCurved(List<Face> group, double baseZ, double topZ)
        {
            List<Side> sides = [];
            int stacked = 0;

            foreach (Face face in group.Where(face => face.Vertices.Count >= 3))
            {
                Vector3 normal = Geometry3D.ComputePolygonNormal(face.Vertices);
                // This is twice the face area; it is halved when the side is stored.
                double area = normal.Length;
                // Degenerate faces with almost no area are skipped.
                if (area < 1E-9) continue;

                Vector3 direction = Unit(normal);
                double angle = WallLean.LeanDegrees(direction);

                if (angle <= 85)
                {
                    sides.Add(new Side(face, direction, area / 2, angle));
                }
                else if (!IsFlatAt(face, baseZ) & !IsFlatAt(face, topZ))
                {
                    // A horizontal face between the bottom and the top.
                    stacked++;
                }
            }

            if (stacked > 0 || sides.Any(side => side.Face.Holes.Count > 0)) return Unsupported(CurvedWithOpenings);

            List<Side> leaning = [.. sides.Where(side => Leans(side.Angle))];
            // Lean angles within one degree of each other chain into one cluster.
            List<(double Low, double High)> clusters = LeanClusters([.. leaning.Select(side => side.Angle)]);
            double square = sides.Where(side => side.Angle < 4).Sum(side => side.Area);
            // A cluster spanning more than 2°, or more than two clusters, means the lean changes
            // along the wall.
            if (clusters.Any(cluster => cluster.High - cluster.Low > 2) || clusters.Count > 2) return Unsupported(Warped);

            // Two lean clusters, or upright faces holding more than a quarter of the side area,
            // mean the faces lean differently.
            if (clusters.Count == 2 || square / sides.Sum(side => side.Area) > 0.25) return Unsupported(Tapered);

            List<Face> bottoms = [.. group.Where(face => IsFlatAt(face, baseZ))];

            if (bottoms.Count == 0) return Unsupported(NoFlatBottom);
            if (!group.Any(face => IsFlatAt(face, topZ))) return Unsupported(NoFlatTop);

            // The band is built from the base outline only, so the top must match it for the band
            // to stand for the wall.
            List<Face> band = BuildBand(bottoms, baseZ, topZ);
            List<Face> tops = [.. group.Where(face => IsFlatAt(face, topZ))];
            List<(Vector3 A, Vector3 B)> edges = [.. BoundaryEdges(bottoms), .. BoundaryEdges(tops)];

            // Every outline edge at the base and top must lie in some side's plane, within 0.01.
            if (!EdgesLieOnFaces(edges, sides)) return Unsupported(Twisted);
            if (!AdjacentFacesLeanTogether(leaning)) return Unsupported(Twisted);
            // Leans must show on both sides of the footprint. A wall leaning entirely one way is
            // refused here.
            if (!LeansFromBothSides(leaning, bottoms, baseZ)) return Unsupported(Tapered);

            // This is the area-weighted mean lean. For example, 10° over area 2 and 12° over area
            // 1 gives 32/3 ≈ 10.7°.
            double angleDegrees = leaning.Sum(side => side.Angle * side.Area) / leaning.Sum(side => side.Area);

            return new SlantedWallReading(SlantKind.Curved, null, angleDegrees, default, default, default, baseZ, topZ, 0,
                band, [.. leaning.Select(side => side.Face)]);
        }

        /// <summary>
        /// Groups lean angles that follow each other within one degree.
        /// </summary>
        private static List<(double Low, double High)> LeanClusters(IEnumerable<double> angles)
        {
            List<(double Low, double High)> clusters = [];

            // Angles are sorted, so each is compared only with the top of the last cluster. For
            // example, 5, 5.8 and 6.6 form one cluster spanning 1.6°, while 5 and 6.5 form two.
            foreach (double angle in angles.OrderBy(angle => angle))
                if (clusters.Count > 0 && angle - clusters[^1].High <= 1)
                    clusters[^1] = (clusters[^1].Low, angle);
                else
                    clusters.Add((angle, angle));

            return clusters;
        }

        private static bool IsFlatAt(Face face, double z) => face.Vertices.Count >= 3 && face.Vertices.All(vertex => System.Math.Abs(vertex.Z - z) <= 0.01);

        /// <summary>
        /// Points are keyed in plan, rounded to 0.0001, and height is ignored. Corners stacked over
        /// each other therefore share a key.
        /// </summary>
        private static (long, long) Key(Vector3 point) => ((long)System.Math.Round(point.X * 10000), (long)System.Math.Round(point.Y * 10000));

        /// <summary>
        /// Builds the upright band of a curved wall: its bottom faces at the base and the top,
        /// and one vertical face over each outline edge of the bottom.
        /// </summary>
        private static List<Face> BuildBand(List<Face> bottoms, double baseZ, double topZ)
        {
            static Vector3 At(Vector3 point, double z) => new(point.X, point.Y, z);

            List<Face> band = [];

            foreach (Face bottom in bottoms)
            {
                band.Add(Lifted(bottom, baseZ));
                band.Add(Lifted(bottom, topZ));
            }

            foreach ((Vector3 a, Vector3 b) in BoundaryEdges(bottoms))
                band.Add(new Face([At(a, baseZ), At(b, baseZ), At(b, topZ), At(a, topZ)], [], null, null));

            return band;
        }

        /// <summary>
        /// The edges of a level that its pieces do not share with each other - the level's outline.
        /// </summary>
        private static List<(Vector3, Vector3)> BoundaryEdges(List<Face> faces)
        {
            Dictionary<((long, long), (long, long)), (Vector3, Vector3, int)> count = [];

            foreach (Face face in faces)
            {
                List<List<Vector3>> rings = [face.Vertices, .. face.Holes.Select(hole => hole.Vertices)];

                foreach (List<Vector3> ring in rings)
                    for (int i = 0; i < ring.Count; i++)
                    {
                        Vector3 a = ring[i];
                        Vector3 b = ring[(i + 1) % ring.Count];
                        ((long, long) from, (long, long) to) = Key(a).CompareTo(Key(b)) <= 0 ? (Key(a), Key(b)) : (Key(b), Key(a));
                        // The first seen endpoints are kept, and the count grows on each repeat.
                        count[(from, to)] = count.TryGetValue((from, to), out (Vector3 A, Vector3 B, int N) edge) ? (edge.A, edge.B, edge.N + 1) : (a, b, 1);
                    }
            }

            // An edge seen once is on the outline, and shared edges drop out. Edges whose two ends
            // meet in plan are dropped.
            return [.. count.Values.Where(edge => edge.Item3 == 1 && Key(edge.Item1) != Key(edge.Item2)).Select(edge => (edge.Item1, edge.Item2))];
        }

        /// <summary>
        /// The same face, with its vertices and holes moved to the given height.
        /// </summary>
        private static Face Lifted(Face face, double z)
            => face with
            {
                Vertices = [.. face.Vertices.Select(vertex => new Vector3(vertex.X, vertex.Y, z))],
                Holes = [.. face.Holes.Select(hole => new FaceHole([.. hole.Vertices.Select(vertex => new Vector3(vertex.X, vertex.Y, z))]))],
            };

        /// <summary>
        /// Whether every edge lies in the plane of one of the sides.
        /// </summary>
        private static bool EdgesLieOnFaces(List<(Vector3 A, Vector3 B)> edges, List<Side> sides)
        {
            foreach ((Vector3 a, Vector3 b) in edges)
            {
                // The side's plane is anchored at its first corner. Both ends of the edge must be
                // within 0.01 of it.
                if (!sides.Any(side => System.Math.Abs(RoofFaceMath.Dot(a - side.Face.Vertices[0], side.Normal)) <= 0.01
                                       && System.Math.Abs(RoofFaceMath.Dot(b - side.Face.Vertices[0], side.Normal)) <= 0.01))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The horizontal direction in which a face leans as it rises.
        /// </summary>
        private static Vector3 LeanOf(Face face)
        {
            Vector3 normal = Geometry3D.ComputePolygonNormal(face.Vertices);
            // Callers pass only faces that lean 4° to 85°, so the horizontal part of the normal is
            // not zero.
            double horizontal = System.Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
            Vector3 outward = new(normal.X / horizontal, normal.Y / horizontal, 0);

            Vector3 centre = new(face.Vertices.Average(v => v.X), face.Vertices.Average(v => v.Y), face.Vertices.Average(v => v.Z));
            double bet = 0;
            // Height above the centre is weighed by the outward offset. A positive sum means the
            // face's higher points lie outward, so it leans outward.
            foreach (Vector3 vertex in face.Vertices) bet += (vertex.Z - centre.Z) * RoofFaceMath.Dot(vertex - centre, outward);

            return bet >= 0 ? outward : new Vector3(-outward.X, -outward.Y, 0);
        }

        /// <summary>
        /// Whether leaning faces that share an edge lean the same way.
        /// </summary>
        private static bool AdjacentFacesLeanTogether(List<Side> leaning)
        {
            Dictionary<((long, long) From, (long, long) To), Vector3> direction = [];

            foreach (Side side in leaning)
            {
                Vector3 bet = LeanOf(side.Face);
                List<Vector3> vertices = side.Face.Vertices;

                for (int i = 0; i < vertices.Count; i++)
                {
                    ((long, long) from, (long, long) to) = Key(vertices[i]).CompareTo(Key(vertices[(i + 1) % vertices.Count])) <= 0
                                                           ? (Key(vertices[i]), Key(vertices[(i + 1) % vertices.Count]))
                                                           : (Key(vertices[(i + 1) % vertices.Count]), Key(vertices[i]));

                    // Two faces on one plan edge whose leans point more than slightly against each
                    // other (dot < -0.1) make a twist.
                    if (direction.TryGetValue((from, to), out Vector3 other) && RoofFaceMath.Dot(bet, other) < -0.1) return false;
                    direction[(from, to)] = bet;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether the leaning faces lean both over the wall's footprint and away from it, each
        /// side carrying at least a tenth of the other's area.
        /// </summary>
        private static bool LeansFromBothSides(List<Side> leaning, List<Face> bottoms, double baseZ)
        {
            double over = 0;
            double away = 0;

            List<(List<Vector2> Outline, List<List<Vector2>> Holes)> footprints = bottoms
                .Select(face => (face.Vertices.Select(vertex => new Vector2(vertex.X, vertex.Y)).ToList(),
                                 face.Holes.Select(hole => hole.Vertices.Select(vertex => new Vector2(vertex.X, vertex.Y)).ToList()).ToList()))
                .ToList();

            foreach (Side side in leaning)
            {
                List<Vector3> foot = [.. side.Face.Vertices.Where(vertex => System.Math.Abs(vertex.Z - baseZ) <= 0.01)];
                // Faces touching the base at fewer than two corners have no base edge and count on
                // neither side.
                if (foot.Count < 2) continue;

                Vector3 from = foot[0];
                Vector3 to = foot[0];
                double longest = 0;

                foreach (Vector3 p in foot)
                    foreach (Vector3 q in foot)
                    {
                        double length = (p - q).Length;
                        if (length > longest)
                        {
                            longest = length;
                            from = p;
                            to = q;
                        }
                    }

                Vector3 lean = LeanOf(side.Face);
                // A point 0.02 beside the middle of the face's longest base edge, in the direction
                // of lean, tells whether it leans over the footprint.
                Vector2 beside = new((from.X + to.X) / 2 + lean.X * 0.02, (from.Y + to.Y) / 2 + lean.Y * 0.02);

                if (footprints.Any(footprint => Geometry2D.IsPointInPolygon(beside, footprint.Outline) && !Geometry2D.IsPointInAnyHole(beside, footprint.Holes)))
                    over += side.Area;
                else
                    away += side.Area;
            }

            // With no base edges, this passes. Otherwise the smaller side must hold at least a
            // tenth of the larger; for example, 9 against 1 passes.
            return over + away <= 0 || System.Math.Min(over, away) >= 0.1 * System.Math.Max(over, away);
        }

        /// <summary>
        /// A curved wall's segment laid at the reading's base and height, thinned to its lean,
        /// and slanted the way the nearest leaning face leans.
        /// </summary>
        private static WallSegment Slanted(SlantedWallReading reading, WallSegment segment)
        {
            Vector3 Flat(Vector3 point) => new(point.X, point.Y, reading.BaseZ);

            // Only the plan position of the middle is used, so its height does not matter.
            Vector3 middle = segment.ArcMidPoint ?? new Vector3((segment.Start.X + segment.End.X) / 2, (segment.Start.Y + segment.End.Y) / 2, 0);

            return segment with
            {
                Start = Flat(segment.Start),
                End = Flat(segment.End),
                ArcMidPoint = segment.ArcMidPoint is Vector3 arcMid ? Flat(arcMid) : null,
                Thickness = segment.Thickness * System.Math.Cos(reading.AngleDegrees * System.Math.PI / 180),
                LevelOffset = reading.BaseZ,
                Height = reading.TopZ - reading.BaseZ,
                HeadSamples = null,
                FootSamples = null,
                HeadOrFootNotLevel = false,
                Holes = null,
                DoorHoles = null,
                Slant = new WallSlant(reading.AngleDegrees, NearestLean(reading.LeaningFaces, middle)),
            };
        }

        /// <summary>The lean of the face nearest to the point in plan.</summary>
        private static Vector3 NearestLean(IReadOnlyList<Face> faces, Vector3 point)
        {
            // The list of faces must not be empty.
            Face nearest = faces[0];
            double best = double.MaxValue;

            foreach (Face face in faces)
            {
                double distance = PlanDistance(face, point);
                if (distance < best)
                {
                    best = distance;
                    nearest = face;
                }
            }

            return LeanOf(nearest);
        }

        /// <summary>
        /// The distance in plan from a point to the outline of a face.
        /// </summary>
        private static double PlanDistance(Face face, Vector3 point)
        {
            List<Vector3> points = face.Vertices;
            Vector2 at = new(point.X, point.Y);
            double best = double.MaxValue;

            for (int i = 0; i < points.Count; i++)
            {
                (Vector3 from, Vector3 to) = (points[i], points[(i + 1) % points.Count]);
                best = System.Math.Min(best, Geometry2D.DistanceToSegment(at, new Vector2(from.X, from.Y), new Vector2(to.X, to.Y)));
            }

            return best;
        }

        /// <summary>Whether an arc leaning towards its centre reaches past that centre at its top.</summary>
        private static bool LeansPastItsCentre(IReadOnlyList<WallSegment> segments)
        {
            foreach (WallSegment segment in segments)
            {
                // Only arcs that lean towards their centre.
                if (segment.ArcMidPoint is not Vector3 mid
                    || segment.Slant is not WallSlant slant
                    || !ArcMath.TryGetArc(new Vector2(segment.Start.X, segment.Start.Y), new Vector2(mid.X, mid.Y), new Vector2(segment.End.X, segment.End.Y), out Vector2 centre, out double radius, out _, out _)
                    || (centre.X - mid.X) * slant.LeanDirection.X + (centre.Y - mid.Y) * slant.LeanDirection.Y <= 0)
                    continue;

                double lean = slant.AngleDegrees * System.Math.PI / 180;
                // This is half of the thickness measured level, which widens as the lean grows.
                double throughBow = segment.Thickness / System.Math.Cos(lean) / 2;

                // The top shifts by height times the tangent of the lean. For example, radius 2,
                // thickness 0.2, height 3 and a 20° lean leaves about 2 − 0.11 − 1.09 ≈ 0.8, so
                // the arc is not refused.
                if (radius - throughBow - segment.Height * System.Math.Tan(lean) <= 0) return true;
            }

            return false;
        }

        /// <summary>The number of distinct plan directions, within one degree, of the leaning sides.</summary>
        private static int LeaningDirections(List<Plane> sides)
        {
            List<double> directions = [];

            foreach (Plane plane in sides.Where(plane => Leans(WallLean.LeanDegrees(plane.Normal))))
            {
                double degrees = System.Math.Atan2(plane.Normal.Y, plane.Normal.X) * 180 / System.Math.PI;
                // Directions are folded into 0–180°, so opposite normals count as one direction.
                degrees = (degrees % 180 + 180) % 180;

                // The gap is measured round the fold, so 179.5° and 0.3° are 0.8° apart.
                if (!directions.Any(known => System.Math.Min(System.Math.Abs(known - degrees), 180 - System.Math.Abs(known - degrees)) <= 1))
                    directions.Add(degrees);
            }

            return directions.Count;
        }

        /// <summary>
        /// Reads a slab whose one leaning face has every other corner of the body on one parallel
        /// plane behind it; <see langword="null"/> when the body is not such a slab.
        /// </summary>
        private static SlantedWallReading ReadOpenSlab(List<Face> group, List<Plane> sides, double baseZ, double topZ)
        {
            // Sides are ordered by area, so this is the largest leaning plane.
            Plane front = sides.FirstOrDefault(plane => Leans(WallLean.LeanDegrees(plane.Normal)));
            if (front is null) return null;

            double nearest = double.MaxValue;
            double farthest = double.MinValue;

            // The offsets of every corner off the front face.
            foreach (Face face in group)
                foreach (Vector3 vertex in AllVertices(face))
                {
                    double offTheFace = RoofFaceMath.Dot(vertex - front.Point, front.Normal);
                    // Corners on the front face itself are left out.
                    if (System.Math.Abs(offTheFace) <= 0.01) continue;
                    nearest = System.Math.Min(nearest, offTheFace);
                    farthest = System.Math.Max(farthest, offTheFace);
                }

            // With no corner off the front, or corners spread more than 0.01 apart, the body is
            // not a slab with a single back plane.
            if (nearest > farthest || farthest - nearest > 0.01) return null;

            // The back plane sits at the mean offset, which lies within 0.01 of every back corner.
            Plane back = new(front.Normal, front.Point + front.Normal * ((nearest + farthest) / 2), 0);
            // Faces are matched by identity, so equal-looking faces stay separate.
            HashSet<Face> taken = new(front.Faces, ReferenceEqualityComparer.Instance);

            foreach (Face face in group)
            {
                if (taken.Contains(face)) continue;
                if (!face.Vertices.All(vertex => DistanceToPlane(vertex, back) <= 0.01)) continue;

                back.Faces.Add(face);
            }

            SlantedWallReading slab = BuildSlab(group, front, back, baseZ, topZ);
            return EndFacesStayVertical(group, front, back, slab) ? slab : Unsupported("it also leans along its length");
        }

        /// <summary>
        /// Groups the faces of a body by the plane they lie in, summing each plane's area.
        /// </summary>
        private static List<Plane> ClusterByPlane(List<Face> group)
        {
            List<Plane> planes = [];

            foreach (Face face in group)
            {
                if (face.Vertices.Count < 3) continue;

                Vector3 normal = Geometry3D.ComputePolygonNormal(face.Vertices);
                double area = normal.Length;
                if (area < 1E-9) continue;

                Vector3 unitNormal = Unit(normal);
                // A face joins the first plane it lies on. Each plane stays anchored at the first
                // corner of its first face.
                Plane plane = planes.FirstOrDefault(p => IsOnPlane(face, unitNormal, p));
                if (plane is null)
                {
                    plane = new Plane(unitNormal, face.Vertices[0], 0);
                    planes.Add(plane);
                }

                plane.Area += area / 2;
                plane.Faces.Add(face);
            }

            return planes;
        }

        /// <summary>
        /// Whether a face lies in a plane - parallel, and every vertex on it.
        /// </summary>
        private static bool IsOnPlane(Face face, Vector3 unitNormal, Plane plane)
        {
            if (System.Math.Abs(RoofFaceMath.Dot(unitNormal, plane.Normal)) < _parallelCosine) return false;
            return face.Vertices.All(vertex => DistanceToPlane(vertex, plane) <= 0.01);
        }

        /// <summary>
        /// Builds the slab reading between two parallel planes: its lean, the directions, the
        /// start of its centre line at the base and its thickness.
        /// </summary>
        private static SlantedWallReading BuildSlab(List<Face> group, Plane a, Plane b, double baseZ, double topZ)
        {
            Vector3 normalA = a.Normal;
            // This is the level direction along the face. A level normal would have no such
            // direction, but sides lean at most 85°.
            Vector3 groundRun = Unit(RoofFaceMath.Cross(normalA, new Vector3(0, 0, 1)));
            Vector3 runDirection = Unit(RoofFaceMath.Cross(normalA, groundRun));
            // The run direction lies up the slope within the face and always points upward.
            if (runDirection.Z < 0) runDirection *= -1;

            // The lean is measured from vertical.
            double angleDegrees = System.Math.Acos(System.Math.Min(1, runDirection.Z)) * 180 / System.Math.PI;
            Vector3 leanDirection = Unit(new Vector3(runDirection.X, runDirection.Y, 0));

            // The centre of the body, moved onto the plane midway between the two faces and
            // followed down the lean to the base.
            double gap = RoofFaceMath.Dot(b.Point - a.Point, normalA);
            Vector3 between = a.Point + normalA * (gap / 2);

            Vector3 sum = new(0, 0, 0);
            int count = 0;
            foreach (Face face in group)
                foreach (Vector3 vertex in face.Vertices)
                {
                    sum += vertex;
                    count++;
                }

            // Only outer corners are averaged; hole corners are left out.
            Vector3 centre = sum * (1.0 / count);
            Vector3 mid = centre - normalA * RoofFaceMath.Dot(centre - between, normalA);
            // The centre point is followed along the slope down to the base height. The run
            // direction's positive Z keeps this division finite.
            Vector3 start = mid + runDirection * ((baseZ - mid.Z) / runDirection.Z);

            return new SlantedWallReading(SlantKind.Slab, null, angleDegrees, leanDirection, groundRun, start, baseZ, topZ, System.Math.Abs(gap), null, null);
        }

        /// <summary>
        /// Whether the faces across the slab's ends stay vertical.
        /// </summary>
        /// <returns>False when an end face that reaches farther along the lean than along the
        /// run is itself leaning.</returns>
        private static bool EndFacesStayVertical(List<Face> group, Plane a, Plane b, SlantedWallReading slab)
        {
            HashSet<Face> lateral = new(a.Faces.Concat(b.Faces), ReferenceEqualityComparer.Instance);
            Vector3 runDirection = slab.RunDirection;
            Vector3 normalA = a.Normal;
            double angle = slab.AngleDegrees * System.Math.PI / 180;
            // This unit axis tilts from vertical by the slab's lean, towards its lean direction.
            Vector3 tilted = Unit(new Vector3(slab.LeanDirection.X * System.Math.Sin(angle), slab.LeanDirection.Y * System.Math.Sin(angle), System.Math.Cos(angle)));

            foreach (Face face in group)
            {
                if (lateral.Contains(face) || face.Vertices.Count < 3) continue;

                Vector3 normal = Geometry3D.ComputePolygonNormal(face.Vertices);
                if (normal.Length < 1E-9) continue;

                Vector3 unit = Unit(normal);
                double alongRun = Extent(face, runDirection);
                double alongLean = Extent(face, tilted);
                // The face points more along the run than across the slab or along the tilted
                // axis, so it is an end face.
                bool faces = System.Math.Abs(RoofFaceMath.Dot(unit, runDirection)) >= System.Math.Abs(RoofFaceMath.Dot(unit, tilted))
                             && System.Math.Abs(RoofFaceMath.Dot(unit, runDirection)) >= System.Math.Abs(RoofFaceMath.Dot(unit, normalA));

                // The non-short-circuit & has both sides evaluated. An end face taller along the
                // lean than it is wide, and leaning 4° or more, leans along the length.
                if (alongLean > alongRun & faces && WallLean.LeanDegrees(unit) >= 4) return false;
            }

            return true;
        }

        private static double Extent(Face face, Vector3 direction)
        {
            double nearest = double.MaxValue;
            double farthest = double.MinValue;

            foreach (Vector3 vertex in face.Vertices)
            {
                double offset = RoofFaceMath.Dot(vertex, direction);
                nearest = System.Math.Min(nearest, offset);
                farthest = System.Math.Max(farthest, offset);
            }

            return farthest - nearest;
        }

        private static (double BaseZ, double TopZ) ZRange(List<Face> group)
        {
            // A body with no corners returns a base above its top.
            double baseZ = double.MaxValue;
            double topZ = double.MinValue;

            foreach (Face face in group)
                foreach (Vector3 vertex in AllVertices(face))
                {
                    baseZ = System.Math.Min(baseZ, vertex.Z);
                    topZ = System.Math.Max(topZ, vertex.Z);
                }

            return (baseZ, topZ);
        }

        private static IEnumerable<Vector3> AllVertices(Face face)
            => face.Vertices.Concat(face.Holes.SelectMany(hole => hole.Vertices));

        private static Vector3 Unit(Vector3 vector) => vector * (1.0 / vector.Length);

        private static double DistanceToPlane(Vector3 point, Plane plane)
            => System.Math.Abs(RoofFaceMath.Dot(point - plane.Point, plane.Normal));

        private sealed class Plane
        {
            public Plane(Vector3 normal, Vector3 point, double area)
            {
                Normal = normal;
                Point = point;
                Area = area;
            }

            public Vector3 Normal { get; }

            public Vector3 Point { get; }

            public double Area { get; set; }

            public List<Face> Faces { get; } = [];
        }

        private sealed record Side(Face Face, Vector3 Normal, double Area, double Angle);
    }
}
