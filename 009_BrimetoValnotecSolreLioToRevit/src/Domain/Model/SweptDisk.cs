using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents geometry composed of one or more swept disk solids.
/// </summary>
public record SweptDisk(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    Material Material,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    List<SweptDiskSolid> SweptDisks) : IGeometry;
