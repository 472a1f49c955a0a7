using Tekla.Common.Geometry;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
/// <summary>
/// Floor/Slab geometry record.
/// </summary>
public record FloorGeometry(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    List<FloorSegment> FloorSegments,
    Material Material = null) : IGeometry
{
}
