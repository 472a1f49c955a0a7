using Tekla.Common.Geometry;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
/// <summary>
/// Ceiling geometry record.
/// </summary>
public record CeilingGeometry(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    List<FloorSegment> CeilingSegments,  // Reuses FloorSegment
    Material Material = null,
    int MergedPlates = 0) : IGeometry
{
}
