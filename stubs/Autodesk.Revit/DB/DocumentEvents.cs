// Stand-in for the Revit host API (Autodesk.Revit.DB.Events document events), written from this project's callers;
// not the API itself.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events
{
    // The host raises these; the stand-in does not (nothing here opens documents or reports changes on its own).
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly List<ElementId> added;
        private readonly List<ElementId> deleted;
        private readonly List<ElementId> modified;

        internal DocumentChangedEventArgs(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> deleted, IEnumerable<ElementId> modified)
        {
            this.document = document;
            this.added = added.ToList();
            this.deleted = deleted.ToList();
            this.modified = modified.ToList();
        }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetAddedElementIds() => added.ToList();

        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();

        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
    }

    public class DocumentOpenedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs> DocumentOpened;
    }
}
