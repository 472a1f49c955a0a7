/*
 * Builds a door segment from a list of faces. It returns null for an empty list or for fewer than
 * three distinct vertices. Otherwise it picks the face with the largest polygon area and pairs all
 * the faces with that face's vertices as the outline, tagged as native geometry.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    using System.Collections.Generic;
    using System.Linq;
    using Tekla.Common.Geometry;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
    
    // This class processing the freeform door elements
    public static class DoorProcessor
    {
        public static Segment? ExtractDoorFreeFormSegments(List<Face> faces)
        {
            Segment? geometry = null;
            
            if (faces.Count == 0)
            {
                return geometry;
            }
           
            var allVertices = faces.SelectMany(f => f.Vertices)
                         .ToHashSet();
            
            // At least three distinct points are needed before any face area is worth computing.
            if (allVertices.Count < 3)
            {
                return geometry;
            }

            geometry = ExtractDoorFromGeometry(faces, allVertices);
            return geometry;
        }
        
        private static Segment? ExtractDoorFromGeometry(List<Face> faces, HashSet<Vector3> allVertices)
        {
            Face? largestFace = FindLargestFace(faces);
            
            // This is reached when every face has fewer than three vertices or zero area.
            if (largestFace == null || largestFace.Vertices.Count < 3)
            {
                Log.Warning("No valid largest face found for door geometry");
                return null;
            }
            
            List<Vector3> rectanglePoints = largestFace.Vertices;

            return new Segment(faces, rectanglePoints, RevitGeometryType.NativeGeometry);
        }
        
        private static Face? FindLargestFace(List<Face> faces)
        {
            Face? largest = null;
            // Starting at zero means zero-area faces are never chosen. The strict comparison keeps
            // the first face among equal areas.
            double largestArea = 0.0;
            
            foreach (var face in faces)
            {
                if (face.Vertices.Count >= 3)
                {
                    double area = Geometry3D.PolygonArea3D(face.Vertices);
                    if (area > largestArea)
                    {
                        largestArea = area;
                        largest = face;
                    }
                }
            }
            
            return largest;
        }
    }
}
