/*
 * Fits an affine map from world points on a plane to their texture coordinates, then reports it as
 * a world-space origin, a direction per unit of U and a direction per unit of V, plus a fit class.
 * Fit projects the points into a 2D basis on the plane, centred on their centroid, and hands the
 * local samples to SolveAffine. SolveAffine does the least-squares solve. Fit then inverts the 2×2
 * result and rates the fit by its worst UV residual and by the skew between the two directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Deterministic, pure geometry helpers for texture-space mapping data.</summary>
public static class TextureMappingFitter
{
    /// <summary>
    /// Absolute limit in UV units on the worst per-point residual; any fit above it is Distorted,
    /// whatever its shear.
    /// </summary>
    internal const double DistortionTolerance = 1e-3;
    /// <summary>
    /// Limit on the cosine of the angle between right and up, so 1e-3 allows about 0.06 degrees off
    /// square.
    /// </summary>
    internal const double ShearTolerance = 1e-3;
    /// <summary>
    /// Relative threshold, scaled by the data's own magnitude, below which a system counts as
    /// singular.
    /// </summary>
    private const double DegenerateRatio = 1e-12;

    /// <summary>
    /// Fits an affine texture mapping from world points plus UVs on a plane and
    /// classifies it as exact (A), sheared (B) or distorted (C).
    /// </summary>
    public static TextureMapping? Fit(
        IReadOnlyList<Vector3> points,
        IReadOnlyList<Vector2> uvs,
        Vector3 planeNormal)
    {
        int count = points.Count;
        if (count < 3 || uvs.Count != count ||
            planeNormal.Length <= 0)
        {
            return null;
        }

        Vector3 normal = planeNormal / planeNormal.Length;
        // Uses the X axis unless the normal lies within about 25 degrees of it, so the cross
        // product never nears zero.
        var seed = Math.Abs(normal.X) < 0.9 ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
        Vector3 tangent = seed.Cross(normal);
        tangent /= tangent.Length;
        // Already unit length, because normal and tangent are orthogonal unit vectors.
        Vector3 bitangent = normal.Cross(tangent);

        var c = new Vector3(points.Average(p => p.X), points.Average(p => p.Y),
            points.Average(p => p.Z));
        double meanU = uvs.Average(t => t.X);
        double meanV = uvs.Average(t => t.Y);

        var local = new (double x, double y, double u, double v)[count];
        for (int i = 0; i < count; i++)
        {
            var d = points[i] - c;
            // Coordinates are taken relative to the centroid, so the x and y values average to
            // zero.
            local[i] = (d.Dot(tangent), d.Dot(bitangent), uvs[i].X, uvs[i].Y);
        }

        var fit = SolveAffine(local);
        if (fit is null)
        {
            return null;
        }

        var (a, b, e, f) = fit.Value;
        double determinant = a * f - b * e;
        double matrixScale = a * a + b * b + e * e + f * f;
        // Rejects a collapsed mapping, where UVs do not vary independently across the plane.
        if (matrixScale <= 0 || Math.Abs(determinant) <= DegenerateRatio * matrixScale)
        {
            return null;
        }

        // Invert A * x + d = t into x = Au * t + du.
        double inverseScale = f / determinant;
        double inverseV = -b / determinant;
        double inverseU = -e / determinant;
        double inverseTexture = a / determinant;
        var right = tangent * inverseScale + bitangent * inverseU;
        var up = tangent * inverseV + bitangent * inverseTexture;
        // World point where u and v are both zero.
        var origin = c + (tangent * -(inverseScale * meanU + inverseV * meanV)) +
                     (bitangent * -(inverseU * meanU + inverseTexture * meanV));

        double worstResidual = 0;
        foreach (var sample in local)
        {
            // Omits meanX and meanY because they are zero here.
            double du = sample.u - meanU - (a * sample.x + b * sample.y);
            double dv = sample.v - meanV - (e * sample.x + f * sample.y);
            worstResidual = Math.Max(worstResidual, Math.Sqrt(du * du + dv * dv));
        }

        double shear = Math.Abs(right.Dot(up)) / (right.Length * up.Length);
        var fitClass = worstResidual > DistortionTolerance
            ? TextureFitClass.Distorted
            : shear > ShearTolerance ? TextureFitClass.Sheared : TextureFitClass.Exact;
        return new TextureMapping(origin, right, up, fitClass);
    }

    /// <summary>Solves u/v = A * local + d by exact least squares.</summary>
    internal static (double da, double db, double eu, double ev)? SolveAffine(
        IReadOnlyList<(double x, double y, double u, double v)> samples)
    {
        double meanX = samples.Average(s => s.x), meanY = samples.Average(s => s.y);
        double meanU = samples.Average(s => s.u), meanV = samples.Average(s => s.v);
        double sxx = 0, sxy = 0, syy = 0, sxu = 0, syu = 0, sxv = 0, syv = 0;
        foreach (var (x, y, u, v) in samples)
        {
            double dx = x - meanX, dy = y - meanY, du = u - meanU, dv = v - meanV;
            sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            sxu += dx * du; syu += dy * du; sxv += dx * dv; syv += dy * dv;
        }
        double denominator = sxx * syy - sxy * sxy;
        // Collinear or coincident points fail; for example, identical points give 0 ≤ 0.
        if (denominator <= DegenerateRatio * (sxx + syy) * (sxx + syy))
        {
            return null;
        }
        // Cramer's rule applied to the centred normal equations, solving U and V as two separate
        // regressions.
        return ((sxu * syy - syu * sxy) / denominator,
                (syu * sxx - sxu * sxy) / denominator,
                (sxv * syy - syv * sxy) / denominator,
                (syv * sxx - sxv * sxy) / denominator);
    }
}

/// <summary>One material sample: its texture size, area and whether it was placed.</summary>
public readonly record struct TextureSizeSample(int MaterialId, TextureSize Size, double Area, bool Placed = true);
