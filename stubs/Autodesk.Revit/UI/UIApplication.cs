// Stand-in for the Revit host API (Autodesk.Revit.UI), written from this project's callers; not the API itself.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Stand-in: the host hands this to add-ins; here a test makes it.</summary>
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        /// <summary>Stand-in setup: the document the user works in.</summary>
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>Opens the file and makes it the document the user works in.</summary>
        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));

        /// <summary>The host shows no dialogs here, so the event is never raised.</summary>
        public event EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> DialogBoxShowing;
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        /// <summary>Stand-in setup: the view the user works in.</summary>
        public View ActiveView { get; set; }

        public View ActiveGraphicalView => ActiveView;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }

        public string DialogId { get; }

        internal int Result { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            Result = resultCode;
            return true;
        }
    }
}
