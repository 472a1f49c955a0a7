using System;
using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// Represents a ValnoTec entity as an IFC entity that can be uploaded as SolreLio.
    /// </summary>
    /// <param name="Id">The unique record number for this entity.</param>
    /// <param name="Name">The name of this entity.</param>
    /// <param name="IfcClassName">The IFC entity name as a string, as defined by: http://www.buildingsmart-tech.org/ifc/IFC2x3/TC1/html/hierarchy.htm </param>
    /// <param name="ObjectType">The IFC ObjectType.</param>
    public record Entity(
        int Id,
        string Name,
        string IfcClassName,
        string? ObjectType,
        AffineTransform3 GlobalPlacement,
        Dictionary<string, IPropertySet> Properties,
        List<IElement> Children,
        List<IGeometry> Geometries,
        EntityProductInformation? EntityInformation = null
    ) : IElement
    {
        /// <summary>
        /// Set when the entity's geometry came from a fallback path instead of the normal export;
        /// defaults to false so ordinary entities need not set it.
        /// </summary>
        public bool GeometryFallback { get; init; } = false;

        /// <summary>
        /// Null when no geometry was lost; otherwise holds the counts and warnings gathered for
        /// this entity.
        /// </summary>
        public DeferredGeometryLoss? DeferredLoss { get; init; } = null;
    }

    /// <summary>
    /// Mutable so counts can be added to while processing continues; Warnings is get-only, so
    /// entries are appended rather than the list replaced.
    /// </summary>
    public sealed class DeferredGeometryLoss
    {
        public int RemovedFaces { get; set; }
        public int FilledOpenings { get; set; }
        public List<string> Warnings { get; } = new();
    }

    public record EntityProductInformation(string Name, string ObjectType, string Description, DateTime CreationDate, DateTime LastModifiedDate, string ApplicationName, string OrganizationName, string PersonName);

    public readonly record struct FamilySymbolRef
    {
        public long Id { get; }
        /// <summary>
        /// Internal constructor, so only this assembly can create a reference from a raw id.
        /// </summary>
        internal FamilySymbolRef(long id) => Id = id;
    }
}
