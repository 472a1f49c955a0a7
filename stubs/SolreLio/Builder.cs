// Working replacement for the SolreLio 3D model library, written from this project's callers; not the library itself.
using Brimeto.Technology.SolreLio.Builder.FlatBuffers;
using Brimeto.Technology.SolreLio.Components.Properties;
using Brimeto.Technology.SolreLio.Metadata;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Technology.SolreLio.Types;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Primitives;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;

namespace Brimeto.Technology.SolreLio.Types
{
    /// <summary>A row of a model table, named by its index.</summary>
    public abstract record Handle(uint Index);
}

namespace Brimeto.Technology.SolreLio.Metadata
{
    /// <summary>Key-value pairs describing the model as a whole.</summary>
    public class MetadataTableBuilder
    {
        private readonly ModelData _data;
        internal MetadataTableBuilder(ModelData data) { _data = data; }
        public void Add(string key, string value) => _data.Metadata.Add(new(key, value));
    }
}

namespace Brimeto.Technology.SolreLio.Builder
{
    public sealed record EntityHandle(uint Index) : Handle(Index);
    public sealed record GeometryDefinitionHandle(uint Index) : Handle(Index);
    public sealed record SurfaceMaterialHandle(uint Index) : Handle(Index);
    public sealed record LayerHandle(uint Index) : Handle(Index);
    public sealed record OwnerHandle(uint Index) : Handle(Index);
    public sealed record HistoryHandle(uint Index) : Handle(Index);
    public sealed record ProductHandle(uint Index) : Handle(Index);
    public sealed record PropertySetHandle(uint Index) : Handle(Index);

    public sealed record GuidIdentifier(Guid Guid);

    public enum LineStyle { Solid }
    public enum OwnerHistoryState { OH_STATE_READWRITE }
    public enum OwnerHistoryChangeAction { OH_CHANGE_ADDED }

    /// <summary>The person, organization and application that own the products (IFC owner history fields).</summary>
    public sealed record Owner(
        string PersonIdentification, string PersonFamilyName, string PersonGivenName, string PersonMiddleNames,
        string PersonPrefixTitles, string PersonSuffixTitles, string OrganizationIdentification, string OrganizationName,
        string OrganizationDescription, string ApplicationVersion, string ApplicationFullName, string ApplicationIdentifier);

    public sealed record History(OwnerHistoryState State, OwnerHistoryChangeAction ChangeAction, DateTime CreationDate, DateTime LastModificationDate);

    /// <summary>Builds a model table by table; <see cref="ModelSerializer"/> writes it as <c>.trb</c> bytes.</summary>
    public class SolreLioModelBuilder
    {
        internal readonly ModelData Data = new();

        public SolreLioModelBuilder()
        {
            EntityBuilder = new EntityTableBuilder(Data);
            GeometryBuilder = new GeometryTablesBuilder(Data);
            ProductInformationBuilder = new ProductInformationTableBuilder(Data);
            PropertiesBuilder = new PropertiesTableBuilder(Data);
            MetadataBuilder = new MetadataTableBuilder(Data);
        }

        public EntityTableBuilder EntityBuilder { get; }
        public GeometryTablesBuilder GeometryBuilder { get; }
        public ProductInformationTableBuilder ProductInformationBuilder { get; }
        public PropertiesTableBuilder PropertiesBuilder { get; }
        public MetadataTableBuilder MetadataBuilder { get; }
        /// <summary>The model built so far.</summary>
        public IModel EntityStorage => Data;
        public GeometryTablesBuilder GeometryStorage => GeometryBuilder;
    }

    public class EntityTableBuilder
    {
        private readonly ModelData _data;
        internal EntityTableBuilder(ModelData data) { _data = data; }

        public EntityHandle Add(EntityInformation entity)
        {
            _data.EntityList.Add(entity);
            return new EntityHandle((uint)_data.EntityList.Count - 1);
        }

        public void AddHierarchyNode(EntityHandle parent, EntityHandle child, HierarchyType type) =>
            _data.Nodes.Add(new HierarchyNode(parent.Index, child.Index, type));
    }

    /// <summary>The geometry sub-builders; the same objects hold what was built (the storages).</summary>
    public class GeometryTablesBuilder
    {
        internal GeometryTablesBuilder(ModelData data)
        {
            GeometryDefinitionBuilder = new GeometryDefinitionTableBuilder(data);
            GeometryInstanceBuilder = new GeometryInstanceTableBuilder(data);
            LayerBuilder = new LayerTableBuilder(data);
            SurfaceMaterialBuilder = new SurfaceMaterialTableBuilder(data);
        }

        public GeometryDefinitionTableBuilder GeometryDefinitionBuilder { get; }
        public GeometryInstanceTableBuilder GeometryInstanceBuilder { get; }
        public LayerTableBuilder LayerBuilder { get; }
        public SurfaceMaterialTableBuilder SurfaceMaterialBuilder { get; }
        public GeometryDefinitionTableBuilder GeometryDefinitionStorage => GeometryDefinitionBuilder;
        public GeometryInstanceTableBuilder GeometryInstanceStorage => GeometryInstanceBuilder;
        public LayerTableBuilder LayerStorage => LayerBuilder;
        public SurfaceMaterialTableBuilder SurfaceMaterialStorage => SurfaceMaterialBuilder;
    }

    /// <summary>Adds shapes; each gets a definition with its type, its row in the shape's table and its bounding box.</summary>
    public class GeometryDefinitionTableBuilder
    {
        private static readonly IReadOnlyCollection<object> None = [];
        private readonly ModelData _data;
        internal GeometryDefinitionTableBuilder(ModelData data) { _data = data; }

        public GeometryDefinitionHandle Add(FacetedBRep brep) => Define(GeometryType.FacetedBRep, _data.BReps, brep, brep.Points);
        public GeometryDefinitionHandle Add(FacetedBRepWithNormals brep) => Define(GeometryType.FacetedBRepWithNormals, _data.BRepsWithNormals, brep, brep.FacetedBRep.Points);
        public GeometryDefinitionHandle Add(FacetedBRepWithTexture brep) => Define(GeometryType.FacetedBRepWithTexture, _data.BRepsWithTexture, brep, brep.FacetedBRep.Points);
        public GeometryDefinitionHandle Add(GraphicsContainer container) => Define(GeometryType.Container, _data.Containers, container,
            container.Segments.SelectMany(s => new[] { s.NegativeEnd, s.PositiveEnd }).Concat(container.Arcs.SelectMany(ArcExtremes)));
        public GeometryDefinitionHandle Add(SweptDiskSolidContainer container) => Define(GeometryType.SweptDiskSolids, _data.SweptDisks, container,
            container.SweptDiskSolids.SelectMany(s => s.Wire.Edges.SelectMany(EdgePoints).SelectMany(p => Around(p, s.Radius))));

        public IReadOnlyList<FacetedBRep> FacetedBReps => _data.BReps;
        public IReadOnlyList<FacetedBRepWithNormals> FacetedBRepsWithNormal => _data.BRepsWithNormals;
        public IReadOnlyList<FacetedBRepWithTexture> FacetedBRepsWithTexture => _data.BRepsWithTexture;
        public IReadOnlyList<GraphicsContainer> GraphicsContainers => _data.Containers;
        public IReadOnlyList<SweptDiskSolidContainer> SweptDiskSolidContainers => _data.SweptDisks;
        public IReadOnlyList<GeometryDefinition> GeometryDefinitionHandles => _data.Definitions;
        // Kinds this model never holds; the exporter's statistics count them.
        public IReadOnlyCollection<object> AlignmentCurves => None;
        public IReadOnlyCollection<object> Billboards => None;
        public IReadOnlyCollection<object> BillboardTexts => None;
        public IReadOnlyCollection<object> CoordinateGeometryPoints => None;
        public IReadOnlyCollection<object> GridLineContainers => None;
        public IReadOnlyCollection<object> TextStyles => None;
        public IReadOnlyCollection<object> TexturedBillboards => None;
        public IReadOnlyCollection<object> TexturedTriangleMeshes => None;
        public IReadOnlyCollection<object> TexturedTriangleMeshes8 => None;
        public IReadOnlyCollection<object> TriangleMeshes => None;
        public IReadOnlyCollection<object> TriangleMeshes8 => None;

        private GeometryDefinitionHandle Define<T>(GeometryType type, List<T> table, T shape, IEnumerable<Vector3> points)
        {
            table.Add(shape);
            _data.Definitions.Add(new GeometryDefinition(type, (uint)table.Count - 1, BoundingBoxes.Of(points)));
            return new GeometryDefinitionHandle((uint)_data.Definitions.Count - 1);
        }

        private static IEnumerable<Vector3> EdgePoints(Edge edge) => edge switch
        {
            EdgeLineSegment3 l => [l.Segment.NegativeEnd, l.Segment.PositiveEnd],
            EdgeArc3 a => ArcExtremes(a.Arc),
            EdgePolyLineSegment3 p => p.Vertices,
            _ => [],
        };

        private static IEnumerable<Vector3> Around(Vector3 p, double r) => [p - new Vector3(r, r, r), p + new Vector3(r, r, r)];

        /// <summary>The arc's ends and the points where it reaches furthest along each axis.</summary>
        private static IEnumerable<Vector3> ArcExtremes(Arc3 arc)
        {
            var c = arc.Circle;
            Vector3 At(double t) => c.Center + c.UnitU * (c.Radius * Math.Cos(t)) + c.UnitV * (c.Radius * Math.Sin(t));
            double a = arc.StartAngle.Radians, b = a + arc.DeltaAngle.Radians;
            if (a > b) (a, b) = (b, a);
            yield return At(a);
            yield return At(b);
            foreach (var (u, v) in new[] { (c.UnitU.X, c.UnitV.X), (c.UnitU.Y, c.UnitV.Y), (c.UnitU.Z, c.UnitV.Z) })
            {
                // Along one axis the arc is u cos t + v sin t, extreme at atan2(v, u) and half a turn on.
                var t0 = Math.Atan2(v, u);
                foreach (var t in new[] { t0, t0 + Math.PI })
                {
                    var first = t + 2 * Math.PI * Math.Ceiling((a - t) / (2 * Math.PI));
                    if (first <= b) yield return At(first);
                }
            }
        }
    }

    /// <summary>Places definitions for entities; equal local placements share one row.</summary>
    public class GeometryInstanceTableBuilder
    {
        private readonly ModelData _data;
        private readonly Dictionary<AffineTransform3, uint> _placements = [];
        internal GeometryInstanceTableBuilder(ModelData data) { _data = data; }

        public void Add(EntityHandle entity, AffineTransform3 localPlacement, GeometryDefinitionHandle definition, SurfaceMaterialHandle material, LayerHandle layer)
        {
            if (!_placements.TryGetValue(localPlacement, out var placement))
            {
                _data.Placements.Add(localPlacement);
                _placements[localPlacement] = placement = (uint)_data.Placements.Count - 1;
            }

            _data.Instances.Add(new GeometryInstance((uint)_data.Instances.Count, entity.Index, definition.Index, placement, material.Index, layer.Index));
        }

        public IReadOnlyList<GeometryInstance> GeometryInstanceHandles => _data.Instances;
        public IReadOnlyList<AffineTransform3> LocalPlacementHandles => _data.Placements;
    }

    public class LayerTableBuilder
    {
        private readonly ModelData _data;
        internal LayerTableBuilder(ModelData data) { _data = data; }

        public LayerHandle Add(string name)
        {
            _data.Layers.Add(name);
            return new LayerHandle((uint)_data.Layers.Count - 1);
        }

        public IReadOnlyList<string> Layers => _data.Layers;
        /// <summary>Every layer starts visible.</summary>
        public IReadOnlyList<bool> LayersDefaultVisibilities => _data.Layers.Select(_ => true).ToList();
    }

    public class SurfaceMaterialTableBuilder
    {
        private readonly ModelData _data;
        internal SurfaceMaterialTableBuilder(ModelData data) { _data = data; }

        public SurfaceMaterialHandle Add(SurfaceMaterial material)
        {
            _data.Materials.Add(material);
            return new SurfaceMaterialHandle((uint)_data.Materials.Count - 1);
        }

        /// <summary>Stores an encoded image; the returned id is what a material's TextureId names.</summary>
        public uint AddTexture(byte[] image)
        {
            _data.Textures.Add(image);
            return (uint)_data.Textures.Count - 1;
        }

        public IReadOnlyList<SurfaceMaterial> SurfaceMaterials => _data.Materials;
        public IReadOnlyList<byte[]> Textures => _data.Textures;
    }

    /// <summary>Owners, histories and products, and which entity each product describes.</summary>
    public class ProductInformationTableBuilder
    {
        private readonly ModelData _data;
        internal ProductInformationTableBuilder(ModelData data) { _data = data; }

        public OwnerHandle AddOwner(Owner owner) { _data.Owners.Add(owner); return new OwnerHandle((uint)_data.Owners.Count - 1); }
        public HistoryHandle AddHistory(History history) { _data.Histories.Add(history); return new HistoryHandle((uint)_data.Histories.Count - 1); }

        public ProductHandle AddProduct(OwnerHandle owner, HistoryHandle history, string name, string description, string objectType)
        {
            _data.Products.Add(new Product(owner.Index, history.Index, Text(_data.Names, name), Text(_data.ObjectTypes, objectType), Text(_data.Descriptions, description)));
            return new ProductHandle((uint)_data.Products.Count - 1);
        }

        public void AddBinding(EntityHandle entity, ProductHandle product) => _data.Bindings.Add(new ProductBinding(entity.Index, product.Index));

        // Equal texts share one row of their table.
        private static uint Text(List<string> table, string text)
        {
            var i = table.IndexOf(text);
            if (i < 0) { table.Add(text); i = table.Count - 1; }
            return (uint)i;
        }
    }

    public interface IPropertySetBuilder
    {
        void AddStringValue(string name, string value);
        void AddIntValue(string name, int value);
        void AddDoubleValue(string name, double value);
        void AddBooleanValue(string name, bool value);
        void AddLengthMeasure(string name, double millimeters);
        void AddAreaMeasure(string name, double value);
        void AddVolumeMeasure(string name, double value);
        void AddAngleMeasure(string name, Angle value);
        void AddMassMeasure(string name, double value);
        /// <summary>Stores the set (once) and returns its handle.</summary>
        PropertySetHandle Build();
    }

    public class PropertiesTableBuilder
    {
        private readonly ModelData _data;
        internal PropertiesTableBuilder(ModelData data) { _data = data; }

        public IPropertySetBuilder CreatePropertySetBuilder(string name) => new PropertySetBuilder(_data, name);

        public void Bind(PropertySetHandle set, IEnumerable<EntityHandle> entities) =>
            _data.PropertySetBindings.AddRange(entities.Select(e => new PropertySetBinding(set.Index, e.Index)));

        private sealed class PropertySetBuilder(ModelData data, string name) : IPropertySetBuilder
        {
            private readonly List<Property> _properties = [];
            private PropertySetHandle _built;

            public void AddStringValue(string n, string v) => _properties.Add(new PropertyStringValue(n, v));
            public void AddIntValue(string n, int v) => _properties.Add(new PropertyIntValue(n, v));
            public void AddDoubleValue(string n, double v) => _properties.Add(new PropertyDoubleValue(n, v));
            public void AddBooleanValue(string n, bool v) => _properties.Add(new PropertyBooleanValue(n, v));
            public void AddLengthMeasure(string n, double v) => _properties.Add(new PropertyLengthMeasure(n, v));
            public void AddAreaMeasure(string n, double v) => _properties.Add(new PropertyAreaMeasure(n, v));
            public void AddVolumeMeasure(string n, double v) => _properties.Add(new PropertyVolumeMeasure(n, v));
            public void AddAngleMeasure(string n, Angle v) => _properties.Add(new PropertyAngleMeasure(n, v));
            public void AddMassMeasure(string n, double v) => _properties.Add(new PropertyMassMeasure(n, v));

            public PropertySetHandle Build()
            {
                if (_built != null) return _built;
                data.PropertySets.Add(new StoredPropertySet(name, _properties));
                return _built = new PropertySetHandle((uint)data.PropertySets.Count - 1);
            }
        }
    }

    /// <summary>Writes what a builder holds as <c>.trb</c> bytes, which <see cref="Model.TryParse"/> reads back.</summary>
    public class ModelSerializer
    {
        private readonly SolreLioModelBuilder _builder;
        public ModelSerializer(SolreLioModelBuilder builder) { _builder = builder; }
        public byte[] Serialize() => TrbFormat.Write(_builder.Data);
    }
}
