using System;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using static Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.Geometry2D;

/// <summary>
/// FaceUtils class.
/// </summary>
public static class FaceUtils
{
   /// <summary>
   /// This is an absolute distance in model units. It serves as the vertex-match radius, the
   /// point-to-plane distance, the degenerate-normal cut-off and the minimum area throughout this
   /// class.
   /// </summary>
   private const double CoplanarityTolerance = 1e-6;

   /// <summary>
   /// Transform faces
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="transform"></param>
   /// <returns></returns>
   public static List<Face> Transform(this List<Face> faces, AffineTransform3 transform) =>
      faces.Select(f => f.Transform(transform)).ToList();

   /// <summary>
   /// Transform this Face
   /// </summary>
   /// <param name="face"></param>
   /// <param name="transform"></param>
   /// <returns></returns>
   public static Face Transform(this Face face, AffineTransform3 transform)
   {
      List<Vector3> transformedVertices = face.Vertices.Select(v => transform.Transform(v)).ToList();
      List<FaceHole> transformedHoles = face.Holes.Select(h => h.Transform(transform)).ToList();
      // The two nulls drop whatever the last two Face arguments carry. A transformed face keeps
      // only its geometry and its holes.
      return
         new Face(transformedVertices, transformedHoles, null, null);
   }

   /// <summary>
   /// Transform face holes
   /// </summary>
   /// <param name="hole"></param>
   /// <param name="transform"></param>
   /// <returns></returns>
   public static FaceHole Transform(this FaceHole hole, AffineTransform3 transform) =>
      new FaceHole(hole.Vertices.Select(v => transform.Transform(v)).ToList());

   /// <summary>
   /// Find smallest angle between edges
   /// </summary>
   /// <param name="face"></param>
   /// <returns></returns>
   public static double SmallestAngleBetweenEdges(Face face)
   {
      var vertices = face.Vertices;
      var count = vertices.Count;

      // With fewer than three vertices there is no corner, so 0 is returned. This is lower than
      // any real angle, so callers that take a minimum will see such a face as worst.
      if (count < 3)
      {
         return 0;
      }

      // The initial double.MaxValue can only survive if the loop does not run, and that cannot
      // happen once count is at least 3.
      var smallestAngle = double.MaxValue;

      for (var i = 0; i < count; i++)
      {
         // Adding count before the modulo keeps the index non-negative when i is 0. For example,
         // with count 4 and i 0 the index is 3, so the last vertex acts as the one before the
         // first.
         var prev = vertices[(count + i - 1) % count];
         var current = vertices[i];
         var next = vertices[(i + 1) % count];

         var angleRad = Geometry3D.AngleBetweenEdges(prev, current, next);

         smallestAngle = Double.Min(angleRad, smallestAngle);
      }

      return smallestAngle;
   }

   /// <summary>
   /// Find smallest area in list
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="localplacement"></param>
   /// <param name="scaleFactor"></param>
   /// <returns></returns>
   public static double FindSmallestArea(List<Face> faces, AffineTransform3 localplacement, double scaleFactor)
   {
      // An empty list returns double.MaxValue, which the caller has to recognise as "no area".
      double area = double.MaxValue;
      foreach (var f in faces)
      {
         area = Double.Min(area, FindSmallestArea(f, localplacement, scaleFactor));
      }

      return area;
   }

   /// <summary>
   /// Find smallest area in face
   /// </summary>
   /// <param name="face"></param>
   /// <param name="localplacement"></param>
   /// <param name="scaleFactor"></param>
   /// <returns></returns>
   public static double FindSmallestArea(Face face, AffineTransform3 localplacement, double scaleFactor)
   {
      var faceArea = Geometry3D.PolygonArea3D(face.Vertices, localplacement, scaleFactor);
      // Holes with zero area are skipped below, so a degenerate hole never makes the smallest area
      // drop to 0. A face with no holes returns double.MaxValue here, and the Min then keeps the
      // face's own area.
      var holeArea = FindSmallestArea(face.Holes, localplacement, scaleFactor);
      return Double.Min(faceArea, holeArea);
   }

   private static double FindSmallestArea(List<FaceHole> holes, AffineTransform3 localplacement, double scaleFactor)
   {
      double area = double.MaxValue;
      foreach (var h in holes)
      {
         var curr = Geometry3D.PolygonArea3D(h.Vertices, localplacement, scaleFactor);
         if (curr < area && curr != 0)
         {
            area = curr;
         }
      }

      return area;
   }

   /// <summary>
   /// Group connected faces
   /// This is a temporary fix for valnotec, it's based on the existence of vertices between two faces
   /// </summary>
   /// <param name="faces"></param>
   /// <returns></returns>
   public static List<List<Face>> GroupConnectedFacesForWalls(List<Face> faces)
   {
      var groups = new List<List<Face>>();
      var visited = new HashSet<Face>();

      foreach (var face in faces)
      {
         if (visited.Contains(face)) continue;

         var group = new List<Face>();
         var queue = new Queue<Face>();

         queue.Enqueue(face);
         // A face is marked visited when it is enqueued, not when it is dequeued. This keeps a
         // face from being queued twice when several members of the group reach it.
         visited.Add(face);

         while (queue.Count > 0)
         {
            var current = queue.Dequeue();
            group.Add(current);

            foreach (var other in faces)
            {
               if (visited.Contains(other)) continue;
               if (AreFacesConnected(current, other))
               {
                  visited.Add(other);
                  queue.Enqueue(other);
               }
            }
         }

         groups.Add(group);
      }

      return groups;
   }

   /// <summary>
   /// Group connected faces by their boundary, including faces that touch from the side
   /// </summary>
   /// <param name="faces"></param>
   /// <returns></returns>
   public static List<List<Face>> GroupConnectedFacesForFloors(List<Face> faces)
   {
      var groups = new List<List<Face>>();
      var visited = new HashSet<Face>();

      // Faces that have holes are paired once up front with every face that touches their surface.
      // The walk below can then join a face to its holed partner from either side.
      var faceWithHoles = faces.Where(f => f.Holes != null && f.Holes.Count > 0).ToList();

      var facePairTouches = new Dictionary<Face, Face>();
      foreach (var faceWithHole in faceWithHoles)
      {
         foreach (var otherFace in faces)
         {
            if (otherFace == faceWithHole) continue;
            // Only the first holed face that a face is found touching is kept. Later holed faces
            // it also touches are not recorded here and rely on the checks made during the walk.
            if (facePairTouches.ContainsKey(otherFace)) continue;

            if (IsFaceTouchingSurface(otherFace, faceWithHole))
            {
               facePairTouches[otherFace] = faceWithHole;
            }
         }
      }

      foreach (var face in faces)
      {
         if (visited.Contains(face)) continue;

         var group = new List<Face>();
         var queue = new Queue<Face>();

         queue.Enqueue(face);
         visited.Add(face);

         while (queue.Count > 0)
         {
            var current = queue.Dequeue();
            group.Add(current);

            foreach (var other in faces)
            {
               if (visited.Contains(other)) continue;

               var shouldConnect = AreFacesConnected(current, other);

               // Surface touching is only tested when one of the two faces has holes. Two faces
               // without holes join only through a shared vertex, a matching AreFacesConnected
               // hit, or a recorded pair.
               if (!shouldConnect && current.Holes is { Count: > 0 })
               {
                  shouldConnect = IsFaceTouchingSurface(other, current);
               }
               
               if (!shouldConnect && other.Holes is { Count: > 0 })
               {
                  shouldConnect = IsFaceTouchingSurface(current, other);
               }

               if (!shouldConnect && facePairTouches.TryGetValue(other, out var touchingFace) && touchingFace == current)
               {
                  // Two checks through facePairTouches link a face to the holed face it was first
                  // found touching, even if the two direct IsFaceTouchingSurface tests above,
                  // which only run against the plane of a holed face, both miss. Each face keeps
                  // at most one recorded partner.
                  shouldConnect = true;
               }

               if (!shouldConnect && facePairTouches.TryGetValue(current, out var touchingFace2) && touchingFace2 == other)
               {
                  shouldConnect = true;
               }

               if (!shouldConnect) continue;
               visited.Add(other);
               queue.Enqueue(other);
            }
         }

         groups.Add(group);
      }

      return groups;
   }

   /// <summary>
   /// The face of a should connect to b
   /// </summary>
   /// <param name="face1"></param>
   /// <param name="face2"></param>
   /// <returns></returns>
   public static bool AreFacesConnected(Face face1, Face face2)
   {
      // Hole vertices count as well, so a face that shares a hole corner with another face is
      // treated as connected.
      var allVertices1 = GetAllVertices(face1);
      var allVertices2 = GetAllVertices(face2);

      foreach (var v1 in allVertices1)
      {
         foreach (var v2 in allVertices2)
         {
            // A single coincident vertex, within the tolerance, is enough to connect two faces.
            // Faces that only overlap along an edge, without a shared vertex, are not connected
            // here.
            var distance = Math.Sqrt(Math.Pow(v1.X - v2.X, 2) + Math.Pow(v1.Y - v2.Y, 2) + Math.Pow(v1.Z - v2.Z, 2));
            if (distance < CoplanarityTolerance)
            {
               return true;
            }
         }
      }

      return false;
   }

   private static List<Vector3> GetAllVertices(Face face)
   {
      var vertices = new List<Vector3>(face.Vertices);

      // A null hole list is accepted here, although Transform and other methods read face.Holes
      // without a null check.
      if (face.Holes == null) return vertices;
      foreach (var hole in face.Holes)
      {
         vertices.AddRange(hole.Vertices);
      }

      return vertices;
   }

   /// <summary>
   /// Check if a face touches another face's surface (from the side, not just vertex-to-vertex)
   /// </summary>
   /// <param name="face">The face to check</param>
   /// <param name="targetFaceWithHoles">The target face, which may have holes</param>
   /// <returns>True if the face touches the target face's surface</returns>
   public static bool IsFaceTouchingSurface(Face face, Face targetFaceWithHoles)
   {
      if (targetFaceWithHoles.Vertices.Count < 3 || face.Vertices.Count < 3)
         return false;

      var targetNormal = Geometry3D.ComputePolygonNormal(targetFaceWithHoles.Vertices);
      // A normal of near-zero length means the target polygon is degenerate (collinear or zero
      // area), so no plane can be formed.
      if (targetNormal.Length < CoplanarityTolerance)
         return false;

      var normalizedNormal = targetNormal.GetNormalized();
      // Any vertex of the target can anchor the plane, since the normal fixes its orientation. The
      // absolute dot product below gives the unsigned distance from the vertex to that plane.
      var pointOnPlane = targetFaceWithHoles.Vertices[0];

      foreach (var vertex in face.Vertices)
      {
         var vertexMinusPoint = new Vector3(
            vertex.X - pointOnPlane.X,
            vertex.Y - pointOnPlane.Y,
            vertex.Z - pointOnPlane.Z
         );

         var distanceToPlane = Math.Abs(
            vertexMinusPoint.X * normalizedNormal.X +
            vertexMinusPoint.Y * normalizedNormal.Y +
            vertexMinusPoint.Z * normalizedNormal.Z
         );

         if (distanceToPlane > CoplanarityTolerance)
            continue;

         // Only the target's outer boundary is tested and the holes are ignored. A vertex lying
         // inside a hole, or on the outline, still counts as touching. One such vertex is enough
         // to return true.
         if (Geometry3D.IsPointInsidePolygon(vertex, targetFaceWithHoles.Vertices, excludeBoundary: false))
            return true;
      }

      return false;
   }

   /// <summary>
   /// Find the biggest face on an elevation
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="z"></param>
   /// <returns></returns>
   public static Face? FindBiggestFaceOnElevation(List<Face> faces, double z)
   {
      double largestArea = 0;
      Face? largestFace = null;
      foreach (var face in faces)
      {
         var vertices = face.Vertices;

         if (vertices.Count < 3)
            continue;

         // Only faces lying entirely at height z, within the tolerance, are considered. A face
         // that is merely tilted through z is skipped.
         if (!vertices.All(v => Math.Abs(v.Z - z) < CoplanarityTolerance))
            continue;

         var currentArea = Geometry3D.FootprintArea(face.Vertices);

         // Using <= means the first face wins on a tie. Also, because largestArea starts at 0, a
         // face whose footprint area is 0 can never be chosen.
         if (currentArea <= largestArea) continue;
         largestFace = face;
         largestArea = currentArea;
      }

      return largestFace;
   }

   /// <summary>
   /// Get a better footprint
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="minZ"></param>
   /// <param name="maxZ"></param>
   /// <returns></returns>
   public static Footprint? GetBetterFootPrint(List<Face> faces, double minZ, double maxZ)
   {
      var footprint = FindFaceFootprint(faces);
      // The merged footprint of all faces is preferred. The biggest flat face at the top or the
      // bottom is only used when no merged outline can be found.
      if (footprint != null)
      {
         return footprint;
      }

      var upperFace = FindBiggestFaceOnElevation(faces, maxZ);
      var lowerFace = FindBiggestFaceOnElevation(faces, minZ);

      var upperArea = 0.0;
      var lowerArea = 0.0;

      if (upperFace != null)
      {
         upperArea = Geometry3D.FootprintArea(upperFace.Vertices);
      }

      if (lowerFace != null)
      {
         lowerArea = Geometry3D.FootprintArea(lowerFace.Vertices);
      }

      // On a tie the upper face wins. If both faces are null, footprint remains the null returned
      // by FindFaceFootprint.
      var face = upperArea >= lowerArea ? upperFace : lowerFace;
      if (face != null)
      {
         var holes = face.Holes
            .Select(h => new Polygon2D(h.Vertices.As2D()))
            .ToList();

         footprint = new Footprint(face.Vertices.As2D(), holes);
      }

      return footprint;
   }

   /// <summary>
   /// Find face footprint
   /// </summary>
   /// <param name="faces"></param>
   /// <returns></returns>
   public static Footprint? FindFaceFootprint(List<Face> faces)
   {
      // Convert all faces to Polygon2D (projecting to XY plane)
      var allfootprints = faces.Select(f => new Polygon2D(f.Vertices.As2D())).ToList();
      var polygon2D = Geometry2D.FindFootPrint(allfootprints);

      // We need to collect hole footprints
      // Collect all holes from all faces, convert each to Polygon2D
      var holeFootprints = new List<Polygon2D>();
      foreach (var face in faces)
      {
         var footholes = face.Holes
            .Select(f => new Polygon2D(f.Vertices.As2D()))
            .Where(h => h.Vertices.Count > 3 && Geometry2D.PolygonArea(h.Vertices) > CoplanarityTolerance)
            .ToList();

         holeFootprints.AddRange(footholes);
      }

      // Group connected holes into footprints
      var groups = Geometry2D.GroupConnectedPolygon(holeFootprints);
      var polygonHoles = new List<Polygon2D>();
      foreach (var group in groups)
      {
         var poly = Geometry2D.FindFootPrint(group);
         // As with the holes above, a merged hole outline with 3 or fewer vertices is discarded.
         if (poly != null && poly.Vertices.Count > 3)
         {
            polygonHoles.Add(poly);
         }
      }

      // If the main footprint is found, create Footprint from it
      if (polygon2D != null)
      {
         return new Footprint(polygon2D.Vertices, polygonHoles);
      }

      return null;
   }

   /// <summary>
   /// Get the Z bounds
   /// </summary>
   /// <param name="faces"></param>
   /// <returns></returns>
   public static (double minZ, double maxZ) GetZBounds(List<Face> faces)
   {
      var allVertices = faces.SelectMany(f => f.Vertices);
      // Min and Max throw on an empty sequence, so the faces must contain at least one vertex
      // between them.
      var minZ = allVertices.Min(v => v.Z);
      var maxZ = allVertices.Max(v => v.Z);
      return (minZ, maxZ);
   }

   /// <summary>
   /// Get largest face
   /// Used for the case for slab, slab should be inside the boundary of big face
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="zElevation"></param>
   /// <returns></returns>
   public static Face? GetLargestFace(List<Face> faces, double? zElevation = null)
   {
      if (faces.Count == 0) return null;

      var maxArea = 0.0;
      Face? largestFace = null;

      foreach (var face in faces)
      {
         var vertices = face.Vertices;
         if (vertices.Count < 3) continue;

         if (zElevation != null && !vertices.All(v => Math.Abs(v.Z - zElevation.Value) < CoplanarityTolerance))
            continue;

         // Project onto XY plane and compute area
         var projected = vertices.Select(v => new Vector2(v.X, v.Y)).ToList();
         var area = Geometry2D.PolygonArea(projected);

         // The negated comparison also rejects NaN areas. A face whose area is not strictly
         // greater than the current maximum is skipped, so the earliest of equal faces is kept.
         if (!(area > maxArea)) continue;
         maxArea = area;
         largestFace = face;
      }

      return largestFace;
   }

   /// <summary>
   /// Check if a face is vertical (perpendicular to XY plane)
   /// </summary>
   /// <param name="face"></param>
   /// <param name="tolerance"></param>
   /// <returns></returns>
   public static bool IsVerticalFace(Face face, double tolerance = 1e-1)
   {
      if (face.Vertices.Count < 3)
         return false;

      var normal = Geometry3D.ComputePolygonNormal(face.Vertices);

      var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);

      if (length < CoplanarityTolerance)
      {
         return false;
      }

      // This is the absolute Z component of the unit normal, which equals the cosine of the angle
      // to the Z axis. With the default tolerance 0.1, faces within about 5.7° of vertical count
      // as vertical.
      var cos = Math.Abs(normal.Z / length);

      return cos < tolerance;
   }

   /// <summary>
   /// Get faces that are vertical (perpendicular to XY plane)
   /// Filters out horizontal faces and faces with only 2 distinct Z levels
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="tolerance"></param>
   /// <param name="zTolerance"></param>
   /// <returns></returns>
   public static List<Face> GetVerticalFaces(List<Face> faces, double tolerance = 1e-1, double zTolerance = 1e-6)
   {
      return faces
         .Where(f => IsVerticalFace(f, tolerance) && GetDistinctZLevelCount(f.Vertices, zTolerance) > 2)
         .ToList();
   }

   private static int GetDistinctZLevelCount(List<Vector3> vertices, double tolerance)
   {
      var zLevels = new List<double>();
      foreach (var v in vertices)
      {
         // Levels are compared with the first value kept for each level, so points drifting slowly
         // can still split into separate levels.
         var isDuplicate = zLevels.Any(z => Math.Abs(z - v.Z) < tolerance);
         if (!isDuplicate)
         {
            zLevels.Add(v.Z);
         }
      }

      return zLevels.Count;
   }

   /// <summary>
   /// Get horizontal faces (parallel to XY plane)
   /// </summary>
   /// <param name="faces"></param>
   /// <param name="tolerance"></param>
   /// <returns></returns>
   public static List<Face> GetHorizontalFaces(List<Face> faces, double tolerance = 1e-1)
   {
      return faces
         .Where(f => !IsVerticalFace(f, tolerance))
         .ToList();
   }

   /// <summary>
   /// Check if a hole contains the same vertices with another hole
   /// </summary>
   /// <param name="existingHoles"></param>
   /// <param name="newHole"></param>
   /// <returns></returns>
   public static bool IsHoleDuplicate(List<List<Vector3>> existingHoles, List<Vector3> newHole)
   {
      foreach (var existingHole in existingHoles)
      {
         if (Geometry3D.AreEqual(existingHole, newHole))
         {
            return true;
         }
      }

      return false;
   }

   /// <summary>
   /// Find a face in allFaces that has the same normal direction and similar area
   /// This handles the case where a hole appears on an outer wall but the window
   /// is on connected "other walls" that need to be merged with that hole
   /// </summary>
   public static Face? FindMatchingFaceForHole(
      Vector3 holeNormal,
      double holeArea,
      List<Face> allFaces,
      double areaTolerance = 0.05,
      double normalTolerance = 0.99)
   {
      double holeNormalLength = Math.Sqrt(holeNormal.X * holeNormal.X + holeNormal.Y * holeNormal.Y + holeNormal.Z * holeNormal.Z);
      if (holeNormalLength < CoplanarityTolerance || holeArea < CoplanarityTolerance)
         return null;

      // Normalize the hole normal
      double hnx = holeNormal.X / holeNormalLength;
      double hny = holeNormal.Y / holeNormalLength;
      double hnz = holeNormal.Z / holeNormalLength;

      foreach (var face in allFaces)
      {
         if (face.Vertices.Count < 3)
            continue;

         var faceNormal = Geometry3D.ComputePolygonNormal(face.Vertices);
         double faceNormalLength = Math.Sqrt(faceNormal.X * faceNormal.X + faceNormal.Y * faceNormal.Y + faceNormal.Z * faceNormal.Z);
         if (faceNormalLength < CoplanarityTolerance)
            continue;

         // Normalize the face normal
         double fnx = faceNormal.X / faceNormalLength;
         double fny = faceNormal.Y / faceNormalLength;
         double fnz = faceNormal.Z / faceNormalLength;

         // Check if normals are parallel (dot product close to ±1)
         var dotProduct = Math.Abs(hnx * fnx + hny * fny + hnz * fnz);
         if (dotProduct < normalTolerance) // Not nearly parallel
            continue;

         // Check if areas are very similar (within tight tolerance)
         var faceArea = Geometry3D.PolygonArea3D(face.Vertices);
         if (faceArea < CoplanarityTolerance)
            continue;

         // The difference is relative to the larger of the two areas. For example, areas of 2.0
         // and 1.9 give 0.1/2.0 = 0.05, which still passes the default tolerance.
         var areaDifference = Math.Abs(holeArea - faceArea) / Math.Max(holeArea, faceArea);
         if (areaDifference > areaTolerance)
            continue;

         // Found a matching face with nearly identical normal and very similar area
         return face;
      }

      return null;
   }

   /// <summary>
   /// Returns true if every vertex of faceA has a match in faceB and vice versa
   /// within the given tolerance. Both faces must have at least 3 vertices.
   /// </summary>
   public static bool FacesHaveMatchingVertices(Face faceA, Face faceB, double tolerance = CoplanarityTolerance)
   {
      if (faceA.Vertices.Count < 3 || faceB.Vertices.Count < 3) return false;
      // The check runs in both directions, so each set must be covered by the other. Duplicate
      // vertices or differing counts can still pass.
      return AllVerticesMatchOnOtherFace(faceA.Vertices, faceB.Vertices, tolerance)
          && AllVerticesMatchOnOtherFace(faceB.Vertices, faceA.Vertices, tolerance);
   }

   private static bool AllVerticesMatchOnOtherFace(
      IReadOnlyList<Vector3> vertices,
      IReadOnlyList<Vector3> otherVertices,
      double tolerance)
   {
      foreach (var v in vertices)
      {
         var matched = false;
         foreach (var other in otherVertices)
         {
            if (Geometry3D.AreWithinTolerance(v, other, tolerance))
            {
               matched = true;
               break;
            }
         }
         if (!matched) return false;
      }
      return true;
   }

   /// <summary>
   /// Extract unique holes from face group, projected onto boundary plane
   /// </summary>
   /// <param name="faceGroup"></param>
   /// <param name="boundaryFace"></param>
   /// <param name="baseZ"></param>
   /// <param name="allFaces">Optional. If provided, holes in boundaryFace whose normal direction matches
   /// any face in allFaces will be added to partialHoleMatches instead of directly to holes.</param>
   /// <param name="partialHoleMatches">Receives (hole, matchedFace) pairs when allFaces is provided and a direction match is found.
   /// The caller is responsible for merging these holes with the matched face's floor plan.</param>
   /// <returns></returns>
   public static List<List<Vector3>> ExtractUniqueHoles(
      List<Face> faceGroup,
      Face boundaryFace,
      double baseZ,
      List<Face>? allFaces = null,
      List<(FaceHole Hole, Face MatchedFace)>? partialHoleMatches = null)
   {
      List<List<Vector3>> holes = [];

      var planeNormal = Geometry3D.ComputePolygonNormal(boundaryFace.Vertices);
      // The boundary face must have at least one vertex. A boundary face with fewer than 3
      // vertices yields a degenerate plane normal.
      var planePoint = boundaryFace.Vertices[0];

      foreach (var f in faceGroup.Where(f => f.Holes != null && f.Holes.Count != 0))
      {
         foreach (var hole in f.Holes!)
         {
            if (hole.Vertices.Count < 3)
               continue;

            var projectedHole = Geometry3D.ProjectPointsOntoPlane(
               hole.Vertices,
               planeNormal,
               planePoint,
               baseZ);

            // Duplicates are detected after projection, so holes from different faces that project
            // onto the same outline are kept only once. The first one is kept.
            if (projectedHole.Count >= 3 && !IsHoleDuplicate(holes, projectedHole))
            {
               holes.Add(projectedHole);
               if (partialHoleMatches != null && allFaces != null)
               {
                  // The normal and area are taken from the unprojected hole, so the match reflects
                  // the hole's own plane rather than the boundary plane.
                  var holeNormal = Geometry3D.ComputePolygonNormal(hole.Vertices);
                  var holeArea = Geometry3D.PolygonArea3D(hole.Vertices);
                  var matchedFace = FindMatchingFaceForHole(holeNormal, holeArea, allFaces);
                  if (matchedFace != null)
                     partialHoleMatches.Add((hole, matchedFace));
               }
            }
         }
      }

      return holes;
   }
}
