// Stand-in for the Revit host API (Autodesk.Revit.UI dockable panes), written from this project's callers; not the API itself.

namespace Autodesk.Revit.UI
{
    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>What a provider fills in at registration.</summary>
    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }

        public DockablePaneState InitialState { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public enum DockPosition { Floating, Left, Right, Top, Bottom, Tabbed }

    /// <summary>A registered pane; shown or hidden.</summary>
    public class DockablePane
    {
        private bool shown;

        internal DockablePane() { }

        public void Show() => shown = true;

        public void Hide() => shown = false;

        public bool IsShown() => shown;
    }

    public partial class UIControlledApplication
    {
        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated;

        public event EventHandler<Autodesk.Revit.UI.Events.DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        public event EventHandler<Autodesk.Revit.UI.Events.ApplicationClosingEventArgs> ApplicationClosing;

        /// <summary>Asks the provider to set the pane up and records it with the session's application.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (application.DockablePanes.ContainsKey(id.Guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id is already registered.");
            // The title and whatever the provider fills in are dropped: Revit shows the provider's
            // element under that title, while here the pane keeps only its shown flag.
            provider.SetupDockablePane(new DockablePaneProviderData());
            application.DockablePanes.Add(id.Guid, new DockablePane());
        }
    }

    public partial class UIApplication
    {
        internal Dictionary<Guid, DockablePane> DockablePanes { get; } = new();

        public event EventHandler<Autodesk.Revit.UI.Events.SelectionChangedEventArgs> SelectionChanged;

        public DockablePane GetDockablePane(DockablePaneId id) =>
            DockablePanes.TryGetValue(id.Guid, out DockablePane pane)
                ? pane
                : throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane is registered with this id.");
    }
}

namespace Autodesk.Revit.UI.Events
{
    // The host raises these; the stand-in does not raise them (nothing here changes views, selections or panes on its own).
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Autodesk.Revit.DB.View currentActiveView) { CurrentActiveView = currentActiveView; }

        public Autodesk.Revit.DB.View CurrentActiveView { get; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly Autodesk.Revit.DB.Document document;
        private readonly List<Autodesk.Revit.DB.ElementId> selected;

        internal SelectionChangedEventArgs(Autodesk.Revit.DB.Document document, IEnumerable<Autodesk.Revit.DB.ElementId> selected)
        {
            this.document = document;
            this.selected = selected.ToList();
        }

        public Autodesk.Revit.DB.Document GetDocument() => document;

        public ICollection<Autodesk.Revit.DB.ElementId> GetSelectedElements() => selected.ToList();
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        internal DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown)
        {
            PaneId = paneId;
            DockableFrameShown = shown;
        }

        public DockablePaneId PaneId { get; }

        public bool DockableFrameShown { get; }
    }

    public class ApplicationClosingEventArgs : EventArgs
    {
    }
}
