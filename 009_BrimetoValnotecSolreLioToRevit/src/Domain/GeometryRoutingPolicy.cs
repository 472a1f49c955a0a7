using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// Pure decisions that route ValnoTec geometry onto the mesh family path.
  /// Kept free of Revit dependencies so the routing rules are unit-testable.
  /// </summary>
  public static class GeometryRoutingPolicy
  {
    /// <summary>
    /// The lookup ignores case, so "IfcFurniture" matches too.
    /// </summary>
    private static readonly HashSet<string> FurnitureIfcClasses = new(StringComparer.OrdinalIgnoreCase)
    {
      "IFCFURNITURE",
      "IFCFURNISHINGELEMENT",
      "IFCSYSTEMFURNITUREELEMENT"
    };

    /// <summary>IFC class of the generic building element proxy fallback.</summary>
    public const string ProxyIfcClass = "IFCBUILDINGELEMENTPROXY";

    /// <summary>
    /// Largest B-Rep (by face count) whose texture is still placed exactly face by face.
    /// </summary>
    public const int MaxExactlyTexturedFaces = 200;

    /// <summary>
    /// Null or blank class names are never furniture, which also keeps null out of the set lookup.
    /// </summary>
    public static bool IsFurnitureIfcClass(string ifcClassName) =>
      !string.IsNullOrWhiteSpace(ifcClassName) && FurnitureIfcClasses.Contains(ifcClassName);

    /// <summary>
    /// Default import mode for an element's own geometry: furniture and proxies mesh with smooth
    /// edges; everything else stays Freeform.
    /// </summary>
    public static GeometryImportMode DefaultImportModeFor(string ifcClassName)
    {
      // The proxy fallback is meshed the same way as furniture, because its geometry has no better
      // known type.
      if (IsFurnitureIfcClass(ifcClassName) || string.Equals(ifcClassName, ProxyIfcClass, StringComparison.OrdinalIgnoreCase))
      {
        return GeometryImportMode.SmoothEdges;
      }

      return GeometryImportMode.Freeform;
    }

    /// <summary>
    /// IFC class of the family a mixed-geometry element exports as: its own class unless that is
    /// empty or the proxy fallback, otherwise the most frequent furniture class among its geometry
    /// objects (first wins on ties) when furniture classes are the majority, or the own class.
    /// </summary>
    public static string FamilyIfcClassFor(string ownIfcClass, IReadOnlyList<string> geometryIfcClasses)
    {
      // A real class of the element itself always wins, and the geometry classes are then not
      // looked at.
      if (!string.IsNullOrWhiteSpace(ownIfcClass)
        && !string.Equals(ownIfcClass, ProxyIfcClass, StringComparison.OrdinalIgnoreCase))
      {
        return ownIfcClass;
      }

      var furnitureClasses = geometryIfcClasses.Where(IsFurnitureIfcClass).ToList();
      // Furniture needs a strict majority: 2 furniture out of 4 gives 4 > 4, which is false, while
      // 3 out of 5 gives 6 > 5, which is true.
      if (furnitureClasses.Count * 2 > geometryIfcClasses.Count)
      {
        // OrderByDescending is a stable sort, so on equal counts the class seen first wins.
        // First() cannot fail here, because the majority test ensures at least one furniture
        // entry.
        return furnitureClasses
          .GroupBy(ifcClass => ifcClass, StringComparer.OrdinalIgnoreCase)
          .OrderByDescending(group => group.Count())
          .First()
          .First();
      }

      // A null own class becomes an empty string, so callers never get null back.
      return ownIfcClass ?? string.Empty;
    }

    /// <summary>
    /// Geometry kinds the mesh converter can create: faceted B-Rep (with or without texture),
    /// swept disks and graphics containers.
    /// </summary>
    public static bool IsMeshableGeometry(IGeometry geometry) =>
      geometry is FacetedBRep
        || geometry is FacetedBRepWithTexture
        || geometry is SweptDisk
        || geometry is GraphicsContainer;

    /// <summary>
    /// True for B-Rep that carries texture mappings.
    /// </summary>
    public static bool IsTexturedBRep(IGeometry geometry) =>
      geometry is FacetedBRepWithTexture brep && brep.HasTextureMapping;

    /// <summary>
    /// True when a textured B-Rep is small enough for exact face-by-face texture placement.
    /// </summary>
    public static bool PlacesTextureExactly(int faceCount) => faceCount <= MaxExactlyTexturedFaces;

    /// <summary>
    /// Returns the geometry with all face textures removed. Geometry without texture mappings is
    /// returned unchanged.
    /// </summary>
    public static IGeometry WithoutTextureMappings(IGeometry geometry)
    {
      // Untextured geometry is returned as the same instance, so reference equality can tell
      // whether anything changed.
      if (geometry is not FacetedBRepWithTexture brep || !brep.HasTextureMapping)
      {
        return geometry;
      }

      // Non-destructive copies made with record "with"; the faces of the original B-Rep keep their
      // textures.
      IGeometry rewritten = brep with { Faces = brep.Faces.Select(face => face with { Texture = null }).ToList() };
      return rewritten;
    }

    /// <summary>
    /// Geometry placed on a mesh loses its texture mappings, except for the
    /// IFCBUILDINGELEMENTPROXY fallback, which is returned unchanged.
    /// </summary>
    public static IGeometry ForMeshPlacement(IGeometry geometry, string ifcClassName)
    {
      // Every class except the proxy loses textures, and that includes a null or empty class name.
      if (!string.Equals(ifcClassName, ProxyIfcClass, StringComparison.OrdinalIgnoreCase))
      {
        return WithoutTextureMappings(geometry);
      }

      return geometry;
    }

    /// <summary>
    /// Returns the entity with texture mappings stripped from its own geometry.
    /// </summary>
    public static Entity WithoutTextureMappings(Entity entity)
    {
      // When no piece is textured, the same entity instance is returned with no copy.
      if (!entity.Geometries.Any(IsTexturedBRep))
      {
        return entity;
      }

      return entity with { Geometries = entity.Geometries.Select(WithoutTextureMappings).ToList() };
    }

    /// <summary>
    /// True when the element's own geometry is non-empty and every piece is meshable
    /// (see <see cref="IsMeshableGeometry"/>).
    /// </summary>
    public static bool HasMeshableOwnGeometry(Entity entity) =>
      entity.Geometries.Count > 0 && entity.Geometries.All(IsMeshableGeometry);

    /// <summary>
    /// True when an element has no direct geometry of its own but a child is mesh-routed
    /// (directly, or transitively through another geometry-less child).
    /// </summary>
    public static bool HasMeshableDescendant(Entity entity, Func<Entity, bool> isMeshRouted) =>
      entity.Geometries.Count == 0
      && entity.Children.Count > 0
      && entity.Children.OfType<Entity>().Any(c => isMeshRouted(c) || HasMeshableDescendant(c, isMeshRouted));
  }
}
