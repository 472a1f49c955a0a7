using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents lightweight vector geometry made of line segments and arcs.
/// </summary>
public record GraphicsContainer(
    AffineTransform3 LocalPlacement,
    GeometryType GeometryType,
    Material Material,
    string Layer,
    AxisAlignedBox3 BoundingBox,
    double ScaleFactor,
    List<Segment3> Lines,
    List<Arc3> Arcs) : IGeometry;
