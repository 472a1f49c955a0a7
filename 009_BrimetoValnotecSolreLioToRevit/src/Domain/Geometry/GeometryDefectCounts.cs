/*
 * Holds four geometry defect counts as a value record and renders them as a short space-separated
 * summary that lists only the nonzero counts.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
public readonly record struct GeometryDefectCounts(
    int NonManifoldEdges,
    int OpenEdges,
    int DuplicateVertices,
    int ZeroAreaFaces)
{
    public string Describe()
    {
        var counts = new List<string>(4);
        if (NonManifoldEdges != 0) counts.Add($"non-manifold-edges={NonManifoldEdges}");
        if (OpenEdges != 0) counts.Add($"open-edges={OpenEdges}");
        if (DuplicateVertices != 0) counts.Add($"duplicate-vertices={DuplicateVertices}");
        if (ZeroAreaFaces != 0) counts.Add($"zero-area-faces={ZeroAreaFaces}");
        // For example, OpenEdges=2 and ZeroAreaFaces=1 give "open-edges=2 zero-area-faces=1", and
        // all zeros give "none".
        return counts.Count == 0
            ? "none"
            : string.Join(' ', counts);
    }
}
