// Stand-in for the Revit host API (Autodesk.Revit.UI.UIApplication: main window, idling), written from this
// project's callers; not the API itself.

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Stand-in setup: the host's main window; zero here, as there is no window.</summary>
        public nint MainWindowHandle { get; set; }

        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling;
    }
}
