// Stand-in for the Revit host API (Autodesk.Revit.DB element types, wall attachments, keynotes, model paths),
// written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public class TextNoteType : ElementType { }

    public class DimensionType : ElementType { }

    public class ViewFamilyType : ElementType { }

    public class GridType : ElementType { }

    /// <summary>A foundation under a wall.</summary>
    public class WallFoundation : Element
    {
        /// <summary>Stand-in setup.</summary>
        public ElementId WallId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>A sweep or reveal along walls.</summary>
    public class WallSweep : Element
    {
        /// <summary>Stand-in setup: the walls it runs along.</summary>
        public List<ElementId> HostIds { get; set; } = new();

        public IList<ElementId> GetHostIds() => HostIds.ToList();
    }

    public class KeyBasedTreeEntry
    {
        public KeyBasedTreeEntry(string key) { Key = key; }

        public string Key { get; }
    }

    public class KeynoteEntry : KeyBasedTreeEntry
    {
        public KeynoteEntry(string key, string keynoteText) : base(key) { KeynoteText = keynoteText; }

        public string KeynoteText { get; }
    }

    public class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        private readonly List<KeyBasedTreeEntry> entries;

        internal KeyBasedTreeEntries(IEnumerable<KeyBasedTreeEntry> entries) { this.entries = entries.ToList(); }

        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() => entries.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class KeyBasedTreeEntryTable : Element
    {
        /// <summary>Stand-in setup: the entries the table was loaded with.</summary>
        public List<KeyBasedTreeEntry> Entries { get; } = new();

        public KeyBasedTreeEntries GetKeyBasedTreeEntries() => new KeyBasedTreeEntries(Entries);
    }

    /// <summary>The document's keynote table: the one a test puts in with Document.Add, or none.</summary>
    public class KeynoteTable : KeyBasedTreeEntryTable
    {
        public static KeynoteTable GetKeynoteTable(Document document) => document.Elements.OfType<KeynoteTable>().FirstOrDefault();
    }

    public class ModelPath
    {
        internal ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }

        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
    }

    public class OpenOptions
    {
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.DB.Document OpenDocumentFile(Autodesk.Revit.DB.ModelPath modelPath, Autodesk.Revit.DB.OpenOptions openOptions) =>
            OpenDocumentFile(modelPath.UserVisiblePath);
    }
}
