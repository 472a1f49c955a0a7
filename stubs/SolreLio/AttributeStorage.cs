// Working replacement for the SolreLio 3D model library, written from this project's callers; not the library itself.
using Tekla.Common.Geometry;

namespace Brimeto.Technology.SolreLio.Tools.AttributeStorage
{
    /// <summary>Looks up the property sets bound to each entity of a model.</summary>
    public class AttributeStorageSolreLio
    {
        private readonly IModel _model;
        private Dictionary<uint, List<IPropertySet>> _byEntity;

        public AttributeStorageSolreLio(IModel model) { _model = model; }

        public void Initialize()
        {
            var sets = _model.Properties.PropertySets;
            _byEntity = _model.Properties.PropertySetBindings
                .GroupBy(b => b.EntityId)
                .ToDictionary(g => g.Key, g => g.Select(b => (IPropertySet)sets[(int)b.PropertySetId]).ToList());
        }

        /// <summary>The sets bound to the entity, in binding order; empty when it has none.</summary>
        public IList<IPropertySet> GetPropertySets(uint entityId)
        {
            if (_byEntity == null) Initialize();
            return _byEntity.TryGetValue(entityId, out var sets) ? sets : [];
        }
    }

    public interface IPropertySet
    {
        string Name { get; }
        IEnumerable<Property> Properties { get; }
    }

    /// <summary>A named value; the subclass says its kind.</summary>
    public abstract class Property
    {
        protected Property(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class PropertyStringValue(string name, string value) : Property(name) { public string StringValue { get; } = value; }
    public sealed class PropertyIntValue(string name, int value) : Property(name) { public int IntValue { get; } = value; }
    public sealed class PropertyDoubleValue(string name, double value) : Property(name) { public double DoubleValue { get; } = value; }
    public sealed class PropertyBooleanValue(string name, bool value) : Property(name) { public bool BooleanValue { get; } = value; }
    /// <summary>A length, written in millimetres.</summary>
    public sealed class PropertyLengthMeasure(string name, double? millimeters) : Property(name) { public double? LengthAsMillimeters { get; } = millimeters; }
    public sealed class PropertyAreaMeasure(string name, double value) : Property(name) { public double AreaValue { get; } = value; }
    public sealed class PropertyVolumeMeasure(string name, double value) : Property(name) { public double VolumeValue { get; } = value; }
    public sealed class PropertyMassMeasure(string name, double value) : Property(name) { public double MassValue { get; } = value; }
    public sealed class PropertyAngleMeasure(string name, Angle value) : Property(name) { public Angle AngleValue { get; } = value; }
}
