// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
using Tekla.Common.Geometry.Topology;

namespace Tekla.Common.Geometry.Shapes
{
    /// <summary>
    /// A solid bounded by planar faces. Each face is a loop of indices into <see cref="Points"/>; the holes of face i
    /// are the index loops stored under key i.
    /// </summary>
    public class FacetedBRep
    {
        public FacetedBRep(Vector3[] points, int[][] faceIndices, Dictionary<int, int[][]> holeIndices)
        {
            Points = points;
            Faces = faceIndices.Select((loop, i) => new FacetedBRepFace(points, loop,
                holeIndices != null && holeIndices.TryGetValue(i, out var holes) ? holes : [])).ToList();
        }

        public IReadOnlyList<Vector3> Points { get; }
        public List<FacetedBRepFace> Faces { get; }
    }

    /// <summary>One face: its outer loop and its holes.</summary>
    public class FacetedBRepFace
    {
        internal FacetedBRepFace(Vector3[] points, int[] loop, int[][] holes)
        {
            VerticeIndexes = [.. loop];
            Vertices = loop.Select(i => points[i]).ToList();
            Holes = holes.Select(h => new FacetedBRepFaceHole(points, h)).ToList();
        }

        public List<Vector3> Vertices { get; }
        /// <summary>The indices of <see cref="Vertices"/> in the B-rep's point table.</summary>
        public List<int> VerticeIndexes { get; }
        public List<FacetedBRepFaceHole> Holes { get; }
    }

    /// <summary>An inner loop of a face.</summary>
    public class FacetedBRepFaceHole
    {
        internal FacetedBRepFaceHole(Vector3[] points, int[] loop)
        {
            VerticeIndexes = [.. loop];
            Vertices = loop.Select(i => points[i]).ToList();
        }

        public List<Vector3> Vertices { get; }
        public List<int> VerticeIndexes { get; }
    }

    /// <summary>A B-rep with one rendering normal per point.</summary>
    public class FacetedBRepWithNormals
    {
        public FacetedBRepWithNormals(FacetedBRep facetedBRep, IReadOnlyList<Vector3> normals) { FacetedBRep = facetedBRep; Normals = normals; }
        public FacetedBRep FacetedBRep { get; }
        public IReadOnlyList<Vector3> Normals { get; }
    }

    /// <summary>A B-rep with one texture coordinate per point (a face's VerticeIndexes address them).</summary>
    public class FacetedBRepWithTexture
    {
        public FacetedBRepWithTexture(FacetedBRep facetedBRep, IReadOnlyList<Vector2> textureCoordinates) { FacetedBRep = facetedBRep; TextureCoordinates = textureCoordinates; }
        public FacetedBRep FacetedBRep { get; }
        public IReadOnlyList<Vector2> TextureCoordinates { get; }
    }

    /// <summary>A disk of <see cref="Radius"/> swept along <see cref="Wire"/>.</summary>
    public class SweptDiskSolid
    {
        public SweptDiskSolid(Wire wire, double radius) { Wire = wire; Radius = radius; }
        public Wire Wire { get; }
        public double Radius { get; }
    }
}
