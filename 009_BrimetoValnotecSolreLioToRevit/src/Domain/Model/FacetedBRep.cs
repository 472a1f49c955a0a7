using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// Represents a faceted boundary representation (BRep) of a solid geometry.
    /// Consists of multiple faces that together form a closed solid shape.
    /// </summary>
    /// <param name="LocalPlacement">Local coordinate system placement.</param>
    /// <param name="GeometryType">Type of geometry representation.</param>
    /// <param name="Material">Material assigned to the solid.</param>
    /// <param name="Layer">Layer name from ValnoTec.</param>
    /// <param name="BoundingBox">Axis-aligned bounding box containing the solid.</param>
    /// <param name="ScaleFactor">Scale factor applied to the geometry.</param>
    /// <param name="Faces">Collection of faces forming the solid boundary.</param>
    public record FacetedBRep(
        AffineTransform3 LocalPlacement,
        GeometryType GeometryType,
        Material Material,
        string Layer,
        AxisAlignedBox3 BoundingBox,
        double ScaleFactor,
        List<Face> Faces) : IGeometry;
}
