namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;

using Brimeto.Technology.SolreLio;

using Model;

using System.Collections.Generic;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Primitives;
using Tekla.Common.Geometry.Shapes;
using System.Linq;

/// <summary>
/// Thin wrappers over the model's geometry, entity and property tables; each list method copies the
/// sequence with ToList, so callers may index or mutate the result without touching the model.
/// </summary>
internal static class IModelExtensions
{
    /// <summary>
    /// Retrieves all surface materials associated with the specified model.
    /// </summary>
    /// <param name="model"></param>
    public static List<SurfaceMaterial> GetSurfaceMaterials(this IModel model)
        => model.Geometry.SurfaceMaterials.Materials.ToList();

    /// <summary>
    /// Retrieves the raw texture of type <see cref="byte[]"/>.
    /// </summary>
    /// <param name="model"></param>
    public static List<byte[]> GetRawTextures(this IModel model) =>
        model.Geometry.SurfaceMaterials.RawTextures.ToList();

    /// <summary>
    /// Retrieves all geometry instances from the <see cref="IModel"/> object.
    /// </summary>
    /// <param name="model"></param>
    public static List<GeometryInstance> GetGeometryInstances(this IModel model) =>
        model.Geometry.Instances.ToList();

    /// <summary>
    /// Gets all local space transformations for <see cref="GeometryInstance"/> objects.
    /// </summary>
    /// <param name="model"></param>
    public static List<AffineTransform3> GetLocalPlacements(this IModel model) =>
        model.Geometry.LocalPlacements.ToList();

    /// <summary>
    /// Gets the defined geometry meshes.
    /// </summary>
    /// <param name="model"></param>
    public static List<GeometryDefinition> GetGeometryDefinitions(this IModel model) =>
        model.Geometry.Definitions.ToList();

    /// <summary>
    /// Retrieves the product information of the model.
    /// </summary>
    /// <param name="model"></param>
    public static IProductInformation GetProductInformation(this IModel model) =>
        model.Properties.ProductInformation;

    /// <summary>
    /// Retrieves the entities contained within the specified <see cref="IModel"/>.
    /// </summary>
    /// <param name="model"></param>
    public static List<EntityInformation> GetEntities(this IModel model) =>
        model.Entities.EntityInformations.ToList();

    /// <summary>
    /// Represents faceted boundary representation of a solid.
    /// A facet is a flat surface, typically a triangle or planar convex polygon.
    /// </summary>
    /// <param name="model"></param>
    public static List<FacetedBRep> GetBReps(this IModel model)
        => model.Geometry.FacetedBReps.ToList();

    /// <summary>
    /// Represents faceted boundary representation in a solid with texture information.
    /// A facet is a flat surface, typically a triangle or planar convex polygon.
    /// </summary>
    /// <param name="model"></param>
    public static List<FacetedBRepWithTexture> GetBRepsWithTexture(this IModel model)
        => model.Geometry.FacetedBRepsWithTexture.ToList();

    /// <summary>
    /// Represents faceted boundary representation in a solid where each facet has an associated normal.
    /// A facet is a flat surface, typically a triangle or planar convex polygon.
    /// The normals are intended to be used during rendering.
    /// </summary>
    /// <param name="model"></param>
    public static List<FacetedBRepWithNormals> GetBRepsWithNormals(this IModel model)
        => model.Geometry.FacetedBRepsWithNormal.ToList();

    /// <summary>
    /// Gets the graphics containers from the specified model. 
    /// </summary>
    /// <param name="model"></param>
    public static List<GraphicsContainer> GetGraphicsContainers(this IModel model) =>
        model.Geometry.GraphicsContainers.ToList();

    /// <summary>
    /// Gets the swept disk containers from the specified model. 
    /// </summary>
    /// <param name="model"></param>
    public static List<SweptDiskSolidContainer> GetSweptDiskSolidContainers(this IModel model) =>
        model.Geometry.SweptDiskSolidContainers.ToList();

    /// <summary>
    /// Gets the layer names from the specified model.
    /// </summary>
    /// <param name="model"></param>
    public static List<string>? GetLayerNames(this IModel model) =>
        model.Geometry.Layers.ToList();

    /// <summary>
    /// Retrieves all hierarchy nodes from the specified model.
    /// </summary>
    /// <param name="model"></param>
    public static List<HierarchyNode> GetGroupInfo(this IModel model) =>
        model.Entities.HierarchyNodes.ToList();

    /// <summary>
    /// Returns the number of faces in the faceted geometry behind an instance, or 0 when the
    /// definition is of any other geometry type.
    /// </summary>
    public static int GetFaceCount(
        this SolreLioModel model,
        GeometryInstance instance
    )
    {
        // The definition's Type picks which B-rep table Index refers to, so Index is only
        // meaningful together with Type.
        var geometryDef = model.GetGeometryDefinition(instance);

        // Index is cast from an unsigned value to int; a stored index above int.MaxValue would
        // turn negative and the lookup would throw instead of counting.
        var farceCount = geometryDef.Type switch
        {
            GeometryType.FacetedBRep => model.BReps[(int)geometryDef.Index].Faces.Count,
            GeometryType.FacetedBRepWithNormals => model.BRepsWithNormals[(int)geometryDef.Index].FacetedBRep.Faces.Count,
            GeometryType.FacetedBRepWithTexture => model.BRepsWithTexture[(int)geometryDef.Index].FacetedBRep.Faces.Count,
            _ => 0
        };
        // Swept disks, graphics containers and other non-faceted types count as zero faces rather
        // than failing.
        return farceCount;
    }
}
