// Stand-in for the Revit host API (Autodesk.Revit.UI.Selection: picking a point), written from this project's callers;
// not the API itself.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        /// <summary>Stand-in setup: the point the user will pick next; none means the user presses Escape.</summary>
        public XYZ PointToPick { get; set; }

        public XYZ PickPoint(string statusPrompt)
        {
            XYZ point = PointToPick ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            PointToPick = null;
            return point;
        }
    }
}
