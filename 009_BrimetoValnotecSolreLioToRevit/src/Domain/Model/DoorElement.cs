using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// Represents an element that can be inserted as a door, with geometry export support into SolreLio.
    /// </summary>
    public record DoorElement(
        int Id,
        string Name,
        string IfcClassName,
        string? ObjectType,
        AffineTransform3 GlobalPlacement,
        Dictionary<string, IPropertySet> Properties,
        List<IElement> Children,
        AxisAlignedBox3 CombinedBoundingBox,
        List<DoorGeometry> Geometries,
        EntityProductInformation? EntityInformation = null,
        long? RevitCategoryOverride = null
    ) : IElement;
}
