using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Vector3 = Tekla.Common.Geometry.Vector3;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Provides functionality for extracting window geometry from freeform SolreLio window segments.
    /// </summary>
    /// <remarks>
    /// The faces are kept as they are; the outline of the largest face becomes the segment's
    /// vertices, and windows whose opening is too small are rejected.
    /// </remarks>
    public static class WindowProcessor
    {
        private const double MIN_WINDOW_DIMENSION = 0.1;

        /// <summary>
        /// Builds a window segment from the freeform faces of a SolreLio window component.
        /// </summary>
        /// <param name="faces">
        /// All faces belonging to the native window segment.
        /// </param>
        /// <returns>
        /// A <see cref="Segment"/> holding the faces, the outline vertices of the largest face,
        /// and <c>RevitGeometryType.NativeGeometry</c>.
        /// Returns null when there are no faces, fewer than three distinct vertices, or the
        /// opening is too small.
        /// </returns>
        public static Segment? ExtractWindowFreeFormSegments(List<Face> faces)
        {
            Segment? segment = null;

            if (faces.Count == 0)
            {
                return segment;
            }

            // Gather all vertex positions across every face for bounding box computation
            HashSet<Vector3> allVertices = faces.SelectMany(f => f.Vertices).ToHashSet();
            if (allVertices.Count < 3)
            {
                // Too few points to define a valid opening rectangle
                return segment;
            }

            segment = ExtractWindowFromGeometry(faces, allVertices);
            return segment;
        }

        /// <summary>
        /// Computes an axis-aligned bounding box from all window face vertices and derives the
        /// opening width and height from it.
        /// </summary>
        private static Segment? ExtractWindowFromGeometry(List<Face> faces, HashSet<Vector3> allVertices)
        {
            double minX = allVertices.Min(v => v.X);
            double maxX = allVertices.Max(v => v.X);
            double minY = allVertices.Min(v => v.Y);
            double maxY = allVertices.Max(v => v.Y);
            double minZ = allVertices.Min(v => v.Z);
            double maxZ = allVertices.Max(v => v.Z);

            double rangeX = maxX - minX;
            double rangeY = maxY - minY;
            double rangeZ = maxZ - minZ;

            // The window's plane normal determines which horizontal range is opening width vs. depth.
            // Find the largest face by area — its surface normal is the best estimate of the opening plane.
            Face? largestFace = FindLargestFace(faces);
            // With no face of three or more vertices, the outline is empty even though the segment
            // still keeps every face.
            List<Vector3> outlineVertices = largestFace?.Vertices ?? new List<Vector3>();

            Vector3 windowNormal;
            if (largestFace != null)
            {
                windowNormal = Geometry.Geometry3D.ComputePolygonNormal(largestFace.Vertices);
                windowNormal = NormalizeVector(windowNormal);
            }
            else
            {
                // No usable face — guess the direction from the bounding box ranges
                windowNormal = rangeX < rangeY
                    ? new Vector3(1, 0, 0)
                    : new Vector3(0, 1, 0);
            }

            double windowWidth;
            // Ties and a normal pointing mostly along Z fall to the else branch, so the width is
            // then taken from the X range.
            if (Math.Abs(windowNormal.X) > Math.Abs(windowNormal.Y))
            {
                // Mostly X-normal means the opening spans Y (horizontal width)
                windowWidth = rangeY;
            }
            else
            {
                // Mostly Y-normal means the opening spans X (horizontal width)
                windowWidth = rangeX;
            }

            double windowHeight = rangeZ;

            // Both sizes must reach 0.1 model units; a flat or sliver opening returns null instead
            // of a segment with zero width or height.
            if (windowWidth < MIN_WINDOW_DIMENSION || windowHeight < MIN_WINDOW_DIMENSION)
            {
                Log.Warning($"Window dimensions too small: width={windowWidth}, height={windowHeight}");
                return null;
            }

            return new Segment(faces, outlineVertices, RevitGeometryType.NativeGeometry);
        }

        private static Face? FindLargestFace(List<Face> faces)
        {
            Face? largest = null;
            double maxArea = 0;
            foreach (Face face in faces)
            {
                // Faces with fewer than three vertices have no area and are skipped instead of
                // being passed to the area routine.
                if (face.Vertices.Count < 3)
                {
                    continue;
                }

                double area = Geometry.Geometry3D.PolygonArea3D(face.Vertices);
                // Strict greater-than keeps the first face on equal areas, and a face of zero area
                // is never picked.
                if (area > maxArea)
                {
                    maxArea = area;
                    largest = face;
                }
            }
            return largest;
        }

        private static Vector3 NormalizeVector(Vector3 v)
        {
            double magnitude = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            double tolerance = 0.0000000001;
            // A degenerate normal becomes straight up, which lands in the else branch and so
            // measures the width along X.
            if (magnitude < tolerance)
            {
                return new Vector3(0, 0, 1);
            }
            return new Vector3(v.X / magnitude, v.Y / magnitude, v.Z / magnitude);
        }
    }
}
