/*
 * Rebuilds doorway loops on a wall-like face whose outline is open at floor level. The face and
 * its holes are projected into a frame where U runs horizontally along the face and V is height.
 * Gaps along the base that no floor-level edge covers become spans, and each span gets heights
 * from the edges above it. An input loop is kept when it overlaps exactly one span and fits that
 * span's bounds. Spans overlapped by any other loop are rebuilt as floor-to-head rectangles, once
 * per span, and loops that overlap no span are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
/// <summary>
/// Closes a doorway loop that meets the floor only where the detected face opens it.
/// </summary>
internal static class OpenBaseDoorway
{
    private const double FloorTolerance = 0.16404199475065617;
    private const double SpanTolerance = 0.01;
    private const double MinOpenStretch = 0.001;
    private const double JambMargin = 0.1;
    private const int TopSamples = 9;
    public static List<List<Vector3>> Fit(Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face face, IReadOnlyList<List<Vector3>> loops)
    {
        FaceFrame frame;
        // Faces with a near-zero or vertical normal, such as floors, have no usable frame, so the
        // loops come back unchanged as a new list.
        if (loops.Count == 0 || !FaceFrame.TryCreate(face, out frame))
            return [.. loops];
        var outline = face.Vertices.Select(frame.ToPlane).ToList();
        var baseZ = outline.Min(p => p.V);
        var rings = new List<List<(double U, double V)>> { outline };
        // Hole rings join the outline so that the edges of a hole can also close a span from
        // above.
        rings.AddRange((face.Holes ?? new List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.FaceHole>()).Select(hole => hole.Vertices.Select(frame.ToPlane).ToList()));
        // Spans whose opening check fails come back null and are filtered out by OfType.
        var openings = OpenStretches(outline, baseZ).Select(stretch => OpeningOver(rings, stretch.From, stretch.To, baseZ)).OfType<Opening>().ToList();
        var fixedLoops = new List<List<Vector3>>();
        var matched = new HashSet<int>();
        var strays = new List<int>();
        foreach (var loop in loops)
        {
            var along = loop.Select(frame.Along).ToList();
            var min = along.Min();
            var max = along.Max();
            // A loop hits an opening when their U ranges overlap by more than MinOpenStretch, so
            // touching at an endpoint does not count.
            var hit = Enumerable.Range(0, openings.Count).Where(i => Math.Min(openings[i].To, max) - Math.Max(openings[i].From, min) > MinOpenStretch).ToList();
            if (hit.Count == 1 && Bounds(loop, along, openings[hit[0]], baseZ))
            {
                fixedLoops.Add(loop);
                matched.Add(hit[0]);
            }
            else strays.AddRange(hit);
        }
        // matched.Add returns false for openings that already have a kept loop or a rebuilt
        // rectangle, which removes duplicates.
        foreach (var i in strays.Where(matched.Add))
        {
            // The third field is Head, the shallowest height, so the rebuilt rectangle stays below
            // every edge over the span.
            var (from, to, head, _) = openings[i];
            fixedLoops.Add([frame.At(from, baseZ), frame.At(from, head), frame.At(to, head), frame.At(to, baseZ)]);
        }
        return fixedLoops;
    }
    /// <summary>Spans along the base of the outline that no floor-level edge covers.</summary>
    private static List<(double From, double To)> OpenStretches(List<(double U, double V)> outline, double baseZ)
    {
        var welded = new List<(double From, double To)>();
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i]; var b = outline[(i + 1) % outline.Count];
            // An edge counts as floor-level only when both of its ends are within FloorTolerance
            // of the base.
            if (a.V - baseZ <= FloorTolerance && b.V - baseZ <= FloorTolerance)
                welded.Add((Math.Min(a.U, b.U), Math.Max(a.U, b.U)));
        }
        var list = new List<(double, double)>();
        // A sweep over the floor intervals, sorted by start. For example, with the outline running
        // from U 0 to 4 and floor edges at [0,1] and [3,4], the only open stretch is (1,3).
        var cursor = outline.Min(p => p.U);
        foreach (var (from, to) in welded.OrderBy(c => c.From))
        {
            if (from - cursor > MinOpenStretch) list.Add((cursor, from));
            cursor = Math.Max(cursor, to);
        }
        var end = outline.Max(p => p.U);
        if (end - cursor > MinOpenStretch) list.Add((cursor, end));
        return list;
    }
    /// <summary>The span closes at the shallowest outline height over it away from the jambs; none if nothing covers it or the outline dips below half its height.</summary>
    private static Opening? OpeningOver(List<List<(double U, double V)>> rings, double from, double to, double baseZ)
    {
        if (LowestAbove(rings, (from + to) / 2, baseZ) is not { } head) return null;
        // The 10% margin keeps the jamb edges and neighbouring floor edges out. With a span of
        // (1,3), only edges clipped to [1.2,2.8] are used.
        var margin = (to - from) * JambMargin;
        var top = head;
        foreach (var (a, b) in Edges(rings))
        {
            var from2 = Math.Max(from + margin, Math.Min(a.U, b.U));
            var to2 = Math.Min(to - margin, Math.Max(a.U, b.U));
            // Height is linear along an edge, so its minimum over the clipped range lies at one of
            // the two clipped ends.
            if (to2 > from2) top = Math.Min(top, Math.Min(Height(a, b, from2), Height(a, b, to2)));
        }
        // With the base at 0 and a midpoint head of 2.1, any edge dipping below 1.05 rejects the
        // span. The return value is default, which is null for Opening?.
        if (top < baseZ + (head - baseZ) / 2) return default;
        // Samples the span at nine cell centres plus every ring vertex inside it. Max over the
        // nullable heights gives null when no sample finds an edge.
        var meeting = Enumerable.Range(0, TopSamples)
            .Select(k => from + (to - from) * (k + 0.5) / TopSamples)
            .Concat(rings.SelectMany(ring => ring).Select(p => p.U).Where(u => u >= from && u <= to))
            .Select(u => LowestAbove(rings, u, baseZ))
            .Where(z => z.HasValue)
            .Max();
        // Top is never below Head, so Bounds always allows a loop at least as tall as the rebuilt
        // rectangle.
        return new Opening(from, to, top, Math.Max(meeting ?? head, top));
    }
    /// <summary>Lowest outline height above the floor where a vertical line crosses it.</summary>
    private static double? LowestAbove(List<List<(double U, double V)>> rings, double u, double baseZ)
    {
        double? z = null;
        foreach (var (a, b) in Edges(rings))
        {
            if (u < Math.Min(a.U, b.U) || u > Math.Max(a.U, b.U)) continue;
            var height = Height(a, b, u);
            // Edges within FloorTolerance of the base are ignored, so the floor itself never
            // counts as a closing height.
            if (height > baseZ + FloorTolerance && (z is not { } m || height < m)) z = height;
        }
        return z;
    }
    /// <summary>A loop fits when it spans the opening, reaches the floor and stays below the opening's top.</summary>
    private static bool Bounds(List<Vector3> loop, List<double> along, Opening opening, double baseZ)
        => Math.Abs(along.Min() - opening.From) <= SpanTolerance && Math.Abs(along.Max() - opening.To) <= SpanTolerance
            && loop.Min(p => p.Z) - baseZ <= FloorTolerance && loop.Max(p => p.Z) <= opening.Top + SpanTolerance;
    /// <summary>
    /// Near-vertical edges, with a U change of MinOpenStretch or less, are dropped. This keeps
    /// Height from dividing by a tiny U difference.
    /// </summary>
    private static IEnumerable<((double U, double V) A, (double U, double V) B)> Edges(List<List<(double U, double V)>> rings)
        => rings.SelectMany(ring => ring.Select((a, i) => (a, b: ring[(i + 1) % ring.Count]))).Where(e => Math.Abs(e.b.U - e.a.U) > MinOpenStretch);
    private static double Height((double U, double V) a, (double U, double V) b, double u) => a.V + (b.V - a.V) * (u - a.U) / (b.U - a.U);
    /// <summary>A face's plane: its unit normal, horizontal across it, and the face's offset along it.</summary>
    private readonly record struct FaceFrame(Vector3 Normal, Vector3 Direction, Vector3 Horizontal, double HorizontalLength, double Offset)
    {
        public static bool TryCreate(Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face face, out FaceFrame frame)
        {
            frame = default;
            var normal = Geometry3D.ComputePolygonNormal(face.Vertices);
            if (normal.Length < 1e-12) return false;
            normal /= normal.Length;
            var horizontal = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
            // A normal with almost no horizontal part means a horizontal face, which has no
            // horizontal direction along it.
            if (horizontal < 1e-6) return false;
            frame = new FaceFrame(normal,
                new Vector3(-normal.Y / horizontal, normal.X / horizontal, 0), new Vector3(normal.X / horizontal, normal.Y / horizontal, 0), horizontal,
                face.Vertices.Average(v => v.Dot(normal)));
            return true;
        }
        public double Along(Vector3 point) => point.X * Direction.X + point.Y * Direction.Y;
        public (double U, double V) ToPlane(Vector3 point) => (Along(point), point.Z);
        public Vector3 At(double along, double z)
        {
            // Solves the plane equation Normal·p = Offset for the distance across. Direction is
            // perpendicular to the normal, so only the across and z terms remain.
            var across = (Offset - Normal.Z * z) / HorizontalLength;
            return new Vector3(Direction.X * along + Horizontal.X * across, Direction.Y * along + Horizontal.Y * across, z);
        }
    }
    /// <summary>An opening's span and heights; <see cref="Head"/> is the shallowest outline height over the span and <see cref="Top"/> the highest point where the outline closes it.</summary>
    private readonly record struct Opening(double From, double To, double Head, double Top);
}
