// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Identifies an element of a document; equal by value.</summary>
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }

        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public string AsUniqueIdentifier() => Value.ToString(CultureInfo.InvariantCulture);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}
