/*
 * Models a curtain wall as a positional record that implements IElement and carries curtain-wall
 * geometries.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Unlike the ceiling and floor records, it also takes an optional Fallback entity, which is null
/// when omitted.
/// </summary>
public record CurtainWall(
    int Id, string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement,
    Dictionary<string, IPropertySet> Properties, List<IElement> Children, List<CurtainWallGeometry> Geometries,
    EntityProductInformation? EntityInformation = default, Entity? Fallback = null) : IElement;
