using Vector3 = Tekla.Common.Geometry.Vector3;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// A texture placed on a face: a frame in the face's plane with unit axes <see cref="XAxis"/> and
/// <see cref="YAxis"/>, <see cref="Normal"/> as its remaining axis, the size of one tile along those
/// axes, and whether the vertical axis had to be flipped to keep the frame right-handed.
/// </summary>
public readonly record struct TextureFrame(
    Vector3 Origin,
    Vector3 XAxis,
    Vector3 YAxis,
    Vector3 Normal,
    TextureSize Size,
    bool IsMirrored);

public static class TextureFrames
{
    // An in-plane axis component no longer than this fraction of the axis's own length is treated as
    // degenerate.
    private const double DegenerateRatio = 1e-9;

    /// <summary>
    /// The size of one tile of a mapping: the U axis's length, and the V axis's distance from the U axis.
    /// </summary>
    public static TextureSize SizeOf(TextureMapping mapping)
    {
        var u = mapping.UAxis.Length;
        // The cross length over the U length is the V axis's distance from U; for example, U
        // (2,0,0) and V (1,3,0) give 6/2 = 3.
        var v = u > 0.0 ? mapping.UAxis.Cross(mapping.VAxis).Length / u : 0.0;
        return new TextureSize(u, v);
    }

    /// <summary>
    /// The face's texture as a frame in the face plane: the U axis projected onto the plane as the
    /// horizontal axis, the normal crossed with it as the vertical one, flipped and marked mirrored when
    /// the V axis points the other way. The origin is moved onto the plane through
    /// <paramref name="anchor"/> and shifted by whole tiles to the tile holding the anchor.
    /// </summary>
    /// <returns><c>null</c> when the normal or either in-plane axis is degenerate.</returns>
    public static TextureFrame? Decompose(
        TextureMapping mapping,
        Vector3 faceNormal,
        Vector3 anchor)
    {
        if (faceNormal.Length <= 0.0)
        {
            return null;
        }

        var normal = faceNormal / faceNormal.Length;
        // The normal component of U is removed, so the axis lies in the face plane.
        var inPlaneU = mapping.UAxis - normal * mapping.UAxis.Dot(normal);
        var width = inPlaneU.Length;
        // The relative test rejects a U axis that is nearly parallel to the normal, and the
        // absolute test catches a zero U.
        if (width <= DegenerateRatio * mapping.UAxis.Length || width <= 0.0)
        {
            return null;
        }

        var xAxis = inPlaneU / width;
        // Normal crossed with X gives a right-handed frame; V is then measured along this axis.
        var yAxis = normal.Cross(xAxis);
        var height = mapping.VAxis.Dot(yAxis);
        var isMirrored = height < 0.0;
        if (isMirrored)
        {
            // When V points the other way, the axis is flipped so the height stays positive, and
            // the frame is marked mirrored.
            yAxis *= -1.0;
            height = -height;
        }

        if (height <= DegenerateRatio * mapping.VAxis.Length || height <= 0.0)
        {
            return null;
        }

        // The mapping origin is slid along the normal into the plane that holds the anchor.
        var origin = mapping.Origin - normal * (mapping.Origin - anchor).Dot(normal);
        // Floor rounds toward negative infinity, so an anchor before the origin still lands in the
        // right tile; for example, −2.5 tiles gives −3.
        var columns = Math.Floor((anchor - origin).Dot(xAxis) / width);
        var rows = Math.Floor((anchor - origin).Dot(yAxis) / height);
        // Shifting by whole tiles keeps the texture pattern unchanged, while the origin becomes
        // the corner of the tile holding the anchor.
        origin += xAxis * (columns * width) + yAxis * (rows * height);

        return new TextureFrame(origin, xAxis, yAxis, normal, new TextureSize(width, height), isMirrored);
    }
}
