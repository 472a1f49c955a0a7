using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents wall geometry composed of one or more wall segments.
/// </summary>
public record WallGeometry(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    Material Material,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    List<WallSegment> WallSegments,
    bool IsSeparateLayer = false,
    bool IsSingleFace = false,
    List<Vector3>? SingleFaceOuterBoundary = null) : IGeometry
{
    /// <summary>
    /// Declared outside the positional parameters, so it is set only by an initializer or
    /// with-expression and is not deconstructed, yet record equality still compares it.
    /// </summary>
    public string? UnsupportedSlant { get; init; }
};
