// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
namespace Tekla.Common.Geometry.Topology
{
    /// <summary>A chain of edges.</summary>
    public class Wire
    {
        public Wire(IEnumerable<Edge> edges) { Edges = [.. edges]; }
        public List<Edge> Edges { get; }
    }

    /// <summary>An edge of a wire: a segment, an arc or a polyline.</summary>
    public abstract class Edge
    {
    }

    public class EdgeLineSegment3 : Edge
    {
        public EdgeLineSegment3(Segment3 segment) { Segment = segment; }
        public Segment3 Segment { get; }
    }

    public class EdgeArc3 : Edge
    {
        public EdgeArc3(Arc3 arc) { Arc = arc; }
        public Arc3 Arc { get; }
    }

    public class EdgePolyLineSegment3 : Edge
    {
        public EdgePolyLineSegment3(IEnumerable<Vector3> vertices) { Vertices = [.. vertices]; }
        public List<Vector3> Vertices { get; }
    }
}
