/*
 * Positional record that models a window as an IElement, with one CombinedBoundingBox next to a
 * list of WindowGeometry items.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// The last four parameters are optional: EntityInformation, RevitCategoryOverride and
    /// RoofOpeningHost default to null, and SillHeight to its type's default.
    /// </summary>
    public record WindowElement(int Id, string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement,
        Dictionary<string, IPropertySet> Properties, List<IElement> Children, AxisAlignedBox3 CombinedBoundingBox, List<WindowGeometry> Geometries,
        EntityProductInformation EntityInformation = null, long? RevitCategoryOverride = null, SillHeightReading SillHeight = default, string RoofOpeningHost = null) : IElement;
}
