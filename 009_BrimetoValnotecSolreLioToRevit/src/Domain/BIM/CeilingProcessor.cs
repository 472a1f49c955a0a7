using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Builds floor plates from ceiling surfaces and merges small coplanar
    /// pieces back into large plates.
    /// </summary>
    public static class CeilingProcessor
    {
        /// <summary>
        /// Tolerance used when merging coplanar plates.
        /// </summary>
        public const double DetailToleranceMillimeters = 50.0;
        /// <summary>
        /// 304.8 millimeters per foot, so 50 mm is about 0.164 feet.
        /// </summary>
        private const double DetailToleranceFeet = DetailToleranceMillimeters / UnitConversion.MillimetresPerFoot;

        public static List<FloorSegment> ExtractCeilingSegments(List<Face> faces, out int mergedPlates)
        {
            // The faces are mirrored in Z for floor extraction and mirrored back afterwards.
            var mirrored = faces.Select(MirrorFace).ToList();
            // Floor extraction runs on the Z-mirrored faces, and each result is mirrored back so
            // segments sit at the original ceiling heights before merging.
            var segments = FloorProcessor.ExtractFloorSegments(mirrored).Select(MirrorSegment).ToList();
            return CeilingDetailMerger.Merge(segments, DetailToleranceFeet, out mergedPlates);
        }

        private static Face MirrorFace(Face face)
        {
            var vertices = MirrorPoints(face.Vertices);
            var holes = face.Holes?.Select(hole => new FaceHole(MirrorPoints(hole.Vertices))).ToList() ?? [];
            // Holes that are null become an empty list, so the mirrored face always has a hole
            // list.
            return new Face(vertices, holes, face.SurfaceMaterial, null);
        }

        private static FloorSegment MirrorSegment(FloorSegment segment)
        {
            return new FloorSegment(
                MirrorPoints(segment.Boundary),
                segment.Holes.Select(MirrorPoints).ToList(),
                segment.Thickness,
                segment.SurfaceMaterial);
        }

        private static List<Vector3> MirrorPoints(List<Vector3> points)
        {
            // Negating Z twice restores the original point, which makes MirrorSegment undo
            // MirrorFace exactly.
            return points.Select(p => new Vector3(p.X, p.Y, -p.Z)).ToList();
        }
    }
}
