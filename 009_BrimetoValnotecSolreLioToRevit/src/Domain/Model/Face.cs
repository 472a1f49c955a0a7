using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents a single planar face with its boundary vertices and optional holes, material, and texture.
/// Vertices and Holes are calculated in the parent component's coordinate system.
/// </summary>
/// <param name="Vertices">Boundary polygon vertices in the parent component's coordinate system.</param>
/// <param name="Holes">Face holes (openings) in the parent component's coordinate system.</param>
/// <param name="SurfaceMaterial">Optional material applied to this planar surface.</param>
/// <param name="Texture">Optional texture mapping for this face. Null when the face has no texture.</param>
public record Face(List<Vector3> Vertices, List<FaceHole> Holes, Material? SurfaceMaterial = null, TextureMapping? Texture = null)
{
    /// <summary>
    /// Determines if a face hole's vertices touch or intersect the face boundary (perimeter).
    /// </summary>
    /// <param name="face">The Face containing the outer boundary</param>
    /// <param name="facehole">The FaceHole to check</param>
    /// <param name="tolerance">Tolerance distance for touching detection.</param>
    /// <returns>True if any face hole vertex is within tolerance of the face boundary</returns>
    public static bool IsHoleTouchingFaceBoundary(Face face, FaceHole facehole, double tolerance)
    {
        var holeVertices = facehole.Vertices;
        var boundaryVertices = face.Vertices;

        // Fewer than three boundary vertices cannot form a polygon, so the check reports no
        // contact instead of measuring against a point or a single edge.
        if (holeVertices.Count == 0 || boundaryVertices.Count < 3)
            return false;

        // Check each segment of the face boundary
        for (int i = 0; i < boundaryVertices.Count; i++)
        {
            var segmentStart = boundaryVertices[i];
            // The modulo wraps the last vertex back to the first, so the closing edge of the
            // polygon is also tested.
            var segmentEnd = boundaryVertices[(i + 1) % boundaryVertices.Count];

            // Check each hole vertex against this boundary segment
            foreach (var holeVertex in holeVertices)
            {
                double distance = CalculatePointToSegmentDistance(holeVertex, segmentStart, segmentEnd);
                // The comparison is inclusive, so a hole vertex at exactly the tolerance distance
                // counts as touching.
                if (distance <= tolerance)
                {
                    // The check stops at the first vertex within tolerance. Hole edges that cross
                    // the boundary between vertices are not detected.
                    return true; // Found a hole vertex touching the boundary
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Calculates the minimum distance from a point to a line segment.
    /// </summary>
    /// <param name="point">The point to measure from</param>
    /// <param name="lineStart">The start of the line segment</param>
    /// <param name="lineEnd">The end of the line segment</param>
    /// <returns>The minimum distance from the point to the line segment</returns>
    static double CalculatePointToSegmentDistance(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        var segment = lineEnd - lineStart;
        double segmentLength = segment.Length;

        // Near-zero length would make the division below blow up, so the distance to the start
        // point is used instead.
        if (segmentLength < 1e-10)
        {
            // Degenerate segment (start == end)
            return (point - lineStart).Length;
        }

        var segmentDirection = segment / segmentLength;
        var pointToStart = point - lineStart;

        // Project point onto the line, clamping to segment bounds
        double t = pointToStart.Dot(segmentDirection);
        // Clamping t to [0, segmentLength] makes the nearest point an endpoint when the projection
        // falls outside the segment. For example, start (0,0,0), end (2,0,0), point (3,1,0): t = 3
        // is clamped to 2, so the distance is 1 rather than the perpendicular 1 to the infinite
        // line at x = 3.
        t = Math.Max(0, Math.Min(segmentLength, t));

        var closestPoint = lineStart + segmentDirection * t;
        return (point - closestPoint).Length;
    }
}
