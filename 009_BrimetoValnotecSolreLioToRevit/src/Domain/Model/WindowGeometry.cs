/*
 * Holds a window's placement, type, layer, bounds, scale and single segment as an IGeometry
 * record.
 */
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
/// <summary>
/// Material stays null unless a caller passes one.
/// </summary>
public record WindowGeometry(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    Segment Segment,
    Material Material = null) : IGeometry
{
}
