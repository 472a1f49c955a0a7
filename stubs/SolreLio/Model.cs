// Working replacement for the SolreLio 3D model library, written from this project's callers; not the library itself.
using System.Drawing;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Builder.FlatBuffers;
using Brimeto.Technology.SolreLio.Collections;
using Brimeto.Technology.SolreLio.Components.Properties;
using Brimeto.Technology.SolreLio.Geometry;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;

namespace Brimeto.Technology.SolreLio
{
    /// <summary>A model read from a <c>.trb</c> file or being built: flat tables linked by index.</summary>
    public interface IModel
    {
        ModelEntities Entities { get; }
        ModelGeometry Geometry { get; }
        ModelProperties Properties { get; }
    }

    /// <summary>Reads <c>.trb</c> bytes.</summary>
    public static class Model
    {
        /// <summary>False, with a null model, for bytes that are not a readable <c>.trb</c> model.</summary>
        public static bool TryParse(byte[] bytes, out IModel model)
        {
            model = TrbFormat.TryRead(bytes);
            return model != null;
        }
    }

    /// <summary>An entity: its identity, IFC class name and world placement. Its id is its index.</summary>
    public class EntityInformation
    {
        public EntityInformation(GuidIdentifier identifier, string className, AffineTransform3 globalPlacement)
        {
            Identifier = identifier; ClassName = className; GlobalPlacement = globalPlacement;
        }

        public GuidIdentifier Identifier { get; }
        public string ClassName { get; }
        public AffineTransform3 GlobalPlacement { get; }
    }

    public enum HierarchyType { Spatial, Aggregation, PartOf, Controls, AssociatedToProduct, ProductHasPort, Structural }

    /// <summary>A parent-child link between two entities.</summary>
    public class HierarchyNode
    {
        public HierarchyNode(uint parentId, uint childId, HierarchyType type) { ParentId = parentId; ChildId = childId; Type = type; }
        public uint ParentId { get; }
        public uint ChildId { get; }
        public HierarchyType Type { get; }
    }

    /// <summary>The table a definition's index addresses.</summary>
    public enum GeometryType
    {
        FacetedBRep, FacetedBRepWithNormals, FacetedBRepWithTexture, Container, SweptDiskSolids,
        BRep = FacetedBRep, BRepNormals = FacetedBRepWithNormals, BRepTextured = FacetedBRepWithTexture,
    }

    /// <summary>A shape in local coordinates: <see cref="Index"/> into the table that <see cref="Type"/> names.</summary>
    public class GeometryDefinition
    {
        public GeometryDefinition(GeometryType type, uint index, AxisAlignedBox3 boundingBox) { Type = type; Index = index; BoundingBox = boundingBox; }
        public GeometryType Type { get; }
        public uint Index { get; }
        public AxisAlignedBox3 BoundingBox { get; }
    }

    /// <summary>A use of a definition by an entity, with its local placement, material and layer.</summary>
    public class GeometryInstance
    {
        public GeometryInstance(uint index, uint entityId, uint definitionId, uint localPlacementId, uint surfaceMaterialId, uint layerId)
        {
            Index = index; EntityId = entityId; DefinitionId = definitionId; LocalPlacementId = localPlacementId;
            SurfaceMaterialId = surfaceMaterialId; LayerId = layerId;
        }

        public uint Index { get; }
        public uint EntityId { get; }
        public uint DefinitionId { get; }
        public uint LocalPlacementId { get; }
        public uint SurfaceMaterialId { get; }
        public uint LayerId { get; }
    }

    /// <summary>Line work: straight segments and arcs.</summary>
    public class GraphicsContainer
    {
        public GraphicsContainer(List<Segment3> segments, List<Arc3> arcs) { Segments = segments ?? []; Arcs = arcs ?? []; }
        public List<Segment3> Segments { get; }
        public List<Arc3> Arcs { get; }
    }

    public class SweptDiskSolidContainer
    {
        public SweptDiskSolidContainer(IEnumerable<SweptDiskSolid> sweptDiskSolids) { SweptDiskSolids = [.. sweptDiskSolids]; }
        public List<SweptDiskSolid> SweptDiskSolids { get; }
    }

    /// <summary>Which faces of a surface are seen. The two spellings of a value are the same value.</summary>
    public enum Sidedness
    {
        SINGLE_SIDED, DOUBLE_SIDED, SINGLE_SIDED_REVERSED,
        SingleSided = SINGLE_SIDED, DoubleSided = DOUBLE_SIDED,
    }

    /// <summary>A surface material; <see cref="TextureId"/> is uint.MaxValue when it has no texture.</summary>
    public class SurfaceMaterial
    {
        public SurfaceMaterial(Color color, uint textureId, Sidedness sidedness, LineStyle lineStyle, float metallic, float roughness, string name = "")
        {
            Color = color; TextureId = textureId; Sidedness = sidedness; LineStyle = lineStyle; Metallic = metallic; Roughness = roughness; Name = name;
        }

        public string Name { get; }
        public Color Color { get; }
        public uint TextureId { get; }
        public Sidedness Sidedness { get; }
        public LineStyle LineStyle { get; }
        public double Metallic { get; }
        public double Roughness { get; }
    }

    /// <summary>Products (name, type, description, owner, history) bound to entities; all ids index the lists.</summary>
    public interface IProductInformation
    {
        IEnumerable<ProductBinding> Bindings { get; }
        IReadOnlyList<Product> Products { get; }
        IReadOnlyList<Owner> Owners { get; }
        IReadOnlyList<History> History { get; }
        IReadOnlyList<string> Names { get; }
        IReadOnlyList<string> ObjectTypes { get; }
        IReadOnlyList<string> Descriptions { get; }
    }

    /// <summary>All tables of one model; the builder fills it, the serializer writes it and the reader refills it.</summary>
    internal sealed class ModelData : IModel
    {
        public readonly List<KeyValuePair<string, string>> Metadata = [];
        public readonly List<EntityInformation> EntityList = [];
        public readonly List<HierarchyNode> Nodes = [];
        public readonly List<string> Layers = [];
        public readonly List<byte[]> Textures = [];
        public readonly List<SurfaceMaterial> Materials = [];
        public readonly List<AffineTransform3> Placements = [];
        public readonly List<FacetedBRep> BReps = [];
        public readonly List<FacetedBRepWithNormals> BRepsWithNormals = [];
        public readonly List<FacetedBRepWithTexture> BRepsWithTexture = [];
        public readonly List<GraphicsContainer> Containers = [];
        public readonly List<SweptDiskSolidContainer> SweptDisks = [];
        public readonly List<GeometryDefinition> Definitions = [];
        public readonly List<GeometryInstance> Instances = [];
        public readonly List<Owner> Owners = [];
        public readonly List<History> Histories = [];
        public readonly List<string> Names = [], ObjectTypes = [], Descriptions = [];
        public readonly List<Product> Products = [];
        public readonly List<ProductBinding> Bindings = [];
        public readonly List<StoredPropertySet> PropertySets = [];
        public readonly List<PropertySetBinding> PropertySetBindings = [];

        public ModelEntities Entities => new(EntityList, Nodes);
        public ModelGeometry Geometry => new(this);
        public ModelProperties Properties => new(this);

        /// <summary>The number of rows of the table that <paramref name="type"/> names.</summary>
        public int CountOf(GeometryType type) => type switch
        {
            GeometryType.FacetedBRep => BReps.Count,
            GeometryType.FacetedBRepWithNormals => BRepsWithNormals.Count,
            GeometryType.FacetedBRepWithTexture => BRepsWithTexture.Count,
            GeometryType.Container => Containers.Count,
            GeometryType.SweptDiskSolids => SweptDisks.Count,
            _ => 0,
        };
    }
}
