// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>A named set of CAD export settings kept in the document.</summary>
    public class ExportDWGSettings : Element
    {
        public static ExportDWGSettings Create(Document document, string name) =>
            document.AddCreated(new ExportDWGSettings { Name = name });

        public static ExportDWGSettings FindByName(Document document, string name) =>
            document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == name);

        public DWGExportOptions GetDWGExportOptions() => new DWGExportOptions(Document);
    }

    public class DWGExportOptions
    {
        private readonly Document document;

        internal DWGExportOptions(Document document) { this.document = document; }

        public ExportLayerTable GetExportLayerTable() => new ExportLayerTable(document);
    }

    /// <summary>The default layer table: one layer per category, named as the category.</summary>
    public class ExportLayerTable : IEnumerable<KeyValuePair<ExportLayerKey, ExportLayerInfo>>
    {
        private readonly List<KeyValuePair<ExportLayerKey, ExportLayerInfo>> layers;

        internal ExportLayerTable(Document document)
        {
            layers = document.Settings.Categories
                .Select(c => new KeyValuePair<ExportLayerKey, ExportLayerInfo>(new ExportLayerKey(c.Name, ""), new ExportLayerInfo(c.Name)))
                .ToList();
        }

        public IEnumerator<KeyValuePair<ExportLayerKey, ExportLayerInfo>> GetEnumerator() => layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExportLayerKey
    {
        internal ExportLayerKey(string categoryName, string subCategoryName)
        {
            CategoryName = categoryName;
            SubCategoryName = subCategoryName;
        }

        public string CategoryName { get; }

        public string SubCategoryName { get; }

        public override string ToString() => CategoryName + "/" + SubCategoryName;
    }

    public class ExportLayerInfo
    {
        internal ExportLayerInfo(string layerName) { LayerName = layerName; }

        public string LayerName { get; }
    }
}
