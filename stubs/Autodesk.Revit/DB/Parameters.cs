// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter keeps the value it was given or last set; a value of the wrong storage is refused.</summary>
    public partial class Parameter
    {
        private readonly Element element;
        private object value;

        internal Parameter(Element element, Definition definition, StorageType storageType, object value)
        {
            this.element = element;
            Definition = definition;
            StorageType = storageType;
            this.value = value;
        }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool HasValue => value != null;

        /// <summary>Stand-in setup.</summary>
        public bool IsReadOnly { get; set; }

        /// <summary>Stand-in setup: the unit the value is shown in.</summary>
        public ForgeTypeId UnitTypeId { get; set; } = new ForgeTypeId("");

        public ForgeTypeId GetUnitTypeId() => UnitTypeId;

        public double AsDouble() => value is double d ? d : 0.0;

        public int AsInteger() => value is int i ? i : 0;

        public string AsString() => value as string;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as text: numbers in the invariant culture, an element id as that element's name.</summary>
        public string AsValueString() => value switch
        {
            null => null,
            double d => d.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            ElementId id => element.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => value.ToString(),
        };

        /// <summary>This parameter with its value, for another element (a copied type).</summary>
        internal Parameter CopyFor(Element owner) => new Parameter(owner, Definition, StorageType, value) { IsReadOnly = IsReadOnly, UnitTypeId = UnitTypeId };

        public bool Set(double newValue) => SetValue(StorageType.Double, newValue);

        public bool Set(int newValue) => SetValue(StorageType.Integer, newValue);

        public bool Set(string newValue) => SetValue(StorageType.String, newValue);

        public bool Set(ElementId newValue) => SetValue(StorageType.ElementId, newValue);

        private bool SetValue(StorageType storage, object newValue)
        {
            if (storage != StorageType)
                return false;
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
            object old = value;
            element.Document?.Changed(() => value = old);
            value = newValue;
            return true;
        }
    }

    public class Definition
    {
        private readonly ForgeTypeId dataType;
        private readonly ForgeTypeId group;

        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId group)
        {
            Name = name;
            this.dataType = dataType ?? new ForgeTypeId("");
            this.group = group ?? new ForgeTypeId("");
        }

        public string Name { get; }

        public ForgeTypeId GetDataType() => dataType;

        public ForgeTypeId GetGroupTypeId() => group;
    }

    /// <summary>Every parameter of an element has one; <see cref="BuiltInParameter"/> is INVALID for a non-built-in one.</summary>
    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtInParameter, ForgeTypeId dataType, ForgeTypeId group)
            : base(name, dataType, group)
        {
            BuiltInParameter = builtInParameter;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters) { this.parameters = parameters.ToList(); }

        public IEnumerator<Parameter> GetEnumerator() => parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Parameters by name; null for a name the element does not have.</summary>
    public class ParameterMap
    {
        private readonly List<Parameter> parameters;

        internal ParameterMap(IEnumerable<Parameter> parameters) { this.parameters = parameters.ToList(); }

        public Parameter this[string name] => parameters.FirstOrDefault(p => p.Definition.Name == name);
    }

    /// <summary>A spec, unit or group identifier; equal by its text. The texts here are this stand-in's own.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public bool IsValidObject => true;

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new("spec:angle");
        public static ForgeTypeId Area { get; } = new("spec:area");
        public static ForgeTypeId AreaForce { get; } = new("spec:areaForce");
        public static ForgeTypeId Force { get; } = new("spec:force");
        public static ForgeTypeId HvacSlope { get; } = new("spec:hvacSlope");
        public static ForgeTypeId Length { get; } = new("spec:length");
        public static ForgeTypeId LinearForce { get; } = new("spec:linearForce");
        public static ForgeTypeId Mass { get; } = new("spec:mass");
        public static ForgeTypeId Moment { get; } = new("spec:moment");
        public static ForgeTypeId Number { get; } = new("spec:number");
        public static ForgeTypeId PipeInsulationThickness { get; } = new("spec:pipeInsulationThickness");
        public static ForgeTypeId PipingSlope { get; } = new("spec:pipingSlope");
        public static ForgeTypeId Slope { get; } = new("spec:slope");
        public static ForgeTypeId Volume { get; } = new("spec:volume");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new("spec:yesNo");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new("spec:integer");
        }

        public static class String
        {
            public static ForgeTypeId MultilineText { get; } = new("spec:multilineText");
            public static ForgeTypeId Text { get; } = new("spec:text");
            public static ForgeTypeId Url { get; } = new("spec:url");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new("group:identityData");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Percentage { get; } = new("unit:percentage");
        public static ForgeTypeId Feet { get; } = new("unit:feet");
        public static ForgeTypeId Inches { get; } = new("unit:inches");
        public static ForgeTypeId Millimeters { get; } = new("unit:millimeters");
    }

    /// <summary>
    /// In Revit both methods return the localized display label (for example "Identity Data" for
    /// that group) rather than an enum name or the id text, so text compared or shown from them
    /// differs here.
    /// </summary>
    public static class LabelUtils
    {
        /// <summary>The label of a built-in parameter is its name here (its number when it has no name).</summary>
        public static string GetLabelFor(BuiltInParameter parameterId) => parameterId.ToString();

        /// <summary>A group's label is its id text; a parameter without a group is under "Other".</summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) =>
            groupTypeId == null || groupTypeId.Empty() ? "Other" : groupTypeId.TypeId;
    }
}
