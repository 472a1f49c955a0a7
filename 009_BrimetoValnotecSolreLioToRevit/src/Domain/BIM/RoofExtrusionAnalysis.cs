using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Reads a roof solid as a section swept along a level direction (an extrusion roof): every face
/// either runs along the direction or is one of the two end caps, and the section hangs one even
/// thickness below its top line. The top line is the profile; the ends are cut plumb.
/// </summary>
internal static class RoofExtrusionAnalysis
{
    /// <summary>Cosine below which a face counts as square to the direction, and above 1 minus which as facing it.</summary>
    private const double AlignmentCosine = 1e-3;

    /// <summary>Feet a vertex may lie off an end cap's plane.</summary>
    private const double PlaneTolerance = 1e-3;

    /// <summary>
    /// The extrusion reading of the faces. A known <paramref name="thickness"/> (the one a closed
    /// sheet was given) is used as it is; otherwise the thickness is the section's area over the
    /// length of its top line.
    /// </summary>
    public static RoofAnalysis Analyze(IReadOnlyList<Face> faces, RoofTolerances tol, double? thickness)
    {
        var normals = faces.Select(face => RoofFaceMath.VectorArea(face))
            .Select(area => RoofFaceMath.Length(area) > 1e-12 ? area / RoofFaceMath.Length(area) : Vector3.Zero)
            .ToList();

        string why = "no level direction runs along every face but two end caps";
        foreach (var candidate in normals.Where(n => n != Vector3.Zero && Math.Abs(n.Z) < AlignmentCosine))
        {
            var direction = new Vector3(candidate.X, candidate.Y, 0) / Math.Sqrt(candidate.X * candidate.X + candidate.Y * candidate.Y);
            if (!normals.All(n => n == Vector3.Zero || Math.Abs(n.Dot(direction)) < AlignmentCosine || Math.Abs(n.Dot(direction)) > 1 - AlignmentCosine))
                continue;

            var positions = faces.SelectMany(f => f.Vertices).Select(v => v.Dot(direction)).ToList();
            double start = positions.Min(), end = positions.Max();
            if (end - start <= PlaneTolerance
                || positions.Any(p => p - start > PlaneTolerance && end - p > PlaneTolerance))
            {
                why = "the solid has vertices between its end caps";
                continue;
            }

            var reading = FromSection(faces, normals, direction, start, end - start, tol, thickness);
            if (reading.IsSupported) return reading;
            why = reading.Detail;
        }

        return RoofAnalysis.Unsupported(RoofRejection.NotAnExtrusion, why);
    }

    /// <summary>
    /// The volume and lowest point of the extrusion drawn at another thickness: the band of that
    /// perpendicular thickness below the profile, cut plumb at both ends, swept over the length.
    /// </summary>
    public static (double Volume, double Lowest) Predict(RoofExtrusion extrusion, double thickness)
    {
        var across = new Vector3(-extrusion.Direction.Y, extrusion.Direction.X, 0);
        var top = extrusion.Profile.Select(p => new Vector2((p - extrusion.Profile[0]).Dot(across), p.Z)).ToList();
        var bottom = Underside(top, thickness);
        var ring = top.Concat(Enumerable.Reverse(bottom)).ToList();
        return (Geometry2D.PolygonArea(ring) * extrusion.Length, bottom.Min(p => p.Y));
    }

    private static RoofAnalysis FromSection(IReadOnlyList<Face> faces, List<Vector3> normals, Vector3 direction,
        double start, double length, RoofTolerances tol, double? knownThickness)
    {
        var across = new Vector3(-direction.Y, direction.X, 0);
        var caps = faces.Where((face, i) => Math.Abs(normals[i].Dot(direction)) > 1 - AlignmentCosine
                                            && face.Vertices.All(v => Math.Abs(v.Dot(direction) - start) <= PlaneTolerance))
            .Select(face => new Geometry2D.Polygon2D(face.Vertices.Select(v => new Vector2(v.Dot(across), v.Z)).ToList()))
            .ToList();
        if (Geometry2D.FindFootPrint(caps) is not { } section)
            return Refuse("the end cap has no area");

        var profile = TopLine(section.Vertices);
        if (profile is null || profile.Count < 2)
            return Refuse("the top of the section folds back on itself");

        double area = Geometry2D.PolygonArea(section.Vertices);
        double topLength = Enumerable.Range(0, profile.Count - 1).Sum(i => profile[i].DistanceTo(profile[i + 1]));
        double thickness = knownThickness ?? area / topLength;
        if (!(thickness >= tol.MinThickness && thickness <= tol.MaxThickness))
            return Refuse($"a thickness of {Num(thickness)} ft, {Num(tol.MinThickness)} to {Num(tol.MaxThickness)} allowed");

        var underside = Underside(profile, thickness);
        double banded = Geometry2D.PolygonArea(profile.Concat(Enumerable.Reverse(underside)).ToList());
        if (Math.Abs(banded - area) > tol.VolumeRatio * Math.Max(area, banded))
            return Refuse($"the section of {Num(area)} square feet is not one even thickness below its top ({Num(banded)} at {Num(thickness)} ft)");

        Vector3 World(Vector2 p) => across * p.X + direction * start + new Vector3(0, 0, p.Y);
        var extrusion = new RoofExtrusion(profile.Select(World).ToList(), direction, length,
            underside.Min(p => p.Y), area * length);

        double minS = profile[0].X, maxS = profile[^1].X;
        double eave = profile.Min(p => p.Y);
        var corners = new[]
        {
            World(new Vector2(minS, eave)), World(new Vector2(maxS, eave)),
            World(new Vector2(maxS, eave)) + direction * length, World(new Vector2(minS, eave)) + direction * length,
        };
        var outline = Enumerable.Range(0, 4).Select(i => new RoofEdge(corners[i], corners[(i + 1) % 4], false, 0)).ToList();

        var topPlanes = new List<RoofTopPlane>();
        double steepestCosine = 1;
        for (int i = 0; i + 1 < profile.Count; i++)
        {
            var leg = World(profile[i + 1]) - World(profile[i]);
            var normal = RoofFaceMath.Cross(direction, leg);
            if (normal.Z < 0) normal = -normal;
            normal /= RoofFaceMath.Length(normal);
            steepestCosine = Math.Min(steepestCosine, normal.Z);
            topPlanes.Add(new RoofTopPlane(normal, (World(profile[i]) + World(profile[i + 1])) / 2 + direction * (length / 2), leg.Length * length));
        }

        var plan = new RoofPlan(RoofShape.Extrusion, outline, eave, thickness,
            steepestCosine > 1e-9 ? thickness / steepestCosine : thickness, true, false, (maxS - minS) * length)
        {
            TopPlanes = topPlanes,
            Extrusion = extrusion,
            UndersideLowest = extrusion.Lowest,
        };
        return RoofAnalysis.Supported(plan);
    }

    /// <summary>
    /// The upper chain of the section from its leftmost to its rightmost point, each point further
    /// across than the last; null where the top folds back.
    /// </summary>
    private static List<Vector2>? TopLine(List<Vector2> ring)
    {
        int n = ring.Count;
        int Pick(Func<double, double, bool> better) => Enumerable.Range(0, n).Aggregate((best, i) =>
            better(ring[i].X, ring[best].X) || (Math.Abs(ring[i].X - ring[best].X) <= PlaneTolerance && ring[i].Y > ring[best].Y) ? i : best);
        int first = Pick((x, bestX) => x < bestX - PlaneTolerance);
        int last = Pick((x, bestX) => x > bestX + PlaneTolerance);
        if (first == last) return null;

        List<Vector2> Walk(int step)
        {
            var path = new List<Vector2> { ring[first] };
            for (int i = (first + step + n) % n; ; i = (i + step + n) % n)
            {
                path.Add(ring[i]);
                if (i == last) return path;
            }
        }

        var forward = Walk(1);
        var backward = Walk(-1);
        double middle = (ring[first].X + ring[last].X) / 2;
        var upper = HeightAt(forward, middle) >= HeightAt(backward, middle) ? forward : backward;
        for (int i = 1; i < upper.Count; i++)
        {
            if (upper[i].X <= upper[i - 1].X + PlaneTolerance) return null;
        }

        return upper;
    }

    private static double HeightAt(List<Vector2> path, double x)
    {
        double best = double.NegativeInfinity;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            if (x < Math.Min(a.X, b.X) || x > Math.Max(a.X, b.X)) continue;
            best = Math.Max(best, Math.Abs(b.X - a.X) < 1e-12 ? Math.Max(a.Y, b.Y) : a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
        }

        return best;
    }

    /// <summary>
    /// The underside of the band below a top line: each leg moved down square to itself by the
    /// thickness, neighbouring legs meeting where their moved lines cross, the ends plumb below
    /// the first and last point.
    /// </summary>
    private static List<Vector2> Underside(List<Vector2> top, double thickness)
    {
        var legs = Enumerable.Range(0, top.Count - 1).Select(i =>
        {
            var tangent = (top[i + 1] - top[i]).GetNormalized();
            var down = new Vector2(tangent.Y, -tangent.X);
            if (down.Y > 0) down = -down;
            return (Point: top[i] + down * thickness, Tangent: tangent);
        }).ToList();

        Vector2 Plumb((Vector2 Point, Vector2 Tangent) leg, double x) =>
            Math.Abs(leg.Tangent.X) < 1e-12 ? new Vector2(x, leg.Point.Y) : leg.Point + leg.Tangent * ((x - leg.Point.X) / leg.Tangent.X);

        var bottom = new List<Vector2> { Plumb(legs[0], top[0].X) };
        for (int i = 1; i < legs.Count; i++)
        {
            var (p, u) = legs[i - 1];
            var (q, v) = legs[i];
            double cross = u.X * v.Y - u.Y * v.X;
            bottom.Add(Math.Abs(cross) < 1e-12
                ? q
                : p + u * (((q.X - p.X) * v.Y - (q.Y - p.Y) * v.X) / cross));
        }

        bottom.Add(Plumb(legs[^1], top[^1].X));
        return bottom;
    }

    private static RoofAnalysis Refuse(string detail) => RoofAnalysis.Unsupported(RoofRejection.NotAnExtrusion, detail);

    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
