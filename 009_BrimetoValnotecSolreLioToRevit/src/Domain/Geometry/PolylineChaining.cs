using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Chains chords into polylines: endpoints within <paramref name="tolerance"/> share a vertex, and any
/// vertex other than exactly two chord ends terminates a chain. A chain whose two ends coincide is
/// closed. A chord with both ends at one vertex is dropped. Only chords are walked, so a lone free point
/// can never extend a chain.
/// </summary>
/// <remarks>
/// An endpoint joins the first known vertex within tolerance of it. Walks are iterative, so chain length
/// is bounded only by the chord count.
/// </remarks>
public static class PolylineChaining
{
    /// <summary>
    /// Endpoints closer than this, in feet, share one vertex.
    /// </summary>
    public const double EndpointToleranceFt = 1e-4;

    public static List<Chain> BuildChains(IReadOnlyList<(Vector2 A, Vector2 B)> chords, double tolerance = EndpointToleranceFt)
    {
        var vertexPositions = new List<Vector2>();
        int ClusterOf(Vector2 p)
        {
            // Linear scan, so clustering costs time proportional to chords times vertices; an
            // endpoint joins the earliest vertex in range, not the nearest.
            for (var i = 0; i < vertexPositions.Count; i++)
            {
                if (DistanceVector2.DistanceTo(vertexPositions[i], p) <= tolerance) { return i; }
            }

            vertexPositions.Add(p);
            return vertexPositions.Count - 1;
        }

        var chordVertexA = new int[chords.Count];
        var chordVertexB = new int[chords.Count];
        var kept = new bool[chords.Count];

        for (var c = 0; c < chords.Count; c++)
        {
            var (a, b) = chords[c];
            // A chord shorter than the tolerance would collapse onto one vertex, so it is dropped
            // before it can create a vertex of its own.
            if (DistanceVector2.DistanceTo(a, b) <= tolerance)
            {
                kept[c] = false;
                continue;
            }

            chordVertexA[c] = ClusterOf(a);
            chordVertexB[c] = ClusterOf(b);
            // Two ends that still cluster to one vertex mean a chord that starts and ends at the
            // same place; it is dropped too.
            kept[c] = chordVertexA[c] != chordVertexB[c];
        }

        var incident = new List<List<int>>(vertexPositions.Count);
        for (var v = 0; v < vertexPositions.Count; v++) { incident.Add(new List<int>()); }

        for (var c = 0; c < chords.Count; c++)
        {
            if (!kept[c]) { continue; }
            incident[chordVertexA[c]].Add(c);
            incident[chordVertexB[c]].Add(c);
        }

        var used = new bool[chords.Count];
        var chains = new List<Chain>();

        // Open chains go first, started from every vertex of degree other than two, so that the
        // later loop sees only chords lying on pure cycles.
        for (var v = 0; v < vertexPositions.Count; v++)
        {
            if (incident[v].Count == 2) { continue; }

            foreach (var startChord in incident[v])
            {
                if (used[startChord]) { continue; }
                chains.Add(WalkOpenChain(v, startChord, vertexPositions, chordVertexA, chordVertexB, incident, used));
            }
        }

        // Every kept chord not yet used lies on a cycle of degree-two vertices, so each walk from
        // here closes.
        for (var startChord = 0; startChord < chords.Count; startChord++)
        {
            if (!kept[startChord] || used[startChord]) { continue; }
            chains.Add(WalkClosedChain(startChord, vertexPositions, chordVertexA, chordVertexB, incident, used));
        }

        return chains;
    }

    private static Chain WalkOpenChain(
        int startVertex, int startChord,
        List<Vector2> vertexPositions, int[] chordVertexA, int[] chordVertexB,
        List<List<int>> incident, bool[] used)
    {
        var points = new List<Vector2> { vertexPositions[startVertex] };
        var chordIndices = new List<int>();
        var visited = new HashSet<int> { startVertex };

        var vertex = startVertex;
        var chordIndex = startChord;
        while (true)
        {
            used[chordIndex] = true;
            chordIndices.Add(chordIndex);

            // For example, a chord joining vertices 3 and 7, entered at 3, leads to 7.
            var next = chordVertexA[chordIndex] == vertex ? chordVertexB[chordIndex] : chordVertexA[chordIndex];
            points.Add(vertexPositions[next]);

            vertex = next;
            // Stop at a branch or dead end, or on returning to a vertex already listed, so a lasso
            // shape cannot loop forever.
            if (incident[vertex].Count != 2 || !visited.Add(vertex)) { break; }

            int? nextChord = null;
            foreach (var c in incident[vertex])
            {
                if (!used[c]) { nextChord = c; break; }
            }

            if (nextChord is null) { break; }
            chordIndex = nextChord.Value;
        }

        return new Chain(points, chordIndices, Closed: false);
    }

    private static Chain WalkClosedChain(
        int startChord,
        List<Vector2> vertexPositions, int[] chordVertexA, int[] chordVertexB,
        List<List<int>> incident, bool[] used)
    {
        // The closure vertex is written once, at the start, and is not repeated at the end.
        var closureVertex = chordVertexA[startChord];
        var points = new List<Vector2> { vertexPositions[closureVertex] };
        var chordIndices = new List<int>();

        var vertex = closureVertex;
        var chordIndex = startChord;
        while (true)
        {
            used[chordIndex] = true;
            chordIndices.Add(chordIndex);

            // Taking the chord's other end never steps back; reaching the closure vertex ends the loop.
            vertex = chordVertexA[chordIndex] == vertex ? chordVertexB[chordIndex] : chordVertexA[chordIndex];
            if (vertex == closureVertex) { break; }
            points.Add(vertexPositions[vertex]);

            int? nextChord = null;
            foreach (var c in incident[vertex])
            {
                if (!used[c]) { nextChord = c; break; }
            }

            if (nextChord is null) { break; }
            chordIndex = nextChord.Value;
        }

        return new Chain(points, chordIndices, Closed: true);
    }

    /// <param name="Points">An open chain lists every vertex, ends included. A closed chain starts and ends
    /// at the same point, written once.</param>
    /// <param name="ChordIndices">In walk order; chord <c>i</c> joins point <c>i</c> to point <c>i+1</c>,
    /// wrapping to the first point when the chain is closed.</param>
    public sealed record Chain(List<Vector2> Points, List<int> ChordIndices, bool Closed);
}
