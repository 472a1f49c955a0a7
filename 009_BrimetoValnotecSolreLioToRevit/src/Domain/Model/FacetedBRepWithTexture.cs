using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// A faceted BRep whose faces preserve ValnoTec's per-face texture mapping.
    /// Unlike <see cref="FacetedBRep"/>, it is meant for geometry that carries textures.
    /// </summary>
    public record FacetedBRepWithTexture(
        AffineTransform3 LocalPlacement,
        GeometryType GeometryType,
        Material Material,
        string Layer,
        AxisAlignedBox3 BoundingBox,
        double ScaleFactor,
        List<Face> Faces) : IGeometry
    {
        /// <summary>True when at least one face carries a non-null texture.</summary>
        public bool HasTextureMapping => Faces.Any(face => face.Texture != null);
    }
}
