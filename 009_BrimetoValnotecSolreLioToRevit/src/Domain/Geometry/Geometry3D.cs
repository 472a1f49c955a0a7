using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
/// <summary>
/// Static geometry helpers over Tekla vectors and transforms; list inputs are read and never
/// modified, results are new lists or values.
/// </summary>
public static class Geometry3D

{

    /// <summary>
    /// Keeps axes and origin and multiplies only the transform's scale, so a scale of 2 with factor
    /// 0.5 gives 1.
    /// </summary>
    public static AffineTransform3 Scale(this AffineTransform3 transform, double scaleFactor)
    {
        return new AffineTransform3(
            transform.AxisX,

            transform.AxisY,
            transform.AxisZ,
            transform.Origin,
            transform.Scale * scaleFactor
        );
    }
    public static List<Vector3> Transform(this List<Vector3> vertices, AffineTransform3 transform)
    {
        return vertices.Select(v => transform.Transform(v)).ToList();
    }
    public static Vector3 Tranform(this Vector3 vetex, AffineTransform3 transform)
    {
        return transform.Transform(vetex);
    }
    /// <summary>
    /// An empty or null list yields the origin rather than throwing, so callers cannot tell "no
    /// vertices" from a centroid at zero.
    /// </summary>
    public static Vector3 CalculateCentroid(List<Vector3> vertices)
    {
        if (vertices == null || vertices.Count == 0)
        {
            return new Vector3(0, 0, 0);
        }
        return new Vector3(
            vertices.Average(v => v.X),
            vertices.Average(v => v.Y),
            vertices.Average(v => v.Z)
        );
    }
    /// <summary>
    /// Checks if two vertices are within tolerance.
    /// </summary>
    public static bool AreWithinTolerance(Vector3 a, Vector3 b, double tolerance)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        // Strictly less than: points exactly one tolerance apart count as not within tolerance.
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) < tolerance;
    }

    /// <summary>
    /// Finds the shortest edge of a closed polygon.
    /// Returns the index of the edge's start vertex and the edge length.
    /// </summary>
    public static (int, double) GetShortestEdge(List<Vector3> vertices)
    {
        // Starts at double.MaxValue so the first edge always wins; an empty list returns index 0
        // with length double.MaxValue.
        double minLength = double.MaxValue;
        int bestIdx = 0;

        foreach (var (v, i) in vertices.Select((v, i) => (v, i)).ToList())
        {
            // The modulo closes the loop, so the last edge runs from the final vertex back to
            // vertex 0.
            var nextVertex2 = vertices[(i + 1) % vertices.Count];

            var secondDegreeDist = Tekla.Common.Geometry.DistanceVector3.DistanceTo(v, nextVertex2);

            // Strict comparison keeps the earliest edge when several share the minimum length.
            if (secondDegreeDist < minLength)
            {
                minLength = secondDegreeDist;
                bestIdx = i;
            }
        }
        return (bestIdx, minLength);
    }

    /// <summary>
    /// Checks if any edges of the polygon intersect each other (weird shapes).
    /// </summary>
    public static (bool hasIntersections, List<(int index1, int index2)> intersectingEdges) HasIntersectingEdges(List<Vector3> vertices)
    {
        return FindIntersectingEdges(vertices, stopAtFirst: false);
    }

    /// <summary>
    /// shared implementation for edge intersection detection.
    /// set <paramref name="stopAtFirst"/> to true for bool-only results (returns at the first intersection found).
    /// </summary>
    private static (bool, List<(int, int)>) FindIntersectingEdges(List<Vector3> vertices, bool stopAtFirst)
    {
        var intersectingEdges = new List<(int, int)>();

        // A triangle has no non-adjacent edge pair, so fewer than four vertices can never report a
        // crossing.
        if (vertices.Count < 4) return (false, intersectingEdges); // Need at least 4 vertices for intersections

        for (int i = 0; i < vertices.Count; i++)
        {
            var p1 = vertices[i];
            var p2 = vertices[(i + 1) % vertices.Count];

            // Starting at i + 2 skips edge i itself and its successor, which shares a vertex with
            // it.
            for (int j = i + 2; j < vertices.Count; j++)
            {
                // Edge 0 and the last edge share vertex 0 through wrap-around, so that pair is
                // adjacent and skipped.
                if (j == vertices.Count - 1 && i == 0) continue; // Skip adjacent edges

                var p3 = vertices[j];
                var p4 = vertices[(j + 1) % vertices.Count];

                if (DoLineSegmentsIntersect(p1, p2, p3, p4))
                {
                    // The early return hands back an empty list, so callers using stopAtFirst must
                    // read only the bool.
                    if (stopAtFirst)
                        return (true, intersectingEdges);
                    intersectingEdges.Add((i, j));
                }
            }
        }

        return (intersectingEdges.Count > 0, intersectingEdges);
    }

    /// <summary>
    /// Checks if two 3D line segments intersect (within tolerance).
    /// Returns true only if segments intersect at an interior point (not at endpoints).
    /// </summary>
    private static bool DoLineSegmentsIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
    {
        var d1 = p2 - p1;
        var d2 = p4 - p3;

        // The cross product is zero for parallel or collinear segments, so overlapping collinear
        // edges are never reported.
        var n = d1.Cross(d2);

        // Check if lines are parallel (cross product near zero)
        if (n.Length < 1e-6) return false;

        // The dot with n makes t1/d the parameter along d1 and t2/d the parameter along d2 at the
        // closest approach, so skew lines in 3D still yield parameters even though they do not
        // meet.
        var t1 = (p3 - p1).Cross(d2).Dot(n);
        var t2 = (p3 - p1).Cross(d1).Dot(n);
        var d = n.Dot(n);

        var s = t1 / d;
        var t = t2 / d;

        // Return true only if segments cross in interior (not at shared endpoints)
        bool s_interior = s > 1e-6 && s < 0.999999;
        bool t_interior = t > 1e-6 && t < 0.999999;

        return s_interior && t_interior;
    }

    /// <summary>
    /// Checks if all vertices lie on the same plane using cross product method.
    /// Returns true and the largest distance from the plane if all vertices are on the plane;
    /// otherwise false and the first distance over tolerance (NaN when no plane can be found).
    /// </summary>
    public static (bool, double) AreAllVerticesOnPolygon(List<Vector3> points)
    {
        // At least three points are needed to define a plane; NaN marks that no distance was
        // measured.
        if (points.Count < 3) return (false, double.NaN);

        var p0 = points[0];

        UnitVector3? polygonNormal = null;

        // Searches pairs from p0 until a non-collinear pair gives a normal; only an exactly zero
        // cross product is skipped, so nearly collinear points can still set the normal.
        for (int i = 1; i < points.Count - 1 && !polygonNormal.HasValue; i++)
        {
            var v1 = points[i] - p0;
            for (int j = i + 1; j < points.Count; j++)
            {
                var v2 = points[j] - p0;
                var normal = v1.Cross(v2);
                if (normal.Length != 0)
                {
                    polygonNormal = normal.GetNormalized();
                    break;
                }
            }
        }

        // All points collinear or coincident: no plane exists, so the result is false with NaN.
        if (!polygonNormal.HasValue)
        {
            return (false, double.NaN);
        }

        double maxThickness = 0.0;

        foreach (var p in points)
        {
            var v = p - p0;

            var distance = Math.Abs(v.Dot(polygonNormal.Value));
            maxThickness = Math.Max(distance, maxThickness);

            // Returns at the first point beyond 0.01 from the plane, so the distance returned is
            // that point's, not the largest.
            if (distance > 0.01) // Use small tolerance for ancomplete or unrefined vertices
            {
                return (false, distance);
            }
        }
        return (true, maxThickness);
    }
    /// <summary>
    /// Calculates the footprint area of vertices.
    /// </summary>
    public static double FootprintArea(List<Vector3> vertices)
    {
        return Geometry2D.PolygonArea(DomainExtensions.As2D(vertices));
    }
    /// <summary>
    /// Calculates the 3D polygon area using cross product method.
    /// Handles transformed vertices correctly using a framework-provided transform.
    /// </summary>
    public static double PolygonArea3D(List<Vector3> vertices1, AffineTransform3 placement, double scaleFactor)
    {
        if (vertices1 == null || vertices1.Count < 3) return 0;
        // Scaling the placement before transforming makes the area come out in the scaled units; a
        // factor of 2 multiplies the area by 4.
        var scaledPlacement = placement.Scale(scaleFactor);
        var transformedVertices = PolygonArea3D(vertices1.Transform(scaledPlacement));
        return transformedVertices;
    }

    /// <summary>
    /// Cross product method to calculate Area of a flat polygon
    /// </summary>
    public static double PolygonArea3D(List<Vector3> vertices)
    {
        // Sums edge cross products; half the length of the sum is the area of a planar polygon,
        // with winding direction ignored. Example: unit square at z=0 sums to (0,0,2), area 1.
        if (vertices == null || vertices.Count < 3) return 0;

        var normalSum = new Vector3(0, 0, 0);
        int n = vertices.Count;

        for (int i = 0; i < n; i++)
        {
            var v1 = vertices[i];
            var v2 = vertices[(i + 1) % n];

            var cross = v1.Cross(v2);

            normalSum = new Vector3(
                normalSum.X + cross.X,
                normalSum.Y + cross.Y,
                normalSum.Z + cross.Z
            );
        }
        return Math.Sqrt(normalSum.X * normalSum.X + normalSum.Y * normalSum.Y + normalSum.Z * normalSum.Z) / 2;
    }

    /// <summary>
    /// Calculates angle in radians between two edges.
    /// </summary>
    public static double AngleBetweenEdges(Vector3 p1, Vector3 p2, Vector3 p3)
    {
        var v1 = p1 - p2;
        var v2 = p3 - p2;

        double lenV1 = v1.Length, lenV2 = v2.Length;
        // A zero-length edge has no direction, so 0 is returned instead of dividing by zero.
        if (lenV1 == 0 || lenV2 == 0) return 0;

        double dot = v1.Dot(v2) / (lenV1 * lenV2);
        // Clamping keeps rounding error from pushing the cosine outside [-1, 1], where Math.Acos
        // returns NaN.
        dot = Math.Max(-1, Math.Min(1, dot));
        return Math.Acos(dot);
    }
    /// <summary>
    /// Checks if a hole polygon lies inside a larger polygon/face.
    /// Both polygons must be on the same plane. Uses ray casting algorithm with projected 2D coordinates.
    /// </summary>
    /// <param name="faceVertices">The face polygon vertices</param>
    /// <param name="holeVertices">The hole polygon vertices</param>
    /// <param name="rejectCornerOnOutlineEdge">When true, a hole with a vertex lying on an edge of the face outline (but not on a face vertex) is rejected.</param>
    /// <returns>True if the hole is completely inside the face, false otherwise</returns>
    public static bool IsHoleInsidePolygon(List<Vector3> faceVertices, List<Vector3> holeVertices, bool rejectCornerOnOutlineEdge = false)
    {
        // Degenerate face or hole is never treated as a valid hole.
        if (faceVertices.Count < 3 || holeVertices.Count < 3) return false;

        // Check if both polygons are on the same plane
        if (!AreOnSamePlane(faceVertices, holeVertices))
        {
            return false;
        }

        // Check if all hole vertices are inside or on the boundary of the face polygon
        foreach (var holeVertex in holeVertices)
        {
            // Boundary points count as inside here, so a hole may touch the face outline unless
            // corners on edges are rejected below.
            if (!IsPointInsidePolygon(holeVertex, faceVertices, excludeBoundary: false))
            {
                return false;
            }
            // A hole corner exactly on a face corner still passes; only a corner on the interior
            // of an edge is rejected.
            if (rejectCornerOnOutlineEdge && IsPointInsideOfPolygonEdge(holeVertex, faceVertices))
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Checks if two polygons lie on the same plane by comparing their normals and distances.
    /// </summary>
    private static bool AreOnSamePlane(List<Vector3> faceVertices, List<Vector3> holeVertices, double tolerance = 1e-6)
    {
        if (faceVertices.Count < 3) return false;

        var faceNormal = ComputePolygonNormal(faceVertices);
        // The Newell normal's length is twice the polygon area, so near-zero means a degenerate
        // face.
        var normalLength = Math.Sqrt(faceNormal.X * faceNormal.X + faceNormal.Y * faceNormal.Y + faceNormal.Z * faceNormal.Z);

        if (normalLength < 1e-10)
        {
            return false;
        }

        // Normalize the face normal
        double nx = faceNormal.X / normalLength;
        double ny = faceNormal.Y / normalLength;
        double nz = faceNormal.Z / normalLength;

        // Use a point from the face to define the plane
        var planePoint = faceVertices[0];
        // Plane offset so that n·p + d is the signed distance of p from the face plane.
        double d = -(nx * planePoint.X + ny * planePoint.Y + nz * planePoint.Z);

        // Check if all hole vertices are on the plane
        foreach (var holeVertex in holeVertices)
        {
            double distance = Math.Abs(nx * holeVertex.X + ny * holeVertex.Y + nz * holeVertex.Z + d);
            // This 1e-6 tolerance is far tighter than the 0.01 used in AreAllVerticesOnPolygon.
            if (distance > tolerance)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Computes the normal vector of a polygon.
    /// </summary>
    internal static Vector3 ComputePolygonNormal(List<Vector3> vertices)
    {
        // Newell's method: sums over all edges, so it works for concave polygons and smooths
        // slightly non-planar ones; its direction follows the winding.
        double nx = 0, ny = 0, nz = 0;
        int n = vertices.Count;

        for (int i = 0; i < n; i++)
        {
            Vector3 current = vertices[i];
            Vector3 next = vertices[(i + 1) % n];

            nx += (current.Y - next.Y) * (current.Z + next.Z);
            ny += (current.Z - next.Z) * (current.X + next.X);
            nz += (current.X - next.X) * (current.Y + next.Y);
        }
        return new Vector3(nx, ny, nz);
    }
    /// <summary>
    /// Determines if a 3D point lies inside a polygon using the ray casting algorithm.
    /// Projects the point onto the polygon's plane and uses 2D projection for inside/outside test.
    /// </summary>
    /// <param name="point">The 3D point to test</param>
    /// <param name="polygonVertices">The polygon vertices (must be on the same plane as the point)</param>
    /// <param name="excludeBoundary">If true, points on the boundary are excluded (returns false). If false, boundary points count as inside (returns true).</param>
    /// <returns>True if the point is inside the polygon, false otherwise</returns>
    public static bool IsPointInsidePolygon(Vector3 point, List<Vector3> polygonVertices, bool excludeBoundary = false)
    {
        if (!TryProjectToPolygonPlane(point, polygonVertices, out var pointProjected, out var polygonProjected))
        {
            return false;
        }

        // Boundary test runs first because the ray-casting result for points on an edge depends on
        // Geometry2D's handling.
        if (excludeBoundary && Geometry2D.IsPointOnPolygonBoundary(pointProjected, polygonProjected))
        {
            return false;
        }

        return Geometry2D.IsPointInsidePolygon(pointProjected, polygonProjected);
    }

    /// <summary>
    /// Determines whether a point lies exactly on an edge (excluding vertices) of the given polygon.
    /// </summary>
    /// <param name="point">The test point.</param>
    /// <param name="polygonVertices">Polygon boundary vertices.</param>
    /// <returns>
    /// True if the point lies on a polygon edge but is not coincident with any polygon vertex;
    /// otherwise false.
    /// </returns>
    private static bool IsPointInsideOfPolygonEdge(Vector3 point, List<Vector3> polygonVertices)
    {
        if (!TryProjectToPolygonPlane(point, polygonVertices, out var projectedPoint, out var projectedPolygon))
        {
            return false;
        }

        // The 1e-6 vertex match is made in projected 2D coordinates, not in 3D.
        return Geometry2D.IsPointOnPolygonBoundary(projectedPoint, projectedPolygon) &&
               !projectedPolygon.Any(vertex => Geometry2D.DistanceBetweenPoints(projectedPoint, vertex) < 1e-6);
    }

    /// <summary>
    /// Projects polygon and point data to the best-aligned 2D coordinate plane using the polygon normal.
    /// </summary>
    private static bool TryProjectToPolygonPlane(
        Vector3 point,
        List<Vector3> polygonVertices,
        out Vector2 projectedPoint,
        out List<Vector2> projectedPolygon)
    {
        projectedPoint = default;
        projectedPolygon = [];

        if (polygonVertices.Count < 3)
        {
            return false;
        }

        // Compute polygon normal via shoelace
        var n = ComputePolygonNormal(polygonVertices);
        var len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        // A zero normal means collinear or zero-area vertices, where no projection axis can be
        // chosen.
        if (len < 1e-10)
        {
            return false;
        }

        // Dropping the axis with the largest normal component gives the least distorted 2D shape;
        // ties go to X, then Y.
        var absX = Math.Abs(n.X / len);
        var absY = Math.Abs(n.Y / len);
        var absZ = Math.Abs(n.Z / len);

        // Build projected polygon and point based on dominant normal axis.
        if (absX >= absY && absX >= absZ)
        {
            // X is dominant: drop X, mapping Y -> p.X, Z -> p.Y
            projectedPolygon = [.. polygonVertices.Select(v => new Vector2(v.Y, v.Z))];
            projectedPoint = new Vector2(point.Y, point.Z);
        }
        else if (absY >= absX && absY >= absZ)
        {
            // Y is dominant: drop Y
            projectedPolygon = [.. polygonVertices.Select(v => new Vector2(v.X, v.Z))];
            projectedPoint = new Vector2(point.X, point.Z);
        }
        else
        {
            // Z is dominant: drop Z
            projectedPolygon = [.. polygonVertices.Select(v => new Vector2(v.X, v.Y))];
            projectedPoint = new Vector2(point.X, point.Y);
        }

        return true;
    }

    /// <summary>
    /// Compares two hole polygons by projecting them onto a coordinate plane and checking for matching vertices.
    /// Uses tolerance-based 2D polygon matching with cyclic vertex comparison to handle differences in winding order.
    /// </summary>
    /// <param name="hole1">First hole polygon vertices</param>
    /// <param name="hole2">Second hole polygon vertices</param>
    /// <returns>True if the holes match (accounting for potential vertex reordering), false otherwise</returns>
    public static bool AreEqual(List<Vector3> hole1, List<Vector3> hole2)
    {
        // Differing vertex counts never match, so a hole with an extra collinear vertex is
        // unequal.
        if (hole1.Count != hole2.Count)
            return false;

        // Project holes onto 2D plane (typically XY plane with Z near 0 or constant)
        // Use the first and second coordinates as X and Y for 2D projection

        var hole1_2D = hole1.Select(v => new Vector2(v.X, v.Y)).ToList();
        var hole2_2D = hole2.Select(v => new Vector2(v.X, v.Y)).ToList();

        // Check if polygons match using tolerance-based comparison with cyclic vertex checking
        // This handles cases where the same polygon has different starting vertices
        const double xyTolerance = 0.05;

        return Geometry2D.ArePolygonsMatching(hole1_2D, hole2_2D, xyTolerance);
    }

    /// <summary>
    /// Projects a list of 3D points onto a plane defined by a normal vector and a point on that plane.
    /// 
    /// When overrideZ is provided, all projected points are set to that Z value instead of being calculated from the plane equation.
    /// This is useful when you want to force specific holes to flat output along a specific axis.
    /// 
    /// Example: projectPointsOntoPlane(points, [1,0,0], [0,0,0], overrideZ: maxZ) projects all points 
    /// onto the YZ plane (X=0) and then sets Z to the maximum bounding box height.
    /// </summary>
    /// <param name="points">3D points to project</param>
    /// <param name="planeNormal">Normal vector of the plane [nx, ny, nz]</param>
    /// <param name="planePoint">A point on the plane [px, py, pz]</param>
    /// <param name="overrideZ">If provided, replaces all projected Z coordinates with this value</param>
    /// <returns>Projected points as 3D vectors in the plane</returns>
    public static List<Vector3> ProjectPointsOntoPlane(
        List<Vector3> points,
        Vector3 planeNormal,
        Vector3 planePoint,
        double? overrideZ = null
        )
    {
        // Normalize the plane normal
        var normalLength = Math.Sqrt(planeNormal.X * planeNormal.X + planeNormal.Y * planeNormal.Y + planeNormal.Z * planeNormal.Z);
        // A near-zero normal defines no plane; points are returned unprojected apart from the
        // optional Z override.
        if (normalLength < 1e-6)
        {
            return points.Select(v =>
                new Vector3(v.X, v.Y, overrideZ ?? v.Z)
            ).ToList();
        }

        double nx = planeNormal.X / normalLength;
        double ny = planeNormal.Y / normalLength;
        double nz = planeNormal.Z / normalLength;

        var projected = new List<Vector3>();

        foreach (var point in points)
        {
            // Vector from plane point to the point
            var dx = point.X - planePoint.X;
            var dy = point.Y - planePoint.Y;
            var dz = point.Z - planePoint.Z;

            // Dot product of vector with normal (distance from plane)
            var distance = dx * nx + dy * ny + dz * nz;

            // Project point onto plane
            var projX = point.X - distance * nx;
            var projY = point.Y - distance * ny;
            // Overriding Z after projecting can move points off the plane whenever the normal has
            // a Z component.
            var projZ = overrideZ ?? (point.Z - distance * nz);

            projected.Add(new Vector3(projX, projY, projZ));
        }

        return projected;
    }

    /// <summary>
    /// Calculates the perpendicular thickness of a face by measuring the distance between two parallel planes.
    /// Projects all vertices onto the face's normal and returns max distance - min distance.
    /// </summary>
    /// <param name="allVertices">All vertices that define the face geometry</param>
    /// <param name="referenceNormal">The face's normal vector (perpendicular to the plane)</param>
    /// <returns>The thickness (height) of the face in the direction of the normal</returns>
    public static double CalculatePerpendicularThickness(List<Vector3> allVertices, Vector3 referenceNormal)
    {
        if (allVertices.Count == 0)
            return 0.0;

        // Normalize the reference normal
        var normalLength = Math.Sqrt(referenceNormal.X * referenceNormal.X + referenceNormal.Y * referenceNormal.Y + referenceNormal.Z * referenceNormal.Z);
        if (normalLength < 1e-6)
            return 0.0;

        var nx = referenceNormal.X / normalLength;
        var ny = referenceNormal.Y / normalLength;
        var nz = referenceNormal.Z / normalLength;

        // Get reference point (first vertex) to define plane
        var refPoint = allVertices[0];
        // Min and max start at 0 because the reference vertex itself lies at distance 0.
        var minDist = 0.0;
        var maxDist = 0.0;

        foreach (var vertex in allVertices)
        {
            // Calculate signed distance of vertex from reference plane
            double dx = vertex.X - refPoint.X;
            double dy = vertex.Y - refPoint.Y;
            double dz = vertex.Z - refPoint.Z;

            double distanceAlongNormal = (double)(dx * nx + dy * ny + dz * nz);

            if (distanceAlongNormal < minDist)
                minDist = distanceAlongNormal;
            if (distanceAlongNormal > maxDist)
                maxDist = distanceAlongNormal;
        }

        // Example: with normal (0,0,1) and vertices at z = 0, 3 and -1 the thickness is 4.
        return maxDist - minDist;
    }
    /// <summary>
    /// Projects face vertices to the XY plane at a specified elevation.
    /// Useful for determining overlaps of compex geometry.
    /// </summary>
    public static List<Vector3> ProjectFaceToXYPlane(List<Vector3> vertices, double elevation)
    {
        return vertices.Select(v => new Vector3(v.X, v.Y, elevation)).ToList();
    }

    /// <summary>
    /// Computes a consistent hash for a closed loop of vertices, independent of start vertex and winding.
    /// Used for comparing complex geometries by their vertex sets.
    /// </summary>
    public static string ComputeBoundaryHash(List<Vector3> boundary, AffineTransform3? placement = null)
    {
        // Empty string for an empty boundary, so all empty boundaries share one key.
        if (boundary.Count == 0)
            return string.Empty;

        // Transform vertices if placement provided
        if (placement != null)
        {
            boundary = boundary.Transform((AffineTransform3)placement);
        }
        // Round vertices to avoid floating point comparison issues; adding 0.0 turns -0 into 0
        var rounded = boundary.Select(v => $"{Math.Round(v.X, 4) + 0.0},{Math.Round(v.Y, 4) + 0.0},{Math.Round(v.Z, 4) + 0.0}").ToList();

        // Compute hash from the canonical rotation (making comparison start-vertex agnostic)
        // Try both forward and reverse winding, pick the consistent one
        var forwardHash = GetCanonicalRotation(rounded);

        var reversed = new List<string>(rounded);
        reversed.Reverse();
        var reverseHash = GetCanonicalRotation(reversed);

        // Picking the ordinally smaller of forward and reverse makes the key the same for either
        // winding direction.
        return string.Compare(forwardHash, reverseHash, StringComparison.Ordinal) > 0 ? reverseHash : forwardHash;
    }
    /// <summary>
    /// Gets the canonical rotation of a list of points (starting with lexicographically smallest vertex).
    /// </summary>
    public static string GetCanonicalRotation(List<string> points)
    {
        if (points.Count == 0)
            return string.Empty;

        var minIdx = 0;
        for (int i = 1; i < points.Count; i++)
        {
            // Ordinal comparison keeps the chosen start independent of the current culture.
            if (string.Compare(points[i], points[minIdx], StringComparison.Ordinal) < 0)
            {
                minIdx = i;
            }
        }

        var canonical = new List<string>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            canonical.Add(points[(minIdx + i) % points.Count]);
        }

        // If the smallest vertex text appears twice, the first occurrence is used, so the key can
        // depend on start position.
        return string.Join("|", canonical);
    }

    /// <summary>
    /// Checks if vertices form a self-intersecting polygon by looking for non-adjacent edges that cross.
    /// </summary>
    public static bool AreVerticesSelfIntersecting(List<Vector3> vertices)
    {
        if (vertices == null || vertices.Count < 4)
            return false;

        // The list from FindIntersectingEdges is empty when stopping at the first hit, so only the
        // bool is used.
        var (hasIntersections, _) = FindIntersectingEdges(vertices, stopAtFirst: true);
        return hasIntersections;
    }

}
