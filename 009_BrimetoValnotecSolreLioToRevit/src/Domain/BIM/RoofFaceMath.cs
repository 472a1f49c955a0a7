/*
 * Computes the signed area vector of planar polygons. Cross and Dot feed a fan sum over a vertex
 * loop. The face overload starts from the outer ring and removes each hole by comparing the hole's
 * orientation with the running total, so the result does not depend on how the holes are wound.
 */
using System;
using System.Collections.Generic;
using Model = Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal static class RoofFaceMath
{
    public const double DegenerateArea = 1e-6;

    public static Tekla.Common.Geometry.Vector3 Cross(Tekla.Common.Geometry.Vector3 a, Tekla.Common.Geometry.Vector3 b)
    {
        return new Tekla.Common.Geometry.Vector3(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
    }

    public static double Dot(Tekla.Common.Geometry.Vector3 a, Tekla.Common.Geometry.Vector3 b)
    {
        return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public static double Length(Tekla.Common.Geometry.Vector3 v)
    {
        return Math.Sqrt(Dot(v, v));
    }

    /// <summary>Fan sum of `cross(v_i - v_0, v_{i+1} - v_0) / 2` — signed, magnitude the polygon area.</summary>
    public static Tekla.Common.Geometry.Vector3 VectorArea(IReadOnlyList<Tekla.Common.Geometry.Vector3> loop)
    {
        var x = 0.0;
        var y = 0.0;
        var z = 0.0;

        // Loops with fewer than three vertices add no terms and yield the zero vector. For the
        // square (0,0,0),(1,0,0),(1,1,0),(0,1,0), the two terms are each (0,0,1), giving (0,0,2)/2
        // = (0,0,1), which points along the winding's right-hand normal.
        for (var index = 1; index < loop.Count - 1; index++)
        {
            var term = Cross(loop[index] - loop[0], loop[index + 1] - loop[0]);
            x += term.X;
            y += term.Y;
            z += term.Z;
        }

        return new Tekla.Common.Geometry.Vector3(x / 2.0, y / 2.0, z / 2.0);
    }

    /// <summary>Outer ring minus holes, whatever the holes' winding.</summary>
    public static Tekla.Common.Geometry.Vector3 VectorArea(Model.Face face)
    {
        var area = VectorArea(face.Vertices);

        foreach (var hole in face.Holes)
        {
            var holeArea = VectorArea(hole.Vertices);
            // A hole wound the same way as the running area has a positive dot product and is
            // subtracted. An opposite-wound hole is added, which also shrinks the magnitude. A dot
            // product of exactly zero falls to adding.
            var sign = Dot(holeArea, area) > 0.0 ? -1.0 : 1.0;
            area = new Tekla.Common.Geometry.Vector3(area.X + sign * holeArea.X, area.Y + sign * holeArea.Y, area.Z + sign * holeArea.Z);
        }

        return area;
    }
}
