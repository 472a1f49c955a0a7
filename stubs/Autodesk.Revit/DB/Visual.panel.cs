// Stand-in for the Revit host API (Autodesk.Revit.DB.Visual integer and common appearance properties), written from this
// project's callers; not the API itself. The common property names are this stand-in's own.

namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyInteger : AssetProperty
    {
        internal AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.Integer) { Value = value; }

        public int Value { get; set; }

        internal override AssetProperty Copy() => CopyConnected(new AssetPropertyInteger(Name, Value));
    }

    public partial class AssetPropertyString
    {
        public bool IsValidValue(string value) => value != null;
    }

    /// <summary>The names of the properties every appearance schema has.</summary>
    public static class SchemaCommon
    {
        public static string Description => "common_description";

        public static string Keyword => "common_keyword";
    }
}
