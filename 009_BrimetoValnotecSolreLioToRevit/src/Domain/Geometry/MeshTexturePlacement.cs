/*
 * Turns a list of mapped mesh faces into texture placements, one per region, each either a
 * placement or a rejection reason. Plan first computes a unit normal for each face and indexes
 * faces by the quantized edges they share. Faces with a mapping and a normal are grouped into
 * patches, and patches are merged across soft edges with a union-find to form regions. Each region
 * is projected along the thinnest axis of its bounding box. Its face UVs are aligned to whole
 * repeats, and an affine fit is reduced to a size, an offset, an angle and a mirror flag.
 * ImageRepeats applies such a placement to projected coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry
{
    /// <summary>
    /// Plans UV placement for imported mesh texture drawings.
    ///
    /// ValnoTec texture UV belongs to a face; Revit owns its projection.  This planner therefore
    /// places soft-edge smoothing groups as whole regions, keeps sharp edges as
    /// patch boundaries, groups patches by texture mapping, then
    /// fits every region independently through the union of its face corners.
    /// </summary>
    public static partial class MeshTexturePlacement
    {
        /// <summary>
        /// Largest allowed distance, in image repeats, between a fitted sample and its aligned face
        /// UV.
        /// </summary>
        public const double Tolerance = 0.002;
        public const double ExactDeviation = 0.0001;
        private const double TieRatio = 0.001;
        /// <summary>
        /// A normal component along the projection axis below this means the face is nearly edge-on
        /// to the projection plane.
        /// </summary>
        private const double CollapseCosine = 0.01;
        private const double MinimumSizeFeet = 0.01;
        private const double SoftEdgeDegrees = 20;
        private const double GroupingTolerance = 0.001;
        /// <summary>
        /// IsSoft treats a normal cosine at or above this as coplanar rather than soft.
        /// </summary>
        private const double CoplanarCosine = 0.999999;
        private const double CoplanarDistanceFeet = 0.0001;
        /// <summary>
        /// Grid step, in feet, onto which EdgeKey snaps corner coordinates.
        /// </summary>
        private const double EdgeKeyFeet = 0.00001;
        private const double OffsetQuantumFeet = 0.00001;
        private const double AngleQuantumDegrees = 0.0001;
        private const double DegenerateRatio = 1e-12;
        /// <summary>
        /// About 0.9397: normals closer than 20 degrees can form a soft edge.
        /// </summary>
        private static readonly double SoftEdgeCosine = Math.Cos(SoftEdgeDegrees * Math.PI / 180);

        /// <summary>
        /// Picks the axis with the smallest extent, or null when the box is empty or the two
        /// smallest extents are too close to choose between.
        /// </summary>
        internal static MeshProjectionAxis? ProjectionAxis(Vector3 extents)
        {
            var ranked = new[]
            {
                (MeshProjectionAxis.X, extents.X),
                (MeshProjectionAxis.Y, extents.Y),
                (MeshProjectionAxis.Z, extents.Z)
            }.OrderBy(entry => entry.Item2).ToArray();
            // Extents (10, 0.5, 0.5005) tie because 0.0005 is less than 0.001 × 10 and return
            // null. Extents (10, 0, 4) return X.
            if (ranked[2].Item2 <= 0
                || ranked[1].Item2 - ranked[0].Item2 < TieRatio * ranked[2].Item2)
                return null;
            return ranked[0].Item1;
        }

        /// <summary>
        /// Drops the projection axis and keeps the other two offsets from the box minimum in cyclic
        /// order, so X gives (Y, Z) and Y gives (Z, X).
        /// </summary>
        internal static Vector2 BaseCoordinates(
            MeshProjectionAxis axis,
            Vector3 boxMin,
            Vector3 point)
        {
            var relative = point - boxMin;
            return axis switch
            {
                MeshProjectionAxis.X => new Vector2(relative.Y, relative.Z),
                MeshProjectionAxis.Y => new Vector2(relative.Z, relative.X),
                _ => new Vector2(relative.X, relative.Y),
            };
        }

        /// <summary>
        /// Subtracts the placement offset, rotates counterclockwise by the angle and divides by the
        /// repeat size. For example, base (3, 1), offset (1, 1), angle 0 and size 2 × 2 give (1,
        /// 0).
        /// </summary>
        internal static Vector2 ImageRepeats(
            Vector2 baseCoordinates,
            TextureSize size,
            TextureTransform transform)
        {
            var radians = transform.AngleDegrees * Math.PI / 180;
            var x = baseCoordinates.X - transform.OffsetXFeet;
            var y = baseCoordinates.Y - transform.OffsetYFeet;
            var rotatedX = x * Math.Cos(radians) - y * Math.Sin(radians);
            var rotatedY = x * Math.Sin(radians) + y * Math.Cos(radians);
            return new Vector2(rotatedX / size.WidthFeet, rotatedY / size.HeightFeet);
        }

        /// <summary>
        /// Normals and the edge index are built once and shared by grouping, region merging and
        /// every region fit.
        /// </summary>
        public static IReadOnlyList<MeshTexturePatch> Plan(IReadOnlyList<MeshTextureFace> faces)
        {
            var normals = faces.Select(UnitNormal).ToList();
            var edges = EdgeFaces(faces);
            return SmoothRegions(Group(faces, normals), normals, edges)
                .Select(region => PlanRegion(region, faces, normals, edges))
                .ToList();
        }

        private static MeshTexturePatch PlanRegion(
            Region region,
            IReadOnlyList<MeshTextureFace> faces,
            IReadOnlyList<Vector3?> normals,
            Dictionary<(EdgeKey, EdgeKey), List<int>> edges)
        {
            MeshTexturePatch Unplaceable(MeshTexturePatchRejection reason) =>
                new(region.Faces, null, reason, region.Smooth);

            // A soft edge to an unmapped face means the smoothing region continues beyond what can
            // be textured, so the region is not placed.
            if (region.SoftEdgeToUnmappedFace)
                return Unplaceable(MeshTexturePatchRejection.SoftEdge);

            var points = region.Faces
                .SelectMany(index => Points(faces[index]))
                .ToList();
            var min = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            var max = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            // The bounding box of all region corners, including hole corners, chooses the single
            // projection axis for the whole region.
            if (ProjectionAxis(max - min) is not { } axis)
                return Unplaceable(MeshTexturePatchRejection.Tie);

            // The null-forgiving access holds because Group admits only faces with a normal.
            if (region.Faces.Any(index => Math.Abs(normals[index]!.Value[(int)axis]) < CollapseCosine))
                return Unplaceable(MeshTexturePatchRejection.Collapsed);

            var shifts = RepeatShifts(region, faces, edges);
            var samples = new List<(double U, double V, double Visible, double Drawing)>();
            foreach (var index in region.Faces)
            {
                var face = faces[index];
                var shift = shifts[index];
                foreach (var point in Points(face))
                {
                    var baseUv = BaseCoordinates(axis, min, point);
                    var uv = face.Mapping!.UvAt(point);
                    // Each sample pairs projected base coordinates with the face UV moved by its
                    // whole-repeat shift, so all faces describe one continuous image.
                    samples.Add((baseUv.X, baseUv.Y, uv.X + shift.U, uv.Y + shift.V));
                }
            }

            // A missing fit is reported as collapsed.
            if (TextureMappingFitter.SolveAffine(samples) is not (var p11, var p12, var p21, var p22))
                return Unplaceable(MeshTexturePatchRejection.Collapsed);

            var determinant = p11 * p22 - p12 * p21;
            // A negative determinant means a mirrored mapping. Negating the first row and flipping
            // the first target to 1 − Visible keeps the equations consistent and makes the
            // determinant positive, and the mirror flag records this.
            if (determinant < 0)
            {
                p11 = -p11;
                p12 = -p12;
                samples = samples.Select(sample => (sample.U, sample.V, 1 - sample.Visible, sample.Drawing)).ToList();
            }
            // Row lengths give repeats per foot along each image direction.
            var x = Math.Sqrt(p11 * p11 + p12 * p12);
            var y = Math.Sqrt(p21 * p21 + p22 * p22);
            if (x <= DegenerateRatio || y <= DegenerateRatio)
                return Unplaceable(MeshTexturePatchRejection.Collapsed);

            // For an unsheared scaled rotation, the first row points at the rotation angle and the
            // second row points 90 degrees further. Averaging the two as unit vectors gives one
            // rotation that absorbs small shear.
            var firstAngle = Math.Atan2(p12, p11);
            var secondAngle = Math.Atan2(p22, p21) - Math.PI / 2;
            var rotation = Math.Atan2(Math.Sin(firstAngle) + Math.Sin(secondAngle), Math.Cos(firstAngle) + Math.Cos(secondAngle));
            // The rebuilt matrix has the measured scales and the shared rotation but no shear. For
            // this fixed matrix, the mean residual is the least-squares constant term.
            var s11 = x * Math.Cos(rotation);
            var s12 = x * Math.Sin(rotation);
            var s21 = -y * Math.Sin(rotation);
            var s22 = y * Math.Cos(rotation);
            var c1 = samples.Average(sample => sample.Visible - s11 * sample.U - s12 * sample.V);
            var c2 = samples.Average(sample => sample.Drawing - s21 * sample.U - s22 * sample.V);
            // Worst-case Euclidean error over all samples in repeat units, so a single bad corner
            // rejects the region.
            var residual = samples.Max(sample =>
                Math.Sqrt(Square(s11 * sample.U + s12 * sample.V + c1 - sample.Visible)
                    + Square(s21 * sample.U + s22 * sample.V + c2 - sample.Drawing)));
            if (residual > Tolerance)
                return Unplaceable(region.Smooth
                    ? MeshTexturePatchRejection.SmoothVerification
                    : MeshTexturePatchRejection.UvDeviation);

            // Repeats per foot invert to feet per repeat. For example, x = 0.5 gives a width of 2
            // feet.
            var size = new TextureSize(1 / x, 1 / y);
            if (size.WidthFeet < MinimumSizeFeet || size.HeightFeet < MinimumSizeFeet)
                return Unplaceable(MeshTexturePatchRejection.TooSmall);

            // Revit's visible transform uses column-vector V' = Rot(g V + f).  Our solved forward
            // map is V_image = S V + c, so negate the angle before recovering g/f.
            var angle = -rotation;
            // Offsets are wrapped into one repeat. With width 2 and c1 = 0.75, -1.5 reduces to
            // 0.5.
            var offset = (Reduce(-size.WidthFeet * c1, size.WidthFeet), Reduce(-size.HeightFeet * c2, size.HeightFeet));
            // Rotates the wrapped offset by -angle, that is, by the solved rotation, into the
            // visible frame before quantizing.
            var visibleOffset = (
                offset.Item1 * Math.Cos(angle) + offset.Item2 * Math.Sin(angle),
                -offset.Item1 * Math.Sin(angle) + offset.Item2 * Math.Cos(angle));
            var transform = new TextureTransform(
                Quantize(visibleOffset.Item1, OffsetQuantumFeet),
                Quantize(visibleOffset.Item2, OffsetQuantumFeet),
                NormalizedDegrees(angle));
            // The first region face's mapping supplies the reference size recorded alongside the
            // fitted placement.
            var size0 = TextureFrames.SizeOf(faces[region.Faces[0]].Mapping!);
            return new MeshTexturePatch(
                region.Faces,
                new MeshTexturePatchPlacement(size, transform, determinant < 0, size0, residual),
                null,
                region.Smooth);
        }

        /// <summary>
        /// Traverses the spatial edge-adjacency graph rather than the input facet order.
        /// Every soft edge between two mapped faces joins their patches; a soft edge to an
        /// unmapped face marks the mapped patch.
        /// </summary>
        private static List<Region> SmoothRegions(
            List<List<int>> patches,
            IReadOnlyList<Vector3?> normals,
            Dictionary<(EdgeKey, EdgeKey), List<int>> edges)
        {
            // Maps each grouped face to its patch index. Faces missing here are unmapped or have
            // no normal.
            var owner = new Dictionary<int, int>();
            for (var patch = 0; patch < patches.Count; patch++)
                foreach (var face in patches[patch])
                    owner[face] = patch;

            // Union-find over patch indices. Find uses path halving, pointing each visited node at
            // its grandparent.
            var keeper = Enumerable.Range(0, patches.Count).ToArray();
            int Find(int patch)
            {
                while (keeper[patch] != patch)
                {
                    keeper[patch] = keeper[keeper[patch]];
                    patch = keeper[patch];
                }
                return patch;
            }
            var smooth = new bool[patches.Count];
            var softToUnmapped = new bool[patches.Count];
            // Every pair of faces on an edge is tested, so an edge shared by more than two faces
            // can join several patches.
            foreach (var touching in edges.Values)
            {
                for (var first = 0; first < touching.Count; first++)
                    for (var second = first + 1; second < touching.Count; second++)
                        if (normals[touching[first]] is { } firstNormal
                            && normals[touching[second]] is { } secondNormal
                            && IsSoft(firstNormal, secondNormal))
                        {
                            var firstMapped = owner.TryGetValue(touching[first], out var firstPatch);
                            var secondMapped = owner.TryGetValue(touching[second], out var secondPatch);
                            if (firstMapped && secondMapped)
                            {
                                // Soft edges inside one patch change nothing. Joining two patches
                                // marks both smooth before linking their roots.
                                if (firstPatch != secondPatch)
                                {
                                    smooth[firstPatch] = smooth[secondPatch] = true;
                                    keeper[Find(firstPatch)] = Find(secondPatch);
                                }
                            }
                            else if (firstMapped || secondMapped)
                            {
                                // Only the mapped side is flagged, and PlanRegion later rejects
                                // the whole merged region.
                                var mapped = firstMapped ? firstPatch : secondPatch;
                                smooth[mapped] = softToUnmapped[mapped] = true;
                            }
                        }
            }
            // Region faces are sorted ascending, so Faces[0] is the smallest face index and serves
            // as the RepeatShifts start.
            return Enumerable.Range(0, patches.Count)
                .GroupBy(Find)
                .Select(members => members.ToList())
                .Select(members => new Region(
                    members.SelectMany(patch => patches[patch]).OrderBy(face => face).ToList(),
                    members.Select(patch => patches[patch]).ToList(),
                    members.Any(patch => smooth[patch]),
                    members.Any(patch => softToUnmapped[patch])))
                .ToList();
        }

        private static bool IsSoft(Vector3 first, Vector3 second)
        {
            // A 10 degree angle between normals (cosine 0.985) is soft, and a 30 degree angle
            // (0.866) is sharp. Identical normals give a cosine of 1 and count as coplanar, not
            // soft.
            var cosine = first.Dot(second);
            return cosine > SoftEdgeCosine && cosine < CoplanarCosine;
        }

        /// <summary>
        /// Faces is the flattened, sorted union of Patches. The flags are ORed over the merged
        /// patches.
        /// </summary>
        private sealed record Region(
            List<int> Faces,
            List<List<int>> Patches,
            bool Smooth,
            bool SoftEdgeToUnmappedFace);

        /// <summary>
        /// Finds, for each region face, the whole-repeat UV shift that makes its mapping continue
        /// its neighbours' UVs.
        /// </summary>
        private static Dictionary<int, (double U, double V)> RepeatShifts(
            Region region,
            IReadOnlyList<MeshTextureFace> faces,
            Dictionary<(EdgeKey, EdgeKey), List<int>> edges)
        {
            var members = region.Faces.ToHashSet();
            var patchMembers = new Dictionary<int, List<int>>();
            var repeatShift = new Dictionary<int, (double U, double V)>();
            foreach (var patch in region.Patches)
            {
                foreach (var face in patch)
                {
                    patchMembers[face] = patch;
                    // Shifts are measured against the patch's first face. .Value requires each
                    // member to differ from that face by a uniform whole number of repeats.
                    repeatShift[face] = RepeatShift(
                        faces[patch[0]].Mapping!,
                        faces[face]).Value;
                }
            }
            // Breadth-first walk from the smallest face. Every face is reached because regions are
            // built only from patch membership and shared edges.
            var start = region.Faces[0];
            var shifts = new Dictionary<int, (double U, double V)> { [start] = (0, 0) };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var currentShift = shifts[current];
                foreach (var mate in patchMembers[current].Where(mate => !shifts.ContainsKey(mate)))
                {
                    // Patch mates inherit exact repeat differences. If the current face has shift
                    // (0,0) and repeat shift (1,0) and the mate has (3,0), the mate gets (-2,0),
                    // so both show reference UV + 1.
                    shifts[mate] = (
                        currentShift.U + repeatShift[current].U - repeatShift[mate].U,
                        currentShift.V + repeatShift[current].V - repeatShift[mate].V);
                    queue.Enqueue(mate);
                }
                foreach (var (key, point) in FaceEdgePoints(faces[current]))
                {
                    foreach (var neighbour in edges[key].Where(neighbour =>
                        members.Contains(neighbour) && !shifts.ContainsKey(neighbour)))
                    {
                        var currentUv = faces[current].Mapping!.UvAt(point);
                        var neighbourUv = faces[neighbour].Mapping!.UvAt(point);
                        // Across an edge, the difference is rounded to whole repeats at the edge's
                        // start corner. Current 0.3 + 1 minus neighbour 2.28 gives -0.98, which
                        // rounds to -1.
                        shifts[neighbour] = (
                            Math.Round(currentUv.X + currentShift.U - neighbourUv.X),
                            Math.Round(currentUv.Y + currentShift.V - neighbourUv.Y));
                        queue.Enqueue(neighbour);
                    }
                }
            }
            return shifts;
        }

        /// <summary>
        /// First-fit grouping: each face is compared with the first face of each existing patch and
        /// joins the earliest match. Patches are kept in order of first appearance.
        /// </summary>
        private static List<List<int>> Group(
            IReadOnlyList<MeshTextureFace> faces,
            IReadOnlyList<Vector3?> normals)
        {
            var patches = new List<List<int>>();
            for (var face = 0; face < faces.Count; face++)
                if (faces[face].Mapping is not null && normals[face] is { } normal)
                {
                    var existing = patches.FirstOrDefault(candidate => SamePatch(
                        faces[candidate[0]], normals[candidate[0]]!.Value, faces[face], normal));
                    if (existing is null) patches.Add([face]);
                    else existing.Add(face);
                }
            return patches;
        }

        /// <summary>Whole-repeat UV offset of a face against the reference mapping, or null when it is not uniform.</summary>
        private static (double U, double V)? RepeatShift(TextureMapping reference, MeshTextureFace face)
        {
            (double U, double V)? offset = null;
            // All corner differences must agree within 0.001 of the first corner's difference, and
            // that offset must lie within 0.001 of an integer. Differences (2.0004, -1) and
            // (1.9998, -1) give (2, -1).
            foreach (var point in Points(face))
            {
                var uv = face.Mapping!.UvAt(point);
                var referenceUv = reference.UvAt(point);
                var sample = (uv.X - referenceUv.X, uv.Y - referenceUv.Y);
                offset ??= sample;
                if (Math.Abs(sample.Item1 - offset.Value.U) > GroupingTolerance
                    || Math.Abs(sample.Item2 - offset.Value.V) > GroupingTolerance)
                    return null;
            }
            // A face with no corners has no offset.
            if (offset is null) return null;
            var rounded = (Math.Round(offset.Value.U), Math.Round(offset.Value.V));
            return Math.Abs(offset.Value.U - rounded.Item1) <= GroupingTolerance
                && Math.Abs(offset.Value.V - rounded.Item2) <= GroupingTolerance
                ? rounded : null;
        }

        /// <summary>
        /// Maps each undirected edge key to the faces that use it, across all faces, whether mapped
        /// or not.
        /// </summary>
        private static Dictionary<(EdgeKey, EdgeKey), List<int>> EdgeFaces(IReadOnlyList<MeshTextureFace> faces)
        {
            var map = new Dictionary<(EdgeKey, EdgeKey), List<int>>();
            for (var face = 0; face < faces.Count; face++)
                foreach (var (key, _) in FaceEdgePoints(faces[face]))
                {
                    if (!map.TryGetValue(key, out var owners)) map[key] = owners = [];
                    // A face that uses the same edge twice, for example where a hole touches the
                    // outer loop, is listed once.
                    if (!owners.Contains(face)) owners.Add(face);
                }
            return map;
        }

        /// <summary>
        /// Walks the outer loop, then each hole, including the closing edge from the last corner to
        /// the first. Each key is ordered so that both traversal directions give the same key.
        /// </summary>
        private static IEnumerable<((EdgeKey, EdgeKey) Key, Vector3 Point)> FaceEdgePoints(MeshTextureFace face)
        {
            foreach (var loop in new[] { face.Outer }.Concat(face.Holes))
                for (var corner = 0; corner < loop.Count; corner++)
                {
                    var first = EdgeKey.Of(loop[corner]);
                    var second = EdgeKey.Of(loop[(corner + 1) % loop.Count]);
                    // Edges whose ends snap to the same grid point are skipped. The returned point
                    // is the edge's start corner.
                    if (first != second)
                        yield return (first.CompareTo(second) <= 0 ? (first, second) : (second, first), loop[corner]);
                }
        }

        /// <summary>
        /// Faces with fewer than three outer corners or a near-zero normal get null. Such faces are
        /// left out of patches and soft-edge tests.
        /// </summary>
        private static Vector3? UnitNormal(MeshTextureFace face)
        {
            if (face.Outer.Count < 3) return null;
            var normal = Geometry3D.ComputePolygonNormal(face.Outer.ToList());
            return normal.Length > DegenerateRatio ? normal / normal.Length : null;
        }

        private static IEnumerable<Vector3> Points(MeshTextureFace face) =>
            face.Outer.Concat(face.Holes.SelectMany(hole => hole));

        /// <summary>
        /// Wraps into [0, period) for a positive period. Reduce(-30, 360) is 330.
        /// </summary>
        private static double Reduce(double value, double period) =>
            value - period * Math.Floor(value / period);

        /// <summary>
        /// Rounds to the nearest multiple, with halves away from zero. 45.00004 degrees with
        /// quantum 0.0001 becomes 45.
        /// </summary>
        private static double Quantize(double value, double quantum) =>
            Math.Round(value / quantum, MidpointRounding.AwayFromZero) * quantum;

        private static double NormalizedDegrees(double radians)
        {
            var degrees = Quantize(Reduce(radians * 180 / Math.PI, 360), AngleQuantumDegrees);
            // Quantizing can push a value just below 360 up to 360, which is folded back to 0.
            return degrees >= 360 ? 0 : degrees;
        }

        private static double Square(double value) => value * value;

        /// <summary>
        /// Rounds each coordinate to the 0.00001-foot grid, so corners 1.000004 and 0.999996 both
        /// snap to 100000 and match. CompareTo orders keys by X, then Y, then Z.
        /// </summary>
        private readonly record struct EdgeKey(long X, long Y, long Z) : IComparable<EdgeKey>
        {
            public static EdgeKey Of(Vector3 point) => new(
                (long)Math.Round(point.X / EdgeKeyFeet),
                (long)Math.Round(point.Y / EdgeKeyFeet),
                (long)Math.Round(point.Z / EdgeKeyFeet));

            public int CompareTo(EdgeKey other) => (X, Y, Z).CompareTo((other.X, other.Y, other.Z));
        }
    }
}
