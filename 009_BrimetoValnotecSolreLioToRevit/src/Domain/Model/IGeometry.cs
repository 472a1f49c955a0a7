/*
 * Contract for each geometry item held in an entity's Geometries list, exposing its placement,
 * type, material, layer, bounds and scale.
 */
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public interface IGeometry
{
  AffineTransform3 LocalPlacement { get; }

  GeometryType GeometryType { get; }

  Material Material { get; }

  string Layer { get; }

  AxisAlignedBox3 BoundingBox { get; }

  double ScaleFactor { get; }
}
