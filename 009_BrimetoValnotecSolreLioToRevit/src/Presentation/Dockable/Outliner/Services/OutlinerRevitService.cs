/*
 * Turns Outliner panel requests into Revit work by storing each request's data on the paired
 * handler and then raising that handler's external event, which Revit runs later rather than
 * during the call. If a second rebuild or selection request arrives before its event runs, it
 * replaces the stored values of the first; context operations go through Enqueue instead.
 */
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services
{
    /// <summary>
    /// Revit-backed adapter for the Outliner view's capability seam: each method
    /// sets the corresponding handler's state and raises its <see cref="ExternalEvent"/>.
    /// The Revit API stays confined to this adapter.
    /// </summary>
    internal sealed class OutlinerRevitService : IOutlinerService
    {
        private readonly OutlinerHandler _outlinerHandler;
        private readonly ExternalEvent _outlinerEvent;
        private readonly OutlinerSelectionHandler _selectionHandler;
        private readonly ExternalEvent _selectionEvent;
        private readonly OutlinerContextMenuHandler _contextMenuHandler;
        private readonly ExternalEvent _contextMenuEvent;

        public OutlinerRevitService(
            OutlinerHandler outlinerHandler,
            ExternalEvent outlinerEvent,
            OutlinerSelectionHandler selectionHandler,
            ExternalEvent selectionEvent,
            OutlinerContextMenuHandler contextMenuHandler,
            ExternalEvent contextMenuEvent)
        {
            _outlinerHandler = outlinerHandler;
            _outlinerEvent = outlinerEvent;
            _selectionHandler = selectionHandler;
            _selectionEvent = selectionEvent;
            _contextMenuHandler = contextMenuHandler;
            _contextMenuEvent = contextMenuEvent;
        }

        public void RequestOutlinerRebuild(string groupingMode)
        {
            _outlinerHandler.GroupingMode = groupingMode;
            // Raise only queues the rebuild; OutlinerHandler.Execute later builds the rows and
            // posts them back through its PopulateCallback.
            _outlinerEvent.Raise();
        }

        public void RequestSelection(long elementId, string familyName, string typeName)
        {
            _selectionHandler.ElementId = elementId;
            _selectionHandler.FamilyName = familyName;
            _selectionHandler.TypeName = typeName;
            // All three values must be assigned before Raise, since the handler reads them only
            // when the event runs.
            _selectionEvent.Raise();
        }

        public void RequestContextOperation(OutlinerOperationRequest request)
        {
            _contextMenuHandler.Enqueue(request);
            _contextMenuEvent.Raise();
        }
    }
}
