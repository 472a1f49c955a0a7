using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Imported texture coordinates as an affine tangent frame: a point's UV is
/// exactly mapping.Origin + u * UAxis + v * VAxis. Origin is the UV (0,0)
/// corner; the axes define directions and scale in UV space. Directions may be
/// non-axis-aligned, and axes need not be orthogonal or equal length.
/// </summary>
public sealed record TextureMapping(
    Vector3 Origin,
    Vector3 UAxis,
    Vector3 VAxis,
    TextureFitClass FitClass)
{
    /// <summary>
    /// Axis coefficients of a point, solved with the 2x2 Cramer rule on the
    /// normal equations. Exact for points in the texture plane; other points
    /// map to the coefficients of their nearest point in that plane.
    /// </summary>
    public Vector2 UvAt(Vector3 point)
    {
        // Offset from the UV (0,0) corner; the solve below works on this, not on the raw point.
        var offset = point - Origin;
        var uu = UAxis.Dot(UAxis);
        var uv = UAxis.Dot(VAxis);
        var vv = VAxis.Dot(VAxis);
        var uo = UAxis.Dot(offset);
        var vo = VAxis.Dot(offset);
        // Gram determinant of the two axes; it is zero when the axes are parallel or either is
        // zero-length, and the divisions below then yield infinity or NaN rather than throwing.
        var determinant = (uu * vv) - (uv * uv);

        // Example: UAxis (2,0,0), VAxis (0,1,0), offset (4,3,0) gives uu 4, vv 1, uv 0,
        // determinant 4, so UV (2, 3).
        return new Vector2(
            ((uo * vv) - (vo * uv)) / determinant,
            ((vo * uu) - (uo * uv)) / determinant);
    }

    /// <summary>True when origin and both axes agree within a tolerance.
    /// Tolerance is relative to the largest axis length, so small textures
    /// and models of any unit scale behave consistently.</summary>
    public bool IsEquivalentTo(TextureMapping other, double relativeTolerance = 1e-6)
    {
        if (other is null) return false;

        // The largest of all four axis lengths sets the scale, so the comparison is symmetric in
        // this and other.
        var scale = Math.Max(
            Math.Max(UAxis.Length, VAxis.Length),
            Math.Max(other.UAxis.Length, other.VAxis.Length));
        // With the default 1e-6 and a 10-foot axis, vectors may differ by up to 1e-5 feet.
        var tolerance = relativeTolerance * scale;

        return (UAxis - other.UAxis).Length <= tolerance
            && (VAxis - other.VAxis).Length <= tolerance
            && (Origin - other.Origin).Length <= tolerance;
    }

    /// <summary>A copy moved by a transform: the origin goes through the
    /// point function, the axes through the vector function.</summary>
    public TextureMapping Transformed(
        Func<Vector3, Vector3> transformPoint,
        Func<Vector3, Vector3> transformVector) =>
        this with
        {
            Origin = transformPoint(Origin),
            UAxis = transformVector(UAxis),
            VAxis = transformVector(VAxis)
        };
}
