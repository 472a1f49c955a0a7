// Stand-in for the Revit host API (Autodesk.Revit.DB edge arrays), written from this project's callers; not the API itself.
// Solid.Edges is the solid's edges as a sequence here; callers also read the host array's Size.

namespace Autodesk.Revit.DB
{
    public static class EdgeSequenceSize
    {
        extension(IEnumerable<Edge> edges)
        {
            /// <summary>How many edges there are.</summary>
            public int Size => edges.Count();
        }
    }
}
