// Stand-in for the Revit host API (Autodesk.Revit.UI.UIDocument view refresh), written from this project's callers; not the API itself.

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>There is no screen to redraw here.</summary>
        public void RefreshActiveView() { }
    }
}
