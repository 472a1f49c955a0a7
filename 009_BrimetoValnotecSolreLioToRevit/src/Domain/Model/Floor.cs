/*
 * Models a floor as a positional record that implements IElement, whose Children list lets other
 * elements nest beneath it.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// EntityInformation may be omitted, and is then null.
/// </summary>
public record Floor(int Id, string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement,
    Dictionary<string, IPropertySet> Properties, List<IElement> Children, List<FloorGeometry> Geometries,
    EntityProductInformation? EntityInformation = default) : IElement;
