// Working replacement for the SolreLio 3D model library, written from this project's callers; not the library itself.
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Technology.SolreLio.Collections
{
    /// <summary>The entity section of a model.</summary>
    public class ModelEntities
    {
        internal ModelEntities(IReadOnlyList<EntityInformation> entities, IReadOnlyList<HierarchyNode> nodes) { EntityInformations = entities; HierarchyNodes = nodes; }
        public IReadOnlyList<EntityInformation> EntityInformations { get; }
        public IReadOnlyList<HierarchyNode> HierarchyNodes { get; }
        public int Count => EntityInformations.Count;
    }
}

namespace Brimeto.Technology.SolreLio.Geometry
{
    /// <summary>The geometry section of a model.</summary>
    public class ModelGeometry
    {
        private readonly ModelData _data;
        internal ModelGeometry(ModelData data) { _data = data; }

        public SurfaceMaterialTable SurfaceMaterials => new(_data.Materials, _data.Textures);
        public IReadOnlyList<GeometryInstance> Instances => _data.Instances;
        public IReadOnlyList<AffineTransform3> LocalPlacements => _data.Placements;
        public IReadOnlyList<GeometryDefinition> Definitions => _data.Definitions;
        public IReadOnlyList<FacetedBRep> FacetedBReps => _data.BReps;
        public IReadOnlyList<FacetedBRepWithNormals> FacetedBRepsWithNormal => _data.BRepsWithNormals;
        public IReadOnlyList<FacetedBRepWithTexture> FacetedBRepsWithTexture => _data.BRepsWithTexture;
        public IReadOnlyList<GraphicsContainer> GraphicsContainers => _data.Containers;
        public IReadOnlyList<SweptDiskSolidContainer> SweptDiskSolidContainers => _data.SweptDisks;
        public IReadOnlyList<string> Layers => _data.Layers;
    }

    /// <summary>Surface materials and the raw texture images their TextureId addresses.</summary>
    public class SurfaceMaterialTable
    {
        internal SurfaceMaterialTable(IReadOnlyList<SurfaceMaterial> materials, IReadOnlyList<byte[]> textures) { Materials = materials; RawTextures = textures; }
        public IReadOnlyList<SurfaceMaterial> Materials { get; }
        public IReadOnlyList<byte[]> RawTextures { get; }
    }
}

namespace Brimeto.Technology.SolreLio.Components.Properties
{
    /// <summary>The property section of a model: product information and property sets.</summary>
    public class ModelProperties
    {
        private readonly ModelData _data;
        internal ModelProperties(ModelData data) { _data = data; }

        public IProductInformation ProductInformation => new ProductInformation(_data);
        public IReadOnlyList<StoredPropertySet> PropertySets => _data.PropertySets;
        public IReadOnlyList<PropertySetBinding> PropertySetBindings => _data.PropertySetBindings;
    }

    public sealed record Product(uint OwnerId, uint HistoryId, uint NameId, uint ObjectTypeId, uint DescriptionId);

    public sealed record ProductBinding(uint EntityId, uint ProductInformationId);

    public sealed record PropertySetBinding(uint PropertySetId, uint EntityId);

    /// <summary>A named list of properties.</summary>
    public sealed class StoredPropertySet : IPropertySet
    {
        public StoredPropertySet(string name, IEnumerable<Property> properties) { Name = name; Properties = [.. properties]; }
        public string Name { get; }
        public IReadOnlyList<Property> Properties { get; }
        IEnumerable<Property> IPropertySet.Properties => Properties;
    }

    internal sealed class ProductInformation : IProductInformation
    {
        private readonly ModelData _data;
        public ProductInformation(ModelData data) { _data = data; }
        public IEnumerable<ProductBinding> Bindings => _data.Bindings;
        public IReadOnlyList<Product> Products => _data.Products;
        public IReadOnlyList<Owner> Owners => _data.Owners;
        public IReadOnlyList<History> History => _data.Histories;
        public IReadOnlyList<string> Names => _data.Names;
        public IReadOnlyList<string> ObjectTypes => _data.ObjectTypes;
        public IReadOnlyList<string> Descriptions => _data.Descriptions;
    }
}
