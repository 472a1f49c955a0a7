/*
 * Models a ceiling as a positional record that implements IElement and pairs its placement and
 * property sets with ceiling-specific geometries.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Record equality compares the dictionary and lists by reference, not by their contents.
/// </summary>
public record Ceiling(
    int Id, string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement,
    Dictionary<string, IPropertySet> Properties, List<IElement> Children, List<CeilingGeometry> Geometries,
    EntityProductInformation? EntityInformation = default) : IElement;
