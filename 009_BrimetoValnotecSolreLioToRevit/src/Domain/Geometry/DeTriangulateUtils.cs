using System;
using System.Collections.Generic;
using System.Linq;

using Tekla.Common.Geometry;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry
{
    /// <summary>
    /// Simplifies the mesh built from a ValnoTec face.
    /// Merges the triangles of every coplanar face loop back into a single polygon.
    /// </summary>
    public static class DeTriangulateUtils
    {
        #region Constants

        /// <summary>
        /// Used for plane grouping, collinearity, texture matching and hole-to-outline distance,
        /// all in model units.
        /// </summary>
        private const double CoplanarityTolerance = 1e-6;
        /// <summary>
        /// Per-axis tolerance for vertex equality. Edge keys instead round to 9 decimals.
        /// </summary>
        private const double EdgeTolerance = 1e-9;
        private const double VertexTolerance = 1e-9;
        /// <summary>
        /// Limits the vertices in one walk, so a walk that never closes still stops.
        /// </summary>
        private const int MaxPolygonVertices = 10000;

        #endregion

        // Dedicated class for internal face processing to avoid conflicts.
        private class InternalFace
        {
            public List<Vector3> Vertices { get; set; } = new List<Vector3>();
            public bool HasHoles { get; set; } = false;
            public List<List<Vector3>> Holes { get; set; } = new List<List<Vector3>>();
            public Vector3 Normal { get; set; }
            public double PlaneDistance { get; set; }
            public Material? SurfaceMaterial { get; set; }
            public TextureMapping? Texture { get; set; }
        }

        /// <summary>
        /// Merges the coplanar triangles back into one polygon per original ValnoTec face.
        /// <paramref name="merge"/> selects the rule by which the merged loops are measured
        /// and combined. Returns the input unchanged when nothing can be extracted.
        /// </summary>
        public static List<Face> ExtractBoundry(List<Face> faces, CoplanarMerge merge = CoplanarMerge.InPlane)
        {
            // Nothing to merge, so the same list instance is returned.
            if (faces.Count == 0)
            {
                return faces;
            }

            // Calculate translation offset to eliminate ALL coordinate rounding errors.
            Vector3 translationOffset = CalculateTranslationToOrigin(faces);

            // Convert and preserve original orientation information.
            List<InternalFace> internalFaces = ProcessInputFaces(faces, translationOffset);

            // Every face failed validation, so the input is returned rather than an empty result.
            if (internalFaces.Count == 0)
            {
                Log.Warning("ExtractBoundry: No valid internal faces after input processing, return original");
                return faces;
            }

            // Group faces by plane to improve efficiency.
            List<List<InternalFace>> planeGroups = GroupFacesByPlane(internalFaces);

            // Process each plane group independently.
            List<Face> result = new List<Face>();
            foreach (List<InternalFace> planeGroup in planeGroups)
            {
                List<Face> processedPlaneFaces = ProcessPlaneGroup(planeGroup, merge);
                result.AddRange(processedPlaneFaces);
            }

            // An empty result would erase the geometry, so the input is returned instead.
            if (result.Count == 0)
            {
                Log.Warning("ExtractBoundry: Critical error in boundary extraction, return original");
                return faces;
            }

            return result;
        }

        /// <summary>
        /// Processes the input Face objects for validity and preserves their original vertex order.
        /// </summary>
        private static List<InternalFace> ProcessInputFaces(List<Face> solrelioFaces, Vector3 translationOffset)
        {
            List<InternalFace> internalFaces = new List<InternalFace>();

            foreach (Face solrelioFace in solrelioFaces)
            {
                InternalFace? inernalFace = ConvertToInternalFace(solrelioFace, translationOffset);
                if (inernalFace != null)
                {
                    internalFaces.Add(inernalFace);
                }
            }

            return internalFaces;
        }

        /// <summary>
        /// Converts a Face to the internal representation (preserving original order).
        /// </summary>
        private static InternalFace? ConvertToInternalFace(Face solrelioFace, Vector3 translationOffset)
        {
            if (solrelioFace.Vertices == null)
            {
                return null;
            }

            // The outline is copied, so later steps do not change the caller's sequence.
            List<Vector3> vertices = solrelioFace.Vertices.ToList();
            if (vertices.Count < 3)
            {
                // Faces with fewer than 3 points or no normal are left out of the output entirely.
                return null; // Not a valid polygon.
            }

            // Calculate the face normal.
            Vector3? normal = CalculateFaceNormal(vertices);
            if (normal == null)
            {
                return null; // Could not determine normal.
            }

            // Calculate plane distance with offset correction.
            double originalDistance = CalculatePlaneDistance(vertices, normal.Value, translationOffset);

            // Preserve the original vertex order (no normalization).
            DetermineWindingOrder(vertices, normal.Value);

            // Store the holes if any.
            List<List<Vector3>> holes = new List<List<Vector3>>();
            if (solrelioFace.Holes.Count > 0)
            {
                foreach (FaceHole hole in solrelioFace.Holes)
                {
                    // Holes with fewer than 3 points are dropped without notice.
                    if (hole.Vertices != null && hole.Vertices.Count() >= 3)
                    {
                        List<Vector3> holeVertices = hole.Vertices.ToList();

                        // Preserve the ORIGINAL hole winding order.
                        DetermineWindingOrder(holeVertices, normal.Value);

                        // Store the original hole directly.
                        holes.Add(holeVertices);
                    }
                }
            }

            InternalFace result = new InternalFace
            {
                Vertices = vertices,
                HasHoles = holes.Any(),
                Holes = holes,
                Normal = normal.Value,
                PlaneDistance = originalDistance,
                SurfaceMaterial = solrelioFace.SurfaceMaterial,
                Texture = solrelioFace.Texture
            };

            return result;
        }

        /// <summary>
        /// Merges the triangles of one original face back into its outline.
        /// The result keeps the orientation the outline already has; which edges
        /// form the outline and which bound a hole is decided by
        /// <see cref="DeterminePolygonHierarchy"/>.
        /// </summary>
        private static List<Face> MergeConnectedFaces(List<InternalFace> connectedFaces, CoplanarMerge merge)
        {
            if (connectedFaces.Count == 0)
            {
                return new List<Face>();
            }

            // Every face in the group shares the same texture by grouping. The material is taken
            // from the first face only.
            Material? firstMaterial = connectedFaces[0].SurfaceMaterial;
            TextureMapping? firstTexture = connectedFaces[0].Texture;

            // Collect all the edges of all the faces.
            List<FaceEdge> allEdges = BuildEdgeUsageMap(connectedFaces).Values
                .Where(info => info.UsageCount == 1) // Only boundary edges (used by exactly one face).
                .Select(info => info.Edge)
                .ToList();

            // Fewer than 3 boundary edges cannot enclose anything, so the faces are returned as
            // they are.
            if (allEdges.Count < 3)
            {
                Log.Warning($"MergeConnectedFaces: Not enough boundary edges ({allEdges.Count}) to form polygon");
                return connectedFaces.Select(ConvertToResultFace).ToList();
            }

            // Use the stored plane normal for boundary extraction.
            Vector3 planeNormal = connectedFaces[0].Normal;

            // Find the dominant component of the normal.
            Vector3 absNormal = new Vector3(
                Math.Abs(planeNormal.X),
                Math.Abs(planeNormal.Y),
                Math.Abs(planeNormal.Z));

            // Flip the normal so that its dominant component is positive.
            if (absNormal.X >= absNormal.Y && absNormal.X >= absNormal.Z && planeNormal.X < 0)
                planeNormal = -planeNormal;
            else if (absNormal.Y >= absNormal.X && absNormal.Y >= absNormal.Z && planeNormal.Y < 0)
                planeNormal = -planeNormal;
            else if (absNormal.Z >= absNormal.X && absNormal.Z >= absNormal.Y && planeNormal.Z < 0)
                planeNormal = -planeNormal;

            // Connect the edges into polygons using the rightmost turn algorithm.
            BoundaryExtraction extraction = ExtractPolygonsFromEdges(allEdges, planeNormal, merge);
            List<List<Vector3>> boundaryPolygons = extraction.Polygons;

            // If the walk closed no loop or had to discard edges, the boundary was not
            // fully recovered: keep the source faces rather than merge a partial outline.
            if (boundaryPolygons.Count == 0 || extraction.DiscardedEdges > 0)
            {
                Log.Warning(
                    $"MergeConnectedFaces: incomplete boundary extraction for {connectedFaces.Count} coplanar face(s) " +
                    $"({allEdges.Count} boundary edge(s) in, {boundaryPolygons.Count} closed loop(s) out, " +
                    $"{extraction.DiscardedEdges} edge(s) discarded); keeping the source faces instead of a partial merge.");

                return connectedFaces.Select(ConvertToResultFace).ToList();
            }

            // A valid outline never passes a vertex it has already been at.
            if (merge == CoplanarMerge.InPlane && boundaryPolygons.Any(HasRepeatedVertex))
            {
                Log.Warning(
                    $"MergeConnectedFaces: a loop of {connectedFaces.Count} coplanar face(s) passes through one of its vertices twice; " +
                    "keeping the source faces instead of a self-touching outline.");

                return connectedFaces.Select(ConvertToResultFace).ToList();
            }

            // A loop that crosses itself means the coplanar faces overlap.
            if (merge == CoplanarMerge.InPlane)
            {
                if (boundaryPolygons.Any(Geometry3D.AreVerticesSelfIntersecting))
                {
                    Log.Warning(
                        $"MergeConnectedFaces: a loop of {connectedFaces.Count} coplanar face(s) crosses itself, so the faces overlap; " +
                        "keeping the source faces instead of a self-intersecting outline.");

                    return connectedFaces.Select(ConvertToResultFace).ToList();
                }
            }

            // Simple case: one boundary polygon means no holes.
            if (boundaryPolygons.Count == 1)
            {
                List<FaceHole> allHoles = new List<FaceHole>();

                // Preserve any existing holes from original faces.
                foreach (InternalFace face in connectedFaces)
                {
                    foreach (List<Vector3> existingHole in face.Holes)
                    {
                        allHoles.Add(new FaceHole(existingHole));
                    }
                }

                // Keep the winding the outline already has, exactly as it arrived.
                Face resultFace = new Face(
                    boundaryPolygons[0],
                    allHoles,
                    firstMaterial,
                    firstTexture);

                return new List<Face> { resultFace };
            }

            // Multiple boundaries case: determine hierarchy.
            PolygonHierarchy polygonHierarchy = DeterminePolygonHierarchy(boundaryPolygons, merge);

            // XY-projected merging combines the loops by the legacy rule.
            if (merge == CoplanarMerge.XyProjected)
            {
                return MergeLoopsAsBeforeSuits1198(connectedFaces, boundaryPolygons, polygonHierarchy, firstMaterial, firstTexture);
            }

            List<Vector3> outerBoundary = polygonHierarchy.OuterBoundary;
            List<List<Vector3>> detectedHoles = polygonHierarchy.Holes;

            // Scope guard: every boundary loop must have been classified as either the
            // outline or a hole. A loop that is neither — a second coplanar shell this
            // face never contained — would otherwise vanish without a trace.
            int unclassifiedLoopCount = boundaryPolygons.Count(
                p => !ReferenceEquals(p, outerBoundary) && !detectedHoles.Contains(p));

            if (unclassifiedLoopCount > 0)
            {
                Log.Warning(
                    $"MergeConnectedFaces: {unclassifiedLoopCount} of {boundaryPolygons.Count} loop(s) of {connectedFaces.Count} coplanar face(s) " +
                    "are neither the outline nor a valid hole; keeping the source faces instead of a partial merge.");

                return connectedFaces.Select(ConvertToResultFace).ToList();
            }

            // Convert holes back to Face.Holes format.
            List<FaceHole> resultHoles = new List<FaceHole>();
            // Holes the source faces already carried come first, followed by the loops detected as
            // holes.
            foreach (InternalFace face in connectedFaces)
            {
                foreach (List<Vector3> existingHole in face.Holes)
                {
                    resultHoles.Add(new FaceHole(existingHole));
                }
            }

            foreach (List<Vector3> detectedHole in detectedHoles)
            {
                resultHoles.Add(new FaceHole(detectedHole));
            }

            // Keep the winding each outline already has, exactly as it arrived.
            Face finalFace = new Face(
                outerBoundary,
                resultHoles,
                firstMaterial,
                firstTexture);

            return new List<Face> { finalFace };
        }

        /// <summary>
        /// Combines the loops by the legacy rule: the outline carries the existing and
        /// detected holes, every unclassified loop becomes a face of its own, and without
        /// any hole only the outline is kept.
        /// </summary>
        private static List<Face> MergeLoopsAsBeforeSuits1198(
            List<InternalFace> connectedFaces,
            List<List<Vector3>> boundaryPolygons,
            PolygonHierarchy polygonHierarchy,
            Material? material,
            TextureMapping? texture)
        {
            List<Vector3> outerBoundary = polygonHierarchy.OuterBoundary;
            List<List<Vector3>> detectedHoles = polygonHierarchy.Holes;

            // Loops that are neither the outline nor a detected hole.
            List<List<Vector3>> strayLoops = boundaryPolygons
                .Where(p => !ReferenceEquals(p, outerBoundary) && !detectedHoles.Contains(p))
                .ToList();

            List<Face> result = new List<Face>();

            // Keep whatever holes the source faces already carried.
            List<FaceHole> allHoles = new List<FaceHole>();
            foreach (InternalFace face in connectedFaces)
            {
                foreach (List<Vector3> existingHole in face.Holes)
                {
                    allHoles.Add(new FaceHole(existingHole));
                }
            }

            foreach (List<Vector3> detectedHole in detectedHoles)
            {
                allHoles.Add(new FaceHole(detectedHole));
            }

            // The second test alone decides, because every detected hole is also in allHoles.
            if (detectedHoles.Any() || allHoles.Any())
            {
                Face outerFace = new Face(outerBoundary, allHoles, material, texture);
                result.Add(outerFace);
            }

            // Every unclassified loop becomes a standalone face.
            if (strayLoops.Any())
            {
                foreach (List<Vector3> strayLoop in strayLoops)
                {
                    result.Add(new Face(strayLoop, new List<FaceHole>(), material, texture));
                }
            }

            // Without any hole, only the outline is kept.
            if (!detectedHoles.Any() && !allHoles.Any() && strayLoops.Count == boundaryPolygons.Count - 1)
            {
                result.Clear();
                result.Add(new Face(outerBoundary, new List<FaceHole>(), material, texture));
            }

            return result;
        }

        /// <summary>
        /// Builds the usage map of every edge belonging to <paramref name="faces"/>.
        /// Keyed canonically (<see cref="CreateCanonicalEdgeKey"/>, 9 decimal places),
        /// so an edge met by two coplanar faces in opposite directions counts twice
        /// and an edge met once is a boundary edge.
        /// </summary>
        private static Dictionary<string, EdgeUsageInfo> BuildEdgeUsageMap(List<InternalFace> faces)
        {
            Dictionary<string, EdgeUsageInfo> edgeUsageMap = new Dictionary<string, EdgeUsageInfo>();

            foreach (InternalFace face in faces)
            {
                foreach (FaceEdge edge in GetFaceEdges(face.Vertices))
                {
                    string edgeKey = CreateCanonicalEdgeKey(edge.Start, edge.End);

                    if (edgeUsageMap.ContainsKey(edgeKey))
                    {
                        // An edge met by a second face, in either direction, now counts 2 and so
                        // is not a boundary edge. A third face on the same edge raises the count
                        // to 3, which also excludes it.
                        edgeUsageMap[edgeKey].UsageCount++;
                        continue;
                    }

                    edgeUsageMap[edgeKey] = new EdgeUsageInfo(edge);
                }
            }

            return edgeUsageMap;
        }

        /// <summary>
        /// Connects <paramref name="edges"/> into closed polygons.
        ///
        /// Edges that <see cref="ConstructPolygonFromEdges(List{FaceEdge}, Vector3, out HashSet{string})"/>
        /// could not close into a loop are removed from the input and counted in
        /// <see cref="BoundaryExtraction.DiscardedEdges"/>. The caller treats a non-zero
        /// count as an incomplete extraction rather than merging on the survivors.
        /// </summary>
        internal static BoundaryExtraction ExtractPolygonsFromEdges(
            List<FaceEdge> edges, Vector3 faceNormal, CoplanarMerge merge = CoplanarMerge.InPlane)
        {
            List<List<Vector3>> polygons = new List<List<Vector3>>();
            List<FaceEdge> edgesCopy = edges.ToList();
            int discardedEdgeCount = 0;
            int walkAttempts = 0;

            while (edgesCopy.Count > 0)
            {
                int initialEdgeCount = edgesCopy.Count;
                walkAttempts++;

                List<Vector3> polygon = ConstructPolygonFromEdges(edgesCopy, faceNormal, out HashSet<string> consumedEdgeKeys);

                if (polygon != null && polygon.Count >= 3)
                {
                    // Always simplify and validate polygons.
                    List<Vector3> simplifiedPolygon = SimplifyCollinearPoints(polygon);

                    // A closed loop whose simplified form has fewer than 3 points, or area 1e-10
                    // or less, is dropped. Its edges are still consumed and not counted as
                    // discarded.
                    if (simplifiedPolygon.Count >= 3 &&
                        CalculatePolygonArea(simplifiedPolygon, merge) > 1e-10)
                    {
                        polygons.Add(simplifiedPolygon);
                    }

                    // Only the edges the walk actually closed into this polygon are consumed.
                    RemoveConsumedEdges(edgesCopy, consumedEdgeKeys);
                }
                else
                {
                    // The walk closed no loop: the edges it visited are removed and
                    // counted as discarded.
                    RemoveConsumedEdges(edgesCopy, consumedEdgeKeys);
                    // Edges visited by a walk that never closed are counted as discarded, along
                    // with any duplicates that share their keys.
                    discardedEdgeCount += initialEdgeCount - edgesCopy.Count;
                }

                // Safety break: if we're not consuming edges, break.
                if (edgesCopy.Count == initialEdgeCount)
                {
                    // Try to remove at least one edge to prevent infinite loop.
                    edgesCopy.RemoveAt(0);
                    discardedEdgeCount++;
                }
            }

            return new BoundaryExtraction(polygons, discardedEdgeCount, walkAttempts);
        }

        /// <summary>
        /// Removes from <paramref name="remainingEdges"/> the edges whose canonical keys
        /// the walk reported as consumed. Nothing else is touched.
        /// </summary>
        private static void RemoveConsumedEdges(List<FaceEdge> remainingEdges, HashSet<string> consumedEdgeKeys)
        {
            if (consumedEdgeKeys.Count == 0)
            {
                return;
            }

            // Matching is by canonical key, so every copy of an edge with the same rounded
            // coordinates is removed, whichever direction it runs.
            remainingEdges.RemoveAll(e => consumedEdgeKeys.Contains(CreateCanonicalEdgeKey(e.Start, e.End)));
        }

        internal static List<Vector3> ConstructPolygonFromEdges(List<FaceEdge> availableEdges, Vector3 faceNormal)
            => ConstructPolygonFromEdges(availableEdges, faceNormal, out _);

        /// <summary>
        /// The edge walk behind a merge.
        ///
        /// Returns the loop only when the walk CLOSES it. A walk that ends at a vertex
        /// that is not its own start — it found no fitting edge and wandered away — is
        /// rejected (returns <c>null</c>).
        /// </summary>
        internal static List<Vector3> ConstructPolygonFromEdges(
            List<FaceEdge> availableEdges, Vector3 faceNormal, out HashSet<string> consumedEdgeKeys)
        {
            HashSet<string> consumed = new HashSet<string>();
            consumedEdgeKeys = consumed;

            if (availableEdges.Count < 3)
            {
                return null;
            }

            List<Vector3> polygon = new List<Vector3>();
            // The walk works on a copy and leaves availableEdges untouched. The caller learns what
            // was used only through consumedEdgeKeys.
            List<FaceEdge> remainingEdges = availableEdges.ToList();

            // Start with any edge.
            FaceEdge currentEdge = remainingEdges[0];
            polygon.Add(currentEdge.Start);
            polygon.Add(currentEdge.End);
            consumed.Add(CreateCanonicalEdgeKey(currentEdge.Start, currentEdge.End));
            remainingEdges.RemoveAt(0);

            Vector3 currentVertex = currentEdge.End;
            Vector3 previousVertex = currentEdge.Start;
            Vector3 startVertex = currentEdge.Start;

            // The walk ends by finding an edge back at `startVertex`. If it runs out of
            // edges first, `closed` stays false and the partial path is discarded.
            bool closed = false;

            // Continue following edges until back to start or no more edges.
            while (remainingEdges.Count > 0 && polygon.Count < MaxPolygonVertices)
            {
                // Find edge that goes with rightmost turn from current direction.
                int nextEdgeIndex = FindNextEdgeUsingRightmostTurn(remainingEdges, previousVertex,
                    currentVertex, startVertex, polygon.Count, faceNormal);

                if (nextEdgeIndex == -1)
                {
                    break; // No connecting edge found.
                }

                FaceEdge nextEdge = remainingEdges[nextEdgeIndex];

                // Determine which vertex continues the polygon.
                Vector3 nextVertex = GetNextVertex(nextEdge, currentVertex);

                // Check if we're back to start.
                if (AreVerticesEqual(nextVertex, startVertex))
                {
                    // The closing edge counts as consumed but adds no vertex, because the start is
                    // already the first point.
                    consumed.Add(CreateCanonicalEdgeKey(nextEdge.Start, nextEdge.End));
                    remainingEdges.RemoveAt(nextEdgeIndex);
                    closed = true;
                    break; // Found complete loop.
                }
                polygon.Add(nextVertex);
                consumed.Add(CreateCanonicalEdgeKey(nextEdge.Start, nextEdge.End));

                // Update for next iteration.
                previousVertex = currentVertex;
                currentVertex = nextVertex;
                remainingEdges.RemoveAt(nextEdgeIndex);
            }

            // Validate the polygon: it must close AND have at least 3 vertices.
            if (closed && polygon.Count >= 3)
            {
                return polygon;
            }

            // No loop was closed; the edges visited are still reported in `consumedEdgeKeys`.
            return null;
        }

        private static int FindNextEdgeUsingRightmostTurn(List<FaceEdge> edges, Vector3 previousVertex,
            Vector3 currentVertex, Vector3 startVertex, int currentVertexCount, Vector3 faceNormal)
        {
            List<int> validEdges = new List<int>();

            // Find all edges connected to current vertex.
            for (int i = 0; i < edges.Count; i++)
            {
                FaceEdge edge = edges[i];
                if (AreVerticesEqual(currentVertex, edge.Start) || AreVerticesEqual(currentVertex, edge.End))
                {
                    validEdges.Add(i);
                }
            }

            if (validEdges.Count == 0)
            {
                return -1;
            }

            if (validEdges.Count == 1)
            {
                return validEdges[0];
            }

            // If we're back to start, prefer edge that closes the loop.
            if (currentVertexCount >= 3)
            {
                foreach (int edgeIndex in validEdges)
                {
                    Vector3 nextVertex = GetNextVertex(edges[edgeIndex], currentVertex);
                    if (AreVerticesEqual(nextVertex, startVertex))
                    {
                        return edgeIndex;
                    }
                }
            }

            // Use rightmost turn algorithm relative to face normal.
            // Calculate incoming direction.
            Vector3 incomingDirection = (currentVertex - previousVertex);
            double incomingLength = incomingDirection.Length;
            // A zero-length incoming step gives no direction, so the first connected edge is
            // taken.
            if (incomingLength < 1e-10)
            {
                return validEdges[0]; // Fallback.
            }
            incomingDirection = incomingDirection / incomingLength;

            // For each valid edge, calculate turn angle.
            double faceNormalLength = faceNormal.Length;
            if (faceNormalLength < 1e-10)
            {
                return validEdges[0]; // Fallback.
            }
            Vector3 normal = faceNormal / faceNormalLength;

            int bestEdgeIndex = validEdges[0];
            // MinValue lets the first non-degenerate edge always win. If every candidate is
            // degenerate, the first connected edge is returned.
            double bestRightness = double.MinValue;

            foreach (int edgeIndex in validEdges)
            {
                FaceEdge edge = edges[edgeIndex];
                Vector3 nextVertex = GetNextVertex(edge, currentVertex);
                Vector3 outgoingDirection = (nextVertex - currentVertex);
                double outgoingLength = outgoingDirection.Length;

                if (outgoingLength < 1e-10)
                {
                    continue; // Skip degenerate edges.
                }

                outgoingDirection = outgoingDirection / outgoingLength;

                // Calculate cross product (incoming × outgoing) and dot with normal.
                Vector3 crossProduct = new Vector3(
                    incomingDirection.Y * outgoingDirection.Z - incomingDirection.Z * outgoingDirection.Y,
                    incomingDirection.Z * outgoingDirection.X - incomingDirection.X * outgoingDirection.Z,
                    incomingDirection.X * outgoingDirection.Y - incomingDirection.Y * outgoingDirection.X);

                // Positive dot product with normal indicates rightmost turn.
                double rightness = crossProduct.Dot(normal);

                if (rightness > bestRightness)
                {
                    bestRightness = rightness;
                    bestEdgeIndex = edgeIndex;
                }
            }

            return bestEdgeIndex;
        }

        private static Vector3 GetNextVertex(FaceEdge edge, Vector3 currentVertex)
        {
            // If currentVertex matches neither end, Start is returned. Callers only pass edges
            // already found to touch currentVertex.
            if (!AreVerticesEqual(currentVertex, edge.Start))
            {
                return edge.Start; // Use start as next vertex if current is end.
            }
            return edge.End; // Use end as next vertex if current is start.
        }

        private static bool FacesShareEdge(InternalFace face1, InternalFace face2)
        {
            List<FaceEdge> face1Edges = GetFaceEdges(face1.Vertices);
            List<FaceEdge> face2Edges = GetFaceEdges(face2.Vertices);

            // Edges match by tolerant vertex equality in either direction, so a single shared edge
            // is enough to connect two faces.
            foreach (FaceEdge edge1 in face1Edges)
            {
                foreach (FaceEdge edge2 in face2Edges)
                {
                    bool matches = AreEdgesEqual(edge1, edge2);
                    if (matches)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static List<FaceEdge> GetFaceEdges(List<Vector3> vertices)
        {
            List<FaceEdge> edges = new List<FaceEdge>();
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 start = vertices[i];
                // The modulo wraps the last vertex back to the first, so a loop of n points gives
                // n edges.
                Vector3 end = vertices[(i + 1) % vertices.Count];
                edges.Add(new FaceEdge(start, end));
            }

            return edges;
        }

        /// <summary>
        /// Creates a canonical edge key that's independent of direction.
        /// Always returns the same key regardless of whether the edge goes A→B or B→A.
        /// </summary>
        private static string CreateCanonicalEdgeKey(Vector3 start, Vector3 end)
        {
            // Always order the key by lexicographic comparison of coordinates.
            Vector3 canonicalStart, canonicalEnd;

            // Compare start and end to ensure consistent ordering.
            if (CompareVertices(start, end) <= 0)
            {
                canonicalStart = start;
                canonicalEnd = end;
            }
            else
            {
                canonicalStart = end;
                canonicalEnd = start;
            }

            // The key holds each coordinate rounded to 9 decimals, so two edges share a key only
            // when all six rounded values match. Points within EdgeTolerance can still fall on
            // either side of a rounding step, for example 0.0000000004 gives "0.000000000" while
            // 0.0000000006 gives "0.000000001". Such edges count as two separate boundary edges.
            string key = $"{canonicalStart.X.ToString($"F{9}")},{canonicalStart.Y.ToString($"F{9}")},{canonicalStart.Z.ToString($"F{9}")}→{canonicalEnd.X.ToString($"F{9}")},{canonicalEnd.Y.ToString($"F{9}")},{canonicalEnd.Z.ToString($"F{9}")}";

            return key;
        }

        /// <summary>
        /// Compares two vertices lexicographically (X, then Y, then Z).
        /// </summary>
        private static int CompareVertices(Vector3 v1, Vector3 v2)
        {
            int xCompare = v1.X.CompareTo(v2.X);
            if (xCompare != 0)
            {
                return xCompare;
            }

            int yCompare = v1.Y.CompareTo(v2.Y);
            if (yCompare != 0)
            {
                return yCompare;
            }

            return v1.Z.CompareTo(v2.Z);
        }

        private static bool AreEdgesEqual(FaceEdge edge1, FaceEdge edge2)
        {
            bool result = (AreVerticesEqual(edge1.Start, edge2.Start) && AreVerticesEqual(edge1.End, edge2.End)) ||
                          (AreVerticesEqual(edge1.Start, edge2.End) && AreVerticesEqual(edge1.End, edge2.Start));

            return result;
        }

        private static bool AreVerticesEqual(Vector3 v1, Vector3 v2)
        {
            return Math.Abs(v1.X - v2.X) < EdgeTolerance &&
                   Math.Abs(v1.Y - v2.Y) < EdgeTolerance &&
                   Math.Abs(v1.Z - v2.Z) < EdgeTolerance;
        }

        /// <summary>
        /// Removes collinear points in the middle of straight lines to eliminate unnecessary vertices.
        /// </summary>
        private static List<Vector3> SimplifyCollinearPoints(List<Vector3> vertices)
        {
            // A triangle is never simplified.
            if (vertices.Count <= 3)
            {
                return vertices; // Can't simplify further.
            }

            List<Vector3> simplified = new List<Vector3>();

            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 prev = vertices[(i - 1 + vertices.Count) % vertices.Count];
                Vector3 current = vertices[i];
                Vector3 next = vertices[(i + 1) % vertices.Count];

                // Check if current point is collinear with previous and next.
                if (!ArePointsCollinear(prev, current, next, CoplanarityTolerance))
                {
                    simplified.Add(current);
                }
            }

            // Ensure we don't remove too many vertices.
            if (simplified.Count < 3)
            {
                return vertices;
            }

            return simplified;
        }

        /// <summary>
        /// Determines if three points are collinear within tolerance.
        /// </summary>
        private static bool ArePointsCollinear(Vector3 p1, Vector3 p2, Vector3 p3, double tolerance)
        {
            Vector3 v1 = p2 - p1;
            Vector3 v2 = p3 - p1;

            Vector3 crossProduct = new Vector3(
                v1.Y * v2.Z - v1.Z * v2.Y,
                v1.Z * v2.X - v1.X * v2.Z,
                v1.X * v2.Y - v1.Y * v2.X);

            // If cross product is very small, points are collinear.
            double magnitude = crossProduct.Length;
            // The cross product's length is |v1|·|v2|·sin θ, so the tolerance is not a fixed
            // angle. With both legs of length 1, a point counts as collinear when sin θ < 1e-6.
            // With legs of length 1000, the angle must be a million times smaller.
            return magnitude < tolerance;
        }

        private static string DetermineWindingOrder(List<Vector3> vertices, Vector3 normal)
        {
            // Simple heuristic: calculate signed area in 2D projection.
            if (vertices.Count < 3)
            {
                return "Unknown";
            }

            // Project to 2D using the normal.
            List<(double X, double Y)> projected = ProjectTo2D(vertices, normal);

            // Calculate signed area.
            double signedArea = CalculateSignedArea(projected);

            // Positive area means counterclockwise in the projected 2D frame, which depends on
            // which axis is dropped.
            return signedArea > 0 ? "Counter-Clockwise" : "Clockwise";
        }

        private static List<(double X, double Y)> ProjectTo2D(List<Vector3> vertices, Vector3 normal)
        {
            List<(double X, double Y)> projected = new List<(double X, double Y)>();

            // Find the dominant axis of the normal.
            Vector3 abs = new Vector3(Math.Abs(normal.X), Math.Abs(normal.Y), Math.Abs(normal.Z));

            // Project onto the plane perpendicular to the dominant axis.
            if (abs.Z >= abs.X && abs.Z >= abs.Y)
            {
                // Project onto XY plane.
                foreach (Vector3 v in vertices)
                {
                    projected.Add((v.X, v.Y));
                }
            }
            else if (abs.Y >= abs.X && abs.Y >= abs.Z)
            {
                // Project onto XZ plane.
                foreach (Vector3 v in vertices)
                {
                    projected.Add((v.X, v.Z));
                }
            }
            else
            {
                // Project onto YZ plane.
                foreach (Vector3 v in vertices)
                {
                    projected.Add((v.Y, v.Z));
                }
            }

            return projected;
        }

        private static double CalculateSignedArea(List<(double X, double Y)> vertices)
        {
            double area = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                (double X, double Y) v1 = vertices[i];
                (double X, double Y) v2 = vertices[(i + 1) % vertices.Count];
                area += (v1.X * v2.Y - v2.X * v1.Y);
            }

            return area / 2.0;
        }

        private static Vector3? CalculateFaceNormal(List<Vector3> vertices)
        {
            if (vertices.Count < 3)
            {
                return null;
            }

            // Use Newell's method for normal calculation.
            Vector3 normal = Vector3.Zero;

            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 current = vertices[i];
                Vector3 next = vertices[(i + 1) % vertices.Count];

                // Newell's method sums twice the projected signed areas on each axis. It stays
                // valid for non-convex and slightly non-planar loops.
                normal.X += (current.Y - next.Y) * (current.Z + next.Z);
                normal.Y += (current.Z - next.Z) * (current.X + next.X);
                normal.Z += (current.X - next.X) * (current.Y + next.Y);
            }

            // Normalize the normal vector.
            double length = normal.Length;
            // A loop with all its points on one line, or of zero area, gives a near-zero sum and
            // so has no normal.
            if (length < 1e-12)
            {
                return null; // Degenerate case.
            }

            return normal / length;
        }

        /// <summary>
        /// Returns the negated minimum of every outline and hole coordinate. With no vertices it
        /// returns the zero vector.
        /// </summary>
        private static Vector3 CalculateTranslationToOrigin(List<Face> solrelioFaces)
        {
            List<Vector3> allVertices = new List<Vector3>();

            foreach (Face solrelioFace in solrelioFaces)
            {
                if (solrelioFace.Vertices != null)
                {
                    allVertices.AddRange(solrelioFace.Vertices);

                    // Also include hole vertices for complete bounding box.
                    if (solrelioFace.Holes.Count > 0)
                    {
                        foreach (FaceHole hole in solrelioFace.Holes)
                        {
                            if (hole.Vertices != null)
                            {
                                allVertices.AddRange(hole.Vertices);
                            }
                        }
                    }
                }
            }

            // Empty input gives no shift.
            if (allVertices.Count == 0)
            {
                return new Vector3(0, 0, 0);
            }

            // Find the minimum coordinates across all vertices.
            double minX = allVertices.Min(v => v.X);
            double minY = allVertices.Min(v => v.Y);
            double minZ = allVertices.Min(v => v.Z);

            // Return translation vector to move everything to positive space.
            return new Vector3(-minX, -minY, -minZ);
        }

        /// <summary>
        /// Determines the hierarchy of polygons based on containment and sizes.
        /// The OuterBoundary is the largest polygon not contained in any other,
        /// and Holes are the valid polygons contained within the OuterBoundary.
        /// </summary>
        private static PolygonHierarchy DeterminePolygonHierarchy(List<List<Vector3>> boundaryPolygons, CoplanarMerge merge)
        {
            if (boundaryPolygons.Count == 0)
            {
                return new PolygonHierarchy { OuterBoundary = new List<Vector3>(), Holes = new List<List<Vector3>>() };
            }

            if (boundaryPolygons.Count == 1)
            {
                return new PolygonHierarchy { OuterBoundary = boundaryPolygons[0], Holes = new List<List<Vector3>>() };
            }

            // Find the polygon that contains all others (the outer boundary).
            List<Vector3> largestPolygon = null;

            // First, identify polygons that are not contained within any other polygon.
            foreach (List<Vector3> candidate in boundaryPolygons)
            {
                bool isContained = false;
                foreach (List<Vector3> potentialContainer in boundaryPolygons)
                {
                    if (candidate == potentialContainer)
                    {
                        continue; // Skip self-comparison.
                    }

                    // Check if candidate is contained within potentialContainer.
                    if (IsPolygonContainedWithin(candidate, potentialContainer))
                    {
                        isContained = true;
                        break;
                    }
                }

                if (!isContained)
                {
                    // This polygon is not contained within any other, it's a potential outer boundary.
                    if (largestPolygon == null || CalculatePolygonArea(candidate, merge) > CalculatePolygonArea(largestPolygon, merge))
                    {
                        largestPolygon = candidate;
                    }
                }
            }

            // If we didn't find a definitive outer boundary, look for the largest polygon.
            if (largestPolygon == null)
            {
                // This is reached only when every loop lies inside some other loop, for example
                // two loops that each contain all of the other's vertices.
                largestPolygon = boundaryPolygons.OrderByDescending(p => CalculatePolygonArea(p, merge)).First();
            }

            // Now find all other polygons that are inside the outer boundary (holes).
            List<List<Vector3>> holes = new List<List<Vector3>>();

            foreach (List<Vector3> candidate in boundaryPolygons)
            {
                if (candidate == largestPolygon)
                {
                    continue; // Skip the outer boundary itself.
                }

                // Check if this polygon is significantly inside the outer boundary.
                if (IsPolygonContainedWithin(candidate, largestPolygon))
                {
                    // Validate that it's actually a hole and not just an overlapping area
                    // Check if the hole polygon is sufficiently smaller than the outer.
                    if (IsValidHoleGeometry(candidate, largestPolygon, merge))
                    {
                        holes.Add(candidate);
                    }
                }
            }

            return new PolygonHierarchy { OuterBoundary = largestPolygon, Holes = holes };
        }

        private static bool IsPolygonContainedWithin(List<Vector3> polygonA, List<Vector3> polygonB)
        {
            // Check if all vertices of polygonA are inside polygonB.
            foreach (Vector3 vertex in polygonA)
            {
                // Only vertices are tested, so a polygon whose edges leave B between its vertices
                // still counts as contained.
                if (!IsPointInPolygon(vertex, polygonB))
                {
                    return false; // At least one vertex is outside, so polygonA is not contained within polygonB.
                }
            }

            return true; // All vertices of polygonA are inside polygonB.
        }

        private static bool IsValidHoleGeometry(List<Vector3> holePolygon, List<Vector3> outerBoundary, CoplanarMerge merge)
        {
            double holeArea = CalculatePolygonArea(holePolygon, merge);
            double outerArea = CalculatePolygonArea(outerBoundary, merge);

            // Allow holes that are minimum 0.1% of outer area and maximum 90% of outer area.
            if (holeArea < outerArea * 0.001 || holeArea > outerArea * 0.9)
            {
                return false;
            }

            // Check that the hole doesn't touch the outer boundary edges.
            // Check vertices that are too close to the boundary.
            foreach (Vector3 holeVertex in holePolygon)
            {
                double minDistanceToOuter = double.MaxValue;

                for (int i = 0; i < outerBoundary.Count; i++)
                {
                    Vector3 start = outerBoundary[i];
                    Vector3 end = outerBoundary[(i + 1) % outerBoundary.Count];

                    double distance = CalculatePointToLineDistance(holeVertex, start, end);
                    minDistanceToOuter = Math.Min(minDistanceToOuter, distance);
                }

                // If any hole vertex is too close to the outer boundary, it might be touching.
                if (minDistanceToOuter < CoplanarityTolerance)
                {
                    return false;
                }
            }

            // Both polygons must have a determinable normal.
            Vector3? boundaryNormal = CalculateFaceNormal(outerBoundary);
            Vector3? holeNormal = CalculateFaceNormal(holePolygon);

            if (boundaryNormal == null || holeNormal == null)
            {
                return false;
            }

            return true;
        }

        private static double CalculatePointToLineDistance(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
        {
            Vector3 lineVec = lineEnd - lineStart;
            double lineLen = lineVec.Length;
            if (lineLen < 1e-10)
            {
                // A zero-length segment is treated as its start point.
                return (point - lineStart).Length;
            }

            Vector3 normalizedLine = lineVec / lineLen;
            Vector3 pointToStart = point - lineStart;
            double projection = pointToStart.Dot(normalizedLine);

            // Clamping the projection gives the distance to the segment rather than to the
            // infinite line. Past either end it becomes the distance to that endpoint.
            projection = Math.Max(0, Math.Min(lineLen, projection));
            Vector3 closestPoint = lineStart + (normalizedLine * projection);

            return (point - closestPoint).Length;
        }

        private static bool IsPointInPolygon(Vector3 point, List<Vector3> polygon)
        {
            if (polygon.Count < 3)
            {
                return false;
            }

            // Use the normal of the polygon to project it to 2D.
            Vector3? normal = CalculateFaceNormal(polygon);
            if (normal == null)
            {
                // A loop with no usable normal contains nothing.
                return false;
            }

            // Project the point and polygon to 2D.
            Vector3 abs = new Vector3(Math.Abs(normal.Value.X), Math.Abs(normal.Value.Y), Math.Abs(normal.Value.Z));
            double testX, testY;
            List<(double X, double Y)> poly2D = new List<(double X, double Y)>();

            // The same dominant-axis choice as ProjectTo2D. When components are equal, Z wins,
            // then Y.
            if (abs.Z >= abs.X && abs.Z >= abs.Y)
            {
                // Project onto XY plane.
                testX = point.X;
                testY = point.Y;
                foreach (Vector3 v in polygon)
                {
                    poly2D.Add((v.X, v.Y));
                }
            }
            else if (abs.Y >= abs.X)
            {
                // Project onto XZ plane.
                testX = point.X;
                testY = point.Z;
                foreach (Vector3 v in polygon)
                {
                    poly2D.Add((v.X, v.Z));
                }
            }
            else
            {
                // Project onto YZ plane.
                testX = point.Y;
                testY = point.Z;
                foreach (Vector3 v in polygon)
                {
                    poly2D.Add((v.Y, v.Z));
                }
            }

            // Ray casting algorithm.
            int intersections = 0;

            for (int i = 0; i < poly2D.Count; i++)
            {
                (double X, double Y) v1 = poly2D[i];
                (double X, double Y) v2 = poly2D[(i + 1) % poly2D.Count];

                // The first test only passes when v1.Y and v2.Y lie on opposite sides of testY, so
                // they differ and the division is never by zero. Edges parallel to the ray are
                // skipped by that test.
                if ((v1.Y > testY != v2.Y > testY) &&
                    (testX < (v2.X - v1.X) * (testY - v1.Y) / (v2.Y - v1.Y) + v1.X))
                {
                    intersections++;
                }
            }

            // An odd count means inside. A point lying exactly on an edge can come out either way.
            return (intersections % 2) == 1;
        }

        private static double CalculatePlaneDistance(List<Vector3> vertices, Vector3 normal, Vector3 translationOffset)
        {
            if (!vertices.Any())
            {
                return 0;
            }

            // Use the first vertex of the face to calculate distance with offset.
            Vector3 testPoint = vertices[0] + translationOffset;
            double distance = normal.Dot(testPoint);
            return distance;
        }

        /// <summary>
        /// True when the exact vertex sequence of a loop contains a repeated point.
        /// A loop that walks back through one of its own vertices is a tangled boundary.
        /// </summary>
        private static bool HasRepeatedVertex(List<Vector3> loop)
            => loop.Distinct().Count() != loop.Count;

        /// <summary>
        /// Measures a loop's area by the rule <paramref name="merge"/> selects:
        /// projected to the XY plane, or in whichever plane the loop actually lies in.
        /// </summary>
        private static double CalculatePolygonArea(List<Vector3> vertices, CoplanarMerge merge)
            => merge == CoplanarMerge.XyProjected
                ? CalculateXyProjectedArea(vertices)
                : CalculateInPlaneArea(vertices);

        /// <summary>
        /// Area of the shoelace polygon projected to XY plane.
        /// </summary>
        private static double CalculateXyProjectedArea(List<Vector3> vertices)
        {
            if (vertices.Count < 3)
            {
                return 0;
            }

            double area = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v1 = vertices[i];
                Vector3 v2 = vertices[(i + 1) % vertices.Count];
                // The unit square (0,0), (1,0), (1,1), (0,1) sums to 2, which gives an area of 1.
                area += (v1.X * v2.Y - v2.X * v1.Y);
            }

            // Only the projection counts. A vertical wall has area 0 here and is dropped by the
            // 1e-10 test in ExtractPolygonsFromEdges.
            return Math.Abs(area) / 2.0;
        }

        private static double CalculateInPlaneArea(List<Vector3> vertices)
        {
            if (vertices.Count < 3)
            {
                return 0;
            }

            double areaX = 0, areaY = 0, areaZ = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v1 = vertices[i];
                Vector3 v2 = vertices[(i + 1) % vertices.Count];

                areaX += (v1.Y - v2.Y) * (v1.Z + v2.Z);
                areaY += (v1.Z - v2.Z) * (v1.X + v2.X);
                areaZ += (v1.X - v2.X) * (v1.Y + v2.Y);
            }

            // The Newell components are the doubled areas projected on each axis. For a unit
            // square in the XZ plane this gives (0, 2, 0), so the area is 1.
            return Math.Sqrt(areaX * areaX + areaY * areaY + areaZ * areaZ) / 2.0;
        }

        /// <summary>
        /// Converts an InternalFace back to a Face. The outline and each hole polygon
        /// are passed through unchanged.
        /// </summary>
        private static Face ConvertToResultFace(InternalFace internalFace)
        {
            // Each hole list is wrapped again, while the outline list is passed on as it is.
            List<FaceHole> holes = internalFace.Holes.Select(h => new FaceHole(h)).ToList();

            Face result = new Face(internalFace.Vertices, holes, internalFace.SurfaceMaterial, internalFace.Texture);

            return result;
        }

        /// <summary>
        /// Groups faces by plane to ensure only faces that are actually coplanar are grouped together.
        /// </summary>
        private static List<List<InternalFace>> GroupFacesByPlane(List<InternalFace> faces)
        {
            List<List<InternalFace>> planeGroups = new List<List<InternalFace>>();
            HashSet<InternalFace> processed = new HashSet<InternalFace>();

            foreach (InternalFace face in faces)
            {
                if (processed.Contains(face))
                {
                    continue;
                }

                // Start a new plane group with this face.
                List<InternalFace> currentPlaneGroup = new List<InternalFace> { face };
                processed.Add(face);

                // Find all faces that are coplanar with this one.
                foreach (InternalFace candidateFace in faces)
                {
                    // Every candidate is compared with the seed face only. A face coplanar with a
                    // member, but just outside tolerance of the seed, starts a group of its own.
                    if (processed.Contains(candidateFace))
                    {
                        continue;
                    }

                    // Check if planes match first (both normal and distance criteria).
                    if (AreFacesCoplanar(face, candidateFace))
                    {
                        currentPlaneGroup.Add(candidateFace);
                        processed.Add(candidateFace);
                    }
                }

                planeGroups.Add(currentPlaneGroup);
            }

            return planeGroups;
        }

        /// <summary>
        /// Checks if two faces are coplanar (on the same plane).
        /// </summary>
        private static bool AreFacesCoplanar(InternalFace face1, InternalFace face2)
        {
            // Check if normals are parallel (same or opposite direction).
            bool areParallel = Math.Abs(Math.Abs(face1.Normal.Dot(face2.Normal)) - 1.0) <= CoplanarityTolerance;
            // The dot product of unit normals is ±1 for parallel planes. The test allows 1e-6
            // either way, so both facing directions are accepted.
            if (!areParallel)
            {
                return false;
            }

            // Check if plane distances are equal.
            bool sameDistance = Math.Abs(face1.PlaneDistance - face2.PlaneDistance) <= CoplanarityTolerance;

            // Only merge faces on the same plane if they have the same texture and surface material.
            bool sameTexture = HaveSameTexture(face1, face2) && Equals(face1.SurfaceMaterial, face2.SurfaceMaterial);

            // Faces are coplanar if they're parallel and have the same distance from origin.
            return sameDistance && sameTexture;
        }

        /// <summary>
        /// Checks if two faces have the same textures.
        /// </summary>
        private static bool HaveSameTexture(InternalFace face1, InternalFace face2)
        {
            if (face1.Texture != null)
            {
                // Textures are compared with CoplanarityTolerance. A face without a texture groups
                // only with other faces without one.
                return face1.Texture.IsEquivalentTo(face2.Texture, CoplanarityTolerance);
            }

            return face2.Texture == null;
        }

        /// <summary>
        /// Processes a group of coplanar faces independently.
        /// </summary>
        private static List<Face> ProcessPlaneGroup(List<InternalFace> coplanarFaces, CoplanarMerge merge)
        {
            // With zero or one face there is nothing to merge.
            if (coplanarFaces.Count <= 1)
            {
                return coplanarFaces.Select(ConvertToResultFace).ToList();
            }

            // Group these coplanar faces by actual edge connectivity (not plane).
            List<List<InternalFace>> connectedGroups = FindConnectedFaceGroups(coplanarFaces);

            List<Face> result = new List<Face>();

            foreach (List<InternalFace> connectedGroup in connectedGroups)
            {
                // A face with no edge-connected partner is passed through unchanged.
                if (connectedGroup.Count == 1) 
                {
                    result.Add(ConvertToResultFace(connectedGroup[0]));
                }
                else 
                {
                    // Perform DeTriangulation only on edge-connected faces.
                    // Faces that are close but not connected should remain separate.        
                    List<Face> mergedPolygons = MergeConnectedFaces(connectedGroup, merge);
                    result.AddRange(mergedPolygons);
                }
            }

            return result;
        }
        /// <summary>
        /// Groups faces that are actually connected to each other (share edges), not just on the same plane.
        /// </summary>
        private static List<List<InternalFace>> FindConnectedFaceGroups(List<InternalFace> faces)
        {
            List<List<InternalFace>> connectedGroups = new List<List<InternalFace>>();
            HashSet<InternalFace> processed = new HashSet<InternalFace>();

            foreach (InternalFace face in faces)
            {
                if (processed.Contains(face))
                {
                    continue;
                }

                // Start a new connected group with this face.
                List<InternalFace> currentConnectedGroup = new List<InternalFace>();
                Queue<InternalFace> toProcess = new Queue<InternalFace>();
                toProcess.Enqueue(face);
                processed.Add(face);

                while (toProcess.Count > 0)
                {
                    InternalFace currentFace = toProcess.Dequeue();
                    currentConnectedGroup.Add(currentFace);

                    // Find all faces that share edges with current face.
                    foreach (InternalFace candidateFace in faces)
                    {
                        if (processed.Contains(candidateFace))
                        {
                            continue;
                        }

                        // Check if they actually share edges (are connected).
                        if (FacesShareEdge(currentFace, candidateFace))
                        {
                            toProcess.Enqueue(candidateFace);
                            processed.Add(candidateFace);
                        }
                    }
                }

                connectedGroups.Add(currentConnectedGroup);
            }

            return connectedGroups;
        }

        /// <summary>
        /// Structure to represent the polygon hierarchy of a planar face with possible holes.
        /// </summary>
        private class PolygonHierarchy
        {
            public List<Vector3> OuterBoundary { get; set; } = new List<Vector3>();
            public List<List<Vector3>> Holes { get; set; } = new List<List<Vector3>>();
        }

        /// <summary>
        /// Represents an edge as a start and end vertex pair.
        /// </summary>
        internal class FaceEdge
        {
            public Vector3 Start { get; }
            public Vector3 End { get; }

            public FaceEdge(Vector3 start, Vector3 end)
            {
                Start = start;
                End = end;
            }

            public override string ToString()
            {
                // Used only for display.
                return $"Edge[{Start} → {End}]";
            }
        }

        /// <summary>
        /// The polygons recovered from a boundary-edge set, together with the number of
        /// edges the walk discarded and the number of walks it took.
        /// </summary>
        internal sealed record BoundaryExtraction(
            List<List<Vector3>> Polygons,
            int DiscardedEdges,
            int WalkAttempts);

        /// <summary>
        /// Keeps the first edge met with its original direction. Later edges with the same key only
        /// raise the count.
        /// </summary>
        private class EdgeUsageInfo
        {
            public FaceEdge Edge { get; }
            public int UsageCount { get; set; }

            public EdgeUsageInfo(FaceEdge edge)
            {
                Edge = edge;
                // The first sighting counts as one use.
                UsageCount = 1;
            }
        }
    }
}
