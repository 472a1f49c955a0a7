// Stand-in for the Revit host API (Autodesk.Revit.UI.Selection), written from this project's callers; not the API itself.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The elements the user has selected in the document.</summary>
    public partial class Selection
    {
        private List<ElementId> ids = new();

        internal Selection() { }

        public ICollection<ElementId> GetElementIds() => ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new();
    }
}
