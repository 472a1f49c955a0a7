/*
 * Positional record that models a roof as an IElement, with its placement, property sets, child
 * elements, roof geometry and a fallback Entity.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// EntityInformation is optional and defaults to null.
    /// </summary>
    public record Roof(int Id, string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement, Dictionary<string, IPropertySet> Properties, List<IElement> Children,
        RoofGeometry Geometry, Entity Fallback, EntityProductInformation EntityInformation = null) : IElement;
}
