using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public static class FloorProcessor
{
    public const double MinimumThicknessFeet = 0.0328; // 10mm floor height

    // Detection thresholds
    private const double HORIZONTAL_THRESHOLD = 0.98; // Nearly perfectly horizontal
    private const double VERTICAL_THRESHOLD = 0.10; // Catches surfaces within about 6° of vertical
    
    // Geometric tolerances for edge coincidence detection (feet)
    private const double Z_TOLERANCE = 0.001; // ~0.3mm tolerance for Z-level grouping
    private const double EDGE_COINCIDENCE_TOLERANCE = 0.001; // ~0.3mm tolerance for edge comparison
    private const double STRIP_HALF_WIDTH = 0.01; // ~3mm strip half-width for vertical edges

    /// <summary>
    /// Extracts floor/slab segments from filtered geometry faces.
    /// Horizontal faces become floor segments, vertical faces become thin edge strips;
    /// slanted faces are skipped.
    /// </summary>
    public static List<FloorSegment> ExtractFloorSegments(List<Face> faces)
    {
        if (faces.Count == 0)
            return new List<FloorSegment>();

        var results = new List<FloorSegment>();

        // Group connected faces together (critical for multi-face floors)
        var faceGroups = Geometry.FaceUtils.GroupConnectedFacesForFloors(faces);



        // Separate multi-face groups from single faces
        var multiFaceGroups = faceGroups.Where(g => g.Count > 1).ToList();
        // Only connected groups of size one reach the single-face path, which is the path that can
        // match collected openings.
        var singleFaces = faceGroups.Where(g => g.Count == 1).Select(g => g[0]).ToList();
        


        // Collect holes from horizontal faces for matching with single faces
        var collectedHoles = new List<HoleInfo>();

            // Process multi-face groups (separates horizontal and vertical faces).
            foreach (var group in multiFaceGroups)
            {
                // Multi-face groups must be processed first, because single faces are matched
                // against the holes collected here.
                var (groupSegments, groupHoles) = ProcessMultiFaceGroup(group);
                results.AddRange(groupSegments);
                collectedHoles.AddRange(groupHoles);
            }

        

            // Process single faces with complete hole integration
            foreach (var face in singleFaces)
            {
                var seg = ProcessSingleFace(face, collectedHoles);
                if (seg != null)
                    results.Add(seg);
            }

        return results;
    }

    /// <summary>
    /// Processes a multi-face group where horizontal faces form the base and vertical faces are edges.
    /// Uses "Horizontal Skeleton with Multi-Source Holes" approach to fix missing edge surfaces and IfcOpening integration.
    /// </summary>
    private static (List<FloorSegment>, List<HoleInfo>) ProcessMultiFaceGroup(List<Face> group)
    {
        var segments = new List<FloorSegment>();
        var collectedHoles = new List<HoleInfo>();
        
        // Separate faces by orientation
        var horizontalFaces = new List<(Face face, FaceOrientation orientation, double zLevel)>();
        var verticalFaces = new List<(Face face, FaceOrientation orientation, double zLevel)>();
        
        foreach (var face in group)
        {
            // Faces with fewer than three vertices cannot define a plane and are left out of both
            // the orientation lists and the level grouping.
            if (face.Vertices.Count < 3) continue;
            
            var orientation = ClassifyFaceOrientation(face);
            // The top vertex sets the level, so horizontal faces are grouped and projected at
            // their highest point.
            var zLevel = face.Vertices.Max(v => v.Z);
            
            var faceInfo = (face, orientation, zLevel);
            
            if (orientation == FaceOrientation.Horizontal)
                horizontalFaces.Add(faceInfo);
            else if (orientation == FaceOrientation.Vertical)
                verticalFaces.Add(faceInfo);
        }

        // A group with no horizontal face produces nothing, even when it contains vertical faces.
        if (horizontalFaces.Count == 0)
            return (segments, collectedHoles);

        // Find the bottom surface (lowest Z level) to avoid double-counting skeleton
        double bottomZ = group.SelectMany(f => f.Vertices).Min(v => v.Z);
        
        // Group horizontal faces by Z level (building storey elevation)
        var horizontalByZLevel = GroupByZLevel(horizontalFaces);
        
        // Build a list of vertical faces grouped by Z level for edge lookup
        var verticalByZLevel = GroupByZLevel(verticalFaces);

        
        // Get sorted Z levels for thickness extension (from lowest to highest)
        var sortedZLevels = horizontalByZLevel.Keys.OrderBy(z => z).ToList();
        bool hasMultipleStoreys = sortedZLevels.Count > 1;
        double bottomStoreyZ = sortedZLevels.First();
        

        // Create horizontal skeleton segments with thickness extensions
        foreach (var kvp in horizontalByZLevel)
        {
            double zLevel = kvp.Key;
            var faces = kvp.Value;

            // With stacked storeys the bottom surface is covered by the thickness of the storeys above
            if (hasMultipleStoreys && Math.Abs(zLevel - bottomStoreyZ) < Z_TOLERANCE)
                continue;
            
            // Calculate thickness extension (gap from this Z level to the Z level below)
            double thickness = MinimumThicknessFeet;
            double? raisedFromThickness = null;
            
            // Calculate thickness extension (gap from this Z level to the Z level below)
            if (hasMultipleStoreys)
            {
                // Thickness is measured from the lowest vertex of the whole group, not from the
                // next storey down. With levels at 0, 3 and 6 ft, the 6 ft slab gets 6 ft and the
                // 3 ft slab gets 3 ft.
                double calculatedThickness = zLevel - bottomZ;
                
                // A gap below 10mm is recorded in RaisedFromThickness while the element keeps the
                // minimum thickness. For example, 0.01 ft becomes 0.0328 ft with
                // RaisedFromThickness 0.01.
                if (calculatedThickness < MinimumThicknessFeet)
                {
                    // Raised floor detected - track for rendering layer purposes
                    raisedFromThickness = calculatedThickness;
                    thickness = MinimumThicknessFeet; // Use standard thickness for element creation
                }
                else
                {
                    thickness = calculatedThickness;
                }
            }
            else
            {
                // Single storey - use standard thickness and elevation
                thickness = MinimumThicknessFeet;
                // Zero, rather than null, marks a segment that was not derived from a storey gap.
                raisedFromThickness = 0; // Single storey floors are at 0 elevation
            }
            
            // Build edge hash-set for this storey's horizontal faces (for vertical edge detection)
            var currentStoreyEdgeSet = BuildEdgeHashSet(faces.Select(f => f.face).ToList());
            

            foreach (var faceInfo in faces)
            {
                var face = faceInfo.face;

                
                // Project vertices to the Z level to ensure coplanarity
                var projectedVertices = ProjectVerticesToZPlane(face.Vertices, zLevel);
                
                // Projection keeps the vertex count, so this only filters faces that already had
                // fewer than three vertices.
                if (projectedVertices.Count >= 3)
                {
                    List<List<Vector3>> skeletonHoleVertices = new();
                    if (face.Holes != null)
                    {
                        foreach (var hole in face.Holes)
                        {
                            var projectedHole = ProjectVerticesToZPlane(hole.Vertices, zLevel);
                            // Projection happens before sanitising, so every hole ring lies
                            // exactly in the slab plane.
                            var holeTuple = Geometry.GeometrySanitizer.SanitizeVertices(projectedHole, AffineTransform3.Identity, 1.0, 0);


                            // The Count check applies to the unsanitised ring, while the
                            // sanitiser's valid flag covers the cleaned one.
                            if (projectedHole.Count >= 3 && holeTuple.Ok)
                            {
                                skeletonHoleVertices.Add(holeTuple.Vertices);
                                var holeFootprint = projectedHole.Select(v => new Vector2(v.X, v.Y)).ToList();
                                // The lowest Z of the hole is taken from the unprojected vertices,
                                // keeping the original depth of the opening.
                                double holeMinZ = hole.Vertices.Min(v => v.Z);
                                double holeMinX = holeFootprint.Min(v => v.X);
                                double holeMaxX = holeFootprint.Max(v => v.X);
                                double holeMinY = holeFootprint.Min(v => v.Y);
                                double holeMaxY = holeFootprint.Max(v => v.Y);
                                // Every valid hole on a multi-face slab is recorded along with its
                                // parent level and bounds, so a single face can later be
                                // recognised as filling that opening.
                                collectedHoles.Add(new HoleInfo(
                                    holeFootprint,
                                    holeMinZ, zLevel,
                                    holeMinX, holeMaxX, holeMinY, holeMaxY));
                            }
                        }
                    }
                    var horizontalSegment = new FloorSegment(projectedVertices, skeletonHoleVertices, thickness, face.SurfaceMaterial) { RaisedFromThickness = raisedFromThickness };
                    segments.Add(horizontalSegment);
                }
            }

            // Vertical edge faces: create thin strips that shadow the nearest horizontal edge.
            // Uses pre-computed edge hash-set for O(1) lookup instead of O(N*M) loop.
            var verticalFacesAtLevel = FindFacesAtZLevel(verticalByZLevel, zLevel);
            

            foreach (var vfInfo in verticalFacesAtLevel)
            {
                var vf = vfInfo.face;

                
                // Both strip endpoints are forced to the storey level, so the strip lies in the
                // slab plane even when the face's top is within tolerance of it and not exactly on
                // it.
                var topEdge = ExtractTopEdgeFromVerticalFace(vf, zLevel);
                if (!topEdge.HasValue)
                {
                    continue;
                }

                var (edgeStart, edgeEnd) = topEdge.Value;

                // O(1) check: does this edge appear in the horizontal skeleton hash-set?
                if (DoesEdgeCoincideWithHashSet(edgeStart, edgeEnd, currentStoreyEdgeSet))
                {
                    continue;
                }


                // Create thin strip segment: both edges at zLevel (same plane), strip half-width 0.01ft (~3mm)
                var stripVertices = CreateStripFromEdge(edgeStart, edgeEnd, STRIP_HALF_WIDTH);
                if (stripVertices.Count >= 4)
                {
                    // Parametric clamping for vertical strips
                    var verticalSegment = new FloorSegment(stripVertices, new List<List<Vector3>>(), thickness, vf.SurfaceMaterial) { RaisedFromThickness = raisedFromThickness };
                    segments.Add(verticalSegment);
                }
            }
        }

        return (segments, collectedHoles);
    }

    private static List<(Face face, FaceOrientation orientation, double zLevel)> FindFacesAtZLevel(
        Dictionary<double, List<(Face face, FaceOrientation orientation, double zLevel)>> facesByZLevel, double targetZ)
    {
        if (facesByZLevel.TryGetValue(targetZ, out var exactMatch))
        {
            return exactMatch;
        }

        // Fallback: find closest Z level within tolerance, but respect per-storey boundaries
        foreach (var kvp in facesByZLevel)
        {
            // The fallback returns the first key within tolerance. The dictionary's enumeration
            // order decides which cluster is chosen if several qualify.
            if (Math.Abs(kvp.Key - targetZ) < Z_TOLERANCE)
            {
                return kvp.Value;
            }
        }

        return new List<(Face face, FaceOrientation orientation, double zLevel)>();
    }

    private static FloorSegment? ProcessSingleFace(Face face, List<HoleInfo> collectedHoles)
    {
        if (face.Vertices.Count < 3)
            return null;

        var orientation = ClassifyFaceOrientation(face);

        if (orientation == FaceOrientation.Vertical)
        {
            // PARAMETRIC VERTICAL FACE HANDLING: Create thin strip along edge
            return ProcessSingleVerticalFace(face);
        }
        else if (orientation == FaceOrientation.Horizontal)
        {
            // Standard horizontal face processing
            var zLevel = face.Vertices.Max(v => v.Z);
            var projectedVertices = ProjectVerticesToZPlane(face.Vertices, zLevel);

            if (projectedVertices.Count < 3)
                return null;

            // CRITICAL HOLE INTEGRATION: Check for opening holes from IfcOpening elements
            var face2D = projectedVertices.Select(v => new Vector2(v.X, v.Y)).ToList();
            double faceMinX = face2D.Min(v => v.X);
            double faceMaxX = face2D.Max(v => v.X);
            double faceMinY = face2D.Min(v => v.Y);
            double faceMaxY = face2D.Max(v => v.Y);
            var matchingHoles = FindMatchingHolesWithBoundingBoxFilter(face2D, faceMinX, faceMaxX, faceMinY, faceMaxY, collectedHoles);
            
            // ADDITIONAL: Process geometric holes from face.Holes using existing bounding box filtering
            var geometricHoleVertices = new List<List<Vector3>>();
            if (face.Holes != null)
            {
                foreach (var hole in face.Holes)
                {
                    var projectedHole = ProjectVerticesToZPlane(hole.Vertices, zLevel);
                    var holeTuple = Geometry.GeometrySanitizer.SanitizeVertices(projectedHole, AffineTransform3.Identity, 1.0, 0);

                    if (projectedHole.Count >= 3 && holeTuple.Ok)
                    {
                        geometricHoleVertices.Add(holeTuple.Vertices);
                    }
                }
            }

            // Compute hole thickness comparison for original floor height with tolerance
            double holeThickness;
            double? raisedFromThickness = null;
            // Only an unambiguous match is used. With zero or several matching openings, the face
            // falls back to minimum thickness.
            if (matchingHoles.Count == 1)
            {
                // Thickness is the gap between the matched opening's parent floor and this face
                holeThickness = Math.Abs(matchingHoles[0].ParentFloorZ - zLevel);

                if (holeThickness < MinimumThicknessFeet)  // Raised floor: gap < 10mm → use 10mm
                {
                    raisedFromThickness = holeThickness;
                    holeThickness = MinimumThicknessFeet;
                }
            }
            else
            {
                // No opening matched - assign 10mm floor height
                holeThickness = MinimumThicknessFeet;
                raisedFromThickness = 0;
            }

            var floorSegment = new FloorSegment(projectedVertices, geometricHoleVertices, holeThickness, face.SurfaceMaterial) { RaisedFromThickness = raisedFromThickness };

            return floorSegment;
        }

        // FLOOR-ONLY: Skip slanted and unknown orientations - MATCHING ROOF PATTERN
        return null;
    }

    private static List<HoleInfo> FindMatchingHolesWithBoundingBoxFilter(List<Vector2> face2D, double faceMinX, double faceMaxX, double faceMinY, double faceMaxY, List<HoleInfo> collectedHoles)
    {
        var matchedHoles = new List<HoleInfo>();
        
        foreach (var hole in collectedHoles)
        {
            // Quick bounding box check first (eliminates most non-matching holes)
            if (Math.Abs(faceMinX - hole.MinX) > Z_TOLERANCE ||
                Math.Abs(faceMaxX - hole.MaxX) > Z_TOLERANCE ||
                Math.Abs(faceMinY - hole.MinY) > Z_TOLERANCE ||
                Math.Abs(faceMaxY - hole.MaxY) > Z_TOLERANCE)
            {
                continue; // Skip if any bounding box coordinate is outside tolerance
            }

            // If bounding box coordinate all match, return exact polygon match
            if (Geometry.Geometry2D.ArePolygonsMatching(face2D, hole.Footprint2D, 0.05))
            {
                matchedHoles.Add(hole);
            }
        }

        return matchedHoles;
    }

    /// <summary>
    /// Processes a standalone vertical face by creating a thin strip along its top edge
    /// </summary>
    private static FloorSegment? ProcessSingleVerticalFace(Face face)
    {
        // Extract top edge (max Z) from the vertical face
        double maxZ = face.Vertices.Max(v => v.Z);
        var topEdge = ExtractTopEdgeFromVerticalFace(face, maxZ);
        
        if (!topEdge.HasValue)
            return null;

        var (edgeStart, edgeEnd) = topEdge.Value;
        var stripVertices = CreateStripFromEdge(edgeStart, edgeEnd, STRIP_HALF_WIDTH);
        
        if (stripVertices.Count < 4)
            return null;

        // A standalone vertical face has no storey context, so it always takes the minimum
        // thickness and a raised height of zero.
        return new FloorSegment(stripVertices, new List<List<Vector3>>(), MinimumThicknessFeet, face.SurfaceMaterial) { RaisedFromThickness = 0 };
    }

    /// <summary>
    /// Extracts the top edge from a vertical face at a specific Z level
    /// </summary>
    private static (Vector3 Start, Vector3 End)? ExtractTopEdgeFromVerticalFace(Face face, double zLevel)
    {
        if (face.Vertices.Count < 3)
            return null;

        // Find vertices at the largest Z
        double maxZ = face.Vertices.Max(v => v.Z);
        var topVertices = face.Vertices.Where(v => Math.Abs(v.Z - maxZ) < Z_TOLERANCE).ToList();

        // A face whose top is a single apex has no top edge and produces no strip.
        if (topVertices.Count < 2)
            return null;

        // Extract the edge from the first two top vertices
        var edgeStart = new Vector3(topVertices[0].X, topVertices[0].Y, zLevel);
        var edgeEnd = new Vector3(topVertices[1].X, topVertices[1].Y, zLevel);
        
        return (edgeStart, edgeEnd);
    }

    /// <summary>
    /// Builds a HashSet of EdgeKeys for all edges in horizontal faces (O(N) pre-pass).
    /// This enables O(1) edge lookup during strip creation instead of O(N*M).
    /// </summary>
    private static HashSet<EdgeKey> BuildEdgeHashSet(List<Face> horizontalFaces)
    {
        var edgeSet = new HashSet<EdgeKey>();

        foreach (var face in horizontalFaces)
        {
            var vertices = face.Vertices;
            // The modulo wraps the last vertex back to the first, which closes each ring. Hole
            // rings are added as well, so vertical faces lining an opening also count as covered.
            for (int i = 0; i < vertices.Count; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % vertices.Count];
                edgeSet.Add(new EdgeKey(a, b));
            }

            // Also add holes' edges to the set
            if (face.Holes != null)
            {
                foreach (var hole in face.Holes)
                {
                    var holeVertices = hole.Vertices;
                    for (int i = 0; i < holeVertices.Count; i++)
                    {
                        var a = holeVertices[i];
                        var b = holeVertices[(i + 1) % holeVertices.Count];
                        edgeSet.Add(new EdgeKey(a, b));
                    }
                }
            }
        }

        return edgeSet;
    }

    /// <summary>
    /// Checks if an edge coincides with any horizontal face edge using the hash-set.
    /// O(1) average-case lookup.
    /// </summary>
    private static bool DoesEdgeCoincideWithHashSet(Vector3 edgeStart, Vector3 edgeEnd, HashSet<EdgeKey> edgeHashSet)
    {
        var key = new EdgeKey(edgeStart, edgeEnd);
        return edgeHashSet.Contains(key);
    }


    /// <summary>
    /// Creates a thin strip from an edge with specified half-width
    /// </summary>
    private static List<Vector3> CreateStripFromEdge(Vector3 edgeStart, Vector3 edgeEnd, double halfWidth)
    {
        var direction = new { X = edgeEnd.X - edgeStart.X, Y = edgeEnd.Y - edgeStart.Y };
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        
        // An edge shorter than the tolerance returns an empty list, and callers treat a count
        // below 4 as "no strip".
        if (length < Z_TOLERANCE)
            return new List<Vector3>();

        // Normalize direction
        var normalizedDir = new { X = direction.X / length, Y = direction.Y / length };
        
        // Perpendicular direction
        var perpendicular = new { X = -normalizedDir.Y, Y = normalizedDir.X };
        
        // Create strip vertices (counter-clockwise)
        var v1 = new Vector3(edgeStart.X + perpendicular.X * halfWidth, edgeStart.Y + perpendicular.Y * halfWidth, edgeStart.Z);
        var v2 = new Vector3(edgeEnd.X + perpendicular.X * halfWidth, edgeEnd.Y + perpendicular.Y * halfWidth, edgeEnd.Z);
        var v3 = new Vector3(edgeEnd.X - perpendicular.X * halfWidth, edgeEnd.Y - perpendicular.Y * halfWidth, edgeEnd.Z);
        var v4 = new Vector3(edgeStart.X - perpendicular.X * halfWidth, edgeStart.Y - perpendicular.Y * halfWidth, edgeStart.Z);
        
        return new List<Vector3> { v1, v2, v3, v4 };
    }

    private static FaceOrientation ClassifyFaceOrientation(Face face)
    {
        var normal = Geometry.Geometry3D.ComputePolygonNormal(face.Vertices);

        double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // A zero-length normal, from collinear or repeated points, is classed as vertical so the
        // face is routed to strip handling and not to slab creation.
        if (length < 1e-10)
        {
            // Degenerate face — treat as vertical (edge)
            return FaceOrientation.Vertical;
        }

        // This is the cosine of the angle between the normal and the Z axis. A value of 0.98 or
        // more means within about 11.5° of horizontal, and a value of 0.10 or less means within
        // about 6° of vertical.
        double nzNormalized = Math.Abs(normal.Z / length);

        // Primary classification: horizontal = floor candidate
        if (nzNormalized >= HORIZONTAL_THRESHOLD)
            return FaceOrientation.Horizontal;

        // Everything else: vertical or slanted (stairs, ramps, etc.)
        // But anything with significant vertical component is vertical
        if (nzNormalized <= VERTICAL_THRESHOLD)
            return FaceOrientation.Vertical;

        // Faces between the two thresholds are classed as slanted and are never emitted as
        // segments.
        return FaceOrientation.Slanted;
    }

    private static List<Vector3> ProjectVerticesToZPlane(List<Vector3> vertices, double zElevation)
    {
        return vertices.Select(v => new Vector3(v.X, v.Y, zElevation)).ToList();
    }

    private static Dictionary<double, List<(Face face, FaceOrientation orientation, double zLevel)>> GroupByZLevel(
        List<(Face face, FaceOrientation orientation, double zLevel)> faces)
    {
        // Step 1: Normalise every Z to its quantised key so different-ceiling-height
        // stories are never mixed.
        var zKeyMap = new Dictionary<long, double>();
        var groups = new Dictionary<double, List<(Face face, FaceOrientation orientation, double zLevel)>>();

        foreach (var (face, orientation, zLevel) in faces)
        {
            // Bucket width equals Z_TOLERANCE, so 10.0004 and 10.0006 give keys 10000 and 10001;
            // checking the neighbouring buckets lets them still join one cluster when their Z
            // values are within tolerance.
            long quantisedKey = (long)Math.Round(zLevel / Z_TOLERANCE);
            double? representativeZ = null;

            // Look within ±1 quantisation bucket (handles floats landing on boundary)
            for (long j = -1L; j <= 1L; j++)
            {
                if (zKeyMap.TryGetValue(quantisedKey + j, out var existingZ))
                {
                    // The first face seen in a cluster fixes its representative Z, so group
                    // membership depends on the order of the input faces.
                    if (Math.Abs(existingZ - zLevel) < Z_TOLERANCE)
                    {
                        representativeZ = existingZ;
                        break;
                    }
                }
            }

            if (representativeZ.HasValue)
            {
                // Joined an existing cluster — use its representative Z
                groups[representativeZ.Value].Add((face, orientation, zLevel));
            }
            else
            {
                // New cluster — use this face's own Z as representative
                zKeyMap[quantisedKey] = zLevel;
                // The dictionary key is the raw representative Z, so callers looking up another
                // face's Z must use a tolerance search as well as an exact lookup.
                groups[zLevel] = new List<(Face, FaceOrientation, double)> { (face, orientation, zLevel) };
            }
        }

        return groups;
    }
}
