namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using Domain.Model;
using global::Tekla.Common.Geometry;
using Geometry;
using System.Globalization;

/// <summary>
/// The faces of a roof solid without the side faces of its through-holes, the loops of those holes
/// as openings, or the reason the holes were refused.
/// </summary>
internal sealed record RoofOpeningFacts(
    System.Collections.Generic.IReadOnlyList<Face> SlabFaces,
    System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Vector3>> Loops,
    RoofRejection? Rejection,
    string Detail
)
{
    /// <summary>No hole anywhere: the whole shell, unchanged.</summary>
    public static RoofOpeningFacts None(System.Collections.Generic.IReadOnlyList<Face> faces)
        => new(faces, System.Array.Empty<System.Collections.Generic.IReadOnlyList<Vector3>>(), null, string.Empty);

    /// <summary>
    /// Faces and loops stay empty on refusal, so a caller must check Rejection before using
    /// SlabFaces.
    /// </summary>
    public static RoofOpeningFacts Refused(RoofRejection reason, string detail)
        => new(System.Array.Empty<Face>(), System.Array.Empty<System.Collections.Generic.IReadOnlyList<Vector3>>(), reason, detail);
}

internal static class RoofOpenings
{
    /// <summary>
    /// Sorts the holes of a roof solid into those of the roof surface and those of the underside, matches every
    /// hole edge to a face that carries it, and returns the remaining faces with the loops of the surface holes
    /// seen clockwise from above. Holes that do not go through are refused.
    /// </summary>
    public static RoofOpeningFacts Read(
        System.Collections.Generic.IReadOnlyList<Face> worldFaces,
        double outward,
        double topMaxDegrees = 70)
    {
        var roofHoles = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vector3>>();
        var undersideHoles = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vector3>>();
        foreach (var face in worldFaces)
        {
            if (face.Holes.Count == 0)
            {
                continue;
            }

            var area = RoofFaceMath.VectorArea(face);
            var length = RoofFaceMath.Length(area);
            if (face.Vertices.Count < 3 || length < 1e-6)
            {
                continue;
            }

            // The vector area over its length is the unit normal, so this is its vertical part,
            // turned by outward so that the roof surface reads upward whatever the winding.
            switch (RoofPlanes.Classify(area.Z * outward / length, topMaxDegrees))
            {
                case RoofPlaneClass.Top:
                    roofHoles.AddRange(face.Holes.Select(h => h.Vertices));
                    break;
                case RoofPlaneClass.Underside:
                    undersideHoles.AddRange(face.Holes.Select(h => h.Vertices));
                    break;
                default:
                    return RoofOpeningFacts.Refused(
                        RoofRejection.HoleNotThrough,
                        "a hole in a face that is neither the roof surface nor its underside");
            }
        }

        if (roofHoles.Count == 0 && undersideHoles.Count == 0)
        {
            return RoofOpeningFacts.None(worldFaces);
        }

        // Matching counts are needed but not enough; the edge matching below is what proves each
        // hole reaches the other side.
        if (roofHoles.Count != undersideHoles.Count)
        {
            return RoofOpeningFacts.Refused(
                RoofRejection.HoleNotThrough,
                $"{roofHoles.Count} hole(s) in the roof surface and {undersideHoles.Count} in the underside: a hole that does not go through is no opening");
        }

        // One welder serves both loop sets and the wall search, so a point within 0.002 of a hole
        // corner maps to the same id on every face that touches it.
        var welder = new RoofShell.VertexWelder(0.002);
        var roofLoops = roofHoles.Select(loop => CornersOf(loop, welder)).ToList();
        var undersideLoops = undersideHoles.Select(loop => CornersOf(loop, welder)).ToList();

        var roofEdges = EdgesOf(roofLoops);
        var undersideEdges = EdgesOf(undersideLoops);

        var walls = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < worldFaces.Count; i++)
        {
            var face = worldFaces[i];
            if (face.Holes.Count > 0 || face.Vertices.Count < 3)
            {
                continue;
            }

            // A corner the welder never saw from a hole loop gives -1, so only faces whose every
            // corner lies on some hole loop can be walls.
            var corners = face.Vertices.Select(welder.Find).ToList();
            if (corners.Any(id => id < 0) || RoofFaceMath.Length(RoofFaceMath.VectorArea(face)) < 1e-6)
            {
                continue;
            }

            var hit = false;
            var hitUnder = false;
            for (var j = 0; j < corners.Count; j++)
            {
                var edge = Key(corners[j], corners[(j + 1) % corners.Count]);
                // Removing rather than testing means each hole edge is claimed by one wall only; a
                // second face on the same edge finds nothing left there and must be held by its
                // other edges.
                hit |= roofEdges.Remove(edge);
                hitUnder |= undersideEdges.Remove(edge);
            }

            // A face whose corners all sit on hole loops but which shares no hole edge, such as a
            // diagonal across a hole, is refused rather than quietly dropped from the slab.
            if (!hit && !hitUnder)
            {
                return RoofOpeningFacts.Refused(
                    RoofRejection.HoleNotThrough,
                    "a face between the holes of the roof joins neither the surface nor the underside");
            }

            walls.Add(i);
        }

        // Any hole edge left over has no wall face carrying it, so the hole is open on one side
        // and is not a through-opening.
        if (roofEdges.Count > 0 || undersideEdges.Count > 0)
        {
            return RoofOpeningFacts.Refused(
                RoofRejection.HoleNotThrough,
                $"{roofEdges.Count} hole edge(s) in the roof surface and {undersideEdges.Count} in the underside have no wall to the other side");
        }

        var loops = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vector3>>();
        foreach (var loop in roofLoops)
        {
            // The count is checked only after all edges matched, so a collapsed loop is refused
            // with its own message instead of as a missing wall.
            if (loop.Count < 3)
            {
                return RoofOpeningFacts.Refused(RoofRejection.HoleNotThrough,
                    $"a hole in the roof surface has {loop.Count} distinct corner(s) and an opening needs three");
            }

            loops.Add(ClockwiseFromAbove(loop.Select(id => welder.Points[id]).ToList()));
        }

        // Slab keeps the input order of the faces that were not taken as walls, including every
        // face that has holes.
        var slab = worldFaces.Where((_, index) => !walls.Contains(index)).ToList();
        return new RoofOpeningFacts(slab, loops, null, string.Empty);
    }

    /// <summary>
    /// Checks in plan that every opening lies inside the outline and keeps the clearance from it and from every
    /// other opening. Returns the first failure found, or null when all openings are clear.
    /// </summary>
    public static string? CheckClear(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Vector3>> openings,
        System.Collections.Generic.IReadOnlyList<Vector3> outline,
        double clearance)
    {
        var plan = outline.Select(v => v.As2D()).ToList();
        var holes = openings.Select(opening => opening.Select(v => v.As2D()).ToList()).ToList();
        for (var i = 0; i < holes.Count; i++)
        {
            foreach (var corner in holes[i])
            {
                // Only corners are tested, so an opening whose edge crosses a concave notch of the
                // outline with all corners inside is caught by the gap test below, where a
                // crossing gives zero.
                if (!Geometry2D.IsPointInsidePolygon(corner, plan))
                {
                    return $"opening {i} reaches outside the outline, at ({Num(corner.X)}, {Num(corner.Y)})";
                }
            }

            var distance = Gap(holes[i], plan);
            if (distance < clearance)
            {
                return $"opening {i} is {Num(distance)} ft from the outline, at least {Num(clearance)} needed";
            }

            for (var j = i + 1; j < holes.Count; j++)
            {
                // A nested opening has no crossing edges and could keep its gap, so containment is
                // checked first in both directions.
                if (holes[j].Any(corner => Geometry2D.IsPointInsidePolygon(corner, holes[i]))
                    || holes[i].Any(corner => Geometry2D.IsPointInsidePolygon(corner, holes[j])))
                {
                    return $"opening {j} lies inside opening {i}";
                }

                var between = Gap(holes[i], holes[j]);
                if (between < clearance)
                {
                    return $"openings {i} and {j} are {Num(between)} ft apart, at least {Num(clearance)} needed";
                }
            }
        }

        return null;
    }

    /// <summary>The welded corners of a closed world loop, in the order they are given, without repeats.</summary>
    private static System.Collections.Generic.List<int> CornersOf(System.Collections.Generic.IReadOnlyList<Vector3> loop, RoofShell.VertexWelder welder)
    {
        var corners = new System.Collections.Generic.List<int>();
        foreach (var p in loop)
        {
            var id = welder.Add(p);
            // Runs of points that weld to one corner collapse to a single id, so a loop of four
            // points with two within the weld distance yields three corners.
            if (corners.Count == 0 || corners[corners.Count - 1] != id)
            {
                corners.Add(id);
            }
        }

        // A loop given closed repeats its first point at the end; dropping it keeps EdgesOf from
        // seeing a zero-length closing edge.
        if (corners.Count > 1 && corners[0] == corners[corners.Count - 1])
        {
            corners.RemoveAt(corners.Count - 1);
        }

        return corners;
    }

    /// <summary>Every edge the loops carry, each keyed by its corners regardless of direction.</summary>
    private static System.Collections.Generic.HashSet<(int, int)> EdgesOf(System.Collections.Generic.IEnumerable<System.Collections.Generic.List<int>> loops)
    {
        var edges = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var corners in loops)
        {
            for (var i = 0; i < corners.Count; i++)
            {
                var b = corners[(i + 1) % corners.Count];
                if (corners[i] != b)
                {
                    edges.Add(Key(corners[i], b));
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Sorting the pair makes an edge the same key whichever way a face walks it, as walls and
    /// holes run in opposite directions.
    /// </summary>
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>The loop in clockwise order seen from above, reversed when it runs the other way.</summary>
    private static System.Collections.Generic.IReadOnlyList<Vector3> ClockwiseFromAbove(System.Collections.Generic.List<Vector3> loop)
        => RoofFaceMath.VectorArea(loop).Z > 0
            ? loop.AsEnumerable().Reverse().ToList()
            : loop;

    /// <summary>
    /// The gap between two boundaries in the plane: the least distance between an edge of one and an edge of
    /// the other, zero where edges cross or touch.
    /// </summary>
    private static double Gap(System.Collections.Generic.List<Vector2> a, System.Collections.Generic.List<Vector2> b)
    {
        // With an empty boundary no pair is checked and MaxValue comes back, which passes any
        // clearance.
        var least = double.MaxValue;
        for (var i = 0; i < a.Count; i++)
        {
            var p = a[i];
            var q = a[(i + 1) % a.Count];
            for (var j = 0; j < b.Count; j++)
            {
                var r = b[j];
                var s = b[(j + 1) % b.Count];
                // Two segments that do not cross are nearest at an endpoint of one of them, so the
                // four endpoint distances give their separation.
                var distance = Geometry2D.DoEdgesIntersect(p, q, r, s)
                    ? 0
                    : Math.Min(
                        Math.Min(Geometry2D.DistanceToSegment(p, r, s), Geometry2D.DistanceToSegment(q, r, s)),
                        Math.Min(Geometry2D.DistanceToSegment(r, p, q), Geometry2D.DistanceToSegment(s, p, q)));
                least = Math.Min(least, distance);
            }
        }

        return least;
    }

    /// <summary>
    /// Invariant culture keeps a point as the decimal mark, and up to three decimals are shown, so
    /// 0.25 prints as 0.25 and 1.0004 as 1.
    /// </summary>
    private static string Num(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);
}
