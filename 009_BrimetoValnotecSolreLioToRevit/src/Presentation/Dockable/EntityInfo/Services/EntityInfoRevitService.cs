using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services
{
    /// <summary>
    /// Revit-thread mutator: holds handler + ExternalEvent pairs for view operations,
    /// entity edits, family-type fetches and family-type changes. Implements
    /// IEntityInfoService so the panel can enqueue without holding a Revit reference.
    ///
    /// Each RequestX method assigns handler inputs and calls ExternalEvent.Raise(). Revit
    /// invokes the handler on its main thread, which may post results back via the
    /// dispatcher-supplied callbacks.
    /// </summary>
    internal sealed class EntityInfoRevitService : IEntityInfoService
    {
        private readonly ViewOperationHandler _viewHandler;
        private readonly ExternalEvent _viewEvent;
        private readonly EntityEditHandler _editHandler;
        private readonly ExternalEvent _editEvent;
        private readonly FetchFamilyTypesHandler _fetchHandler;
        private readonly ExternalEvent _fetchEvent;
        private readonly ChangeFamilyTypeHandler _changeHandler;
        private readonly ExternalEvent _changeEvent;

        public EntityInfoRevitService(
            ViewOperationHandler viewHandler, ExternalEvent viewEvent,
            EntityEditHandler editHandler, ExternalEvent editEvent,
            FetchFamilyTypesHandler fetchHandler, ExternalEvent fetchEvent,
            ChangeFamilyTypeHandler changeHandler, ExternalEvent changeEvent)
        {
            _viewHandler = viewHandler;
            _viewEvent = viewEvent;
            _editHandler = editHandler;
            _editEvent = editEvent;
            _fetchHandler = fetchHandler;
            _fetchEvent = fetchEvent;
            _changeHandler = changeHandler;
            _changeEvent = changeEvent;
        }

        /// <summary>
        /// Handler inputs are plain fields. A second request made before Revit runs the handler
        /// overwrites the first, and Raise runs it only once with the latest values.
        /// </summary>
        public void RequestViewOperation(ViewOperation operation, long? targetElementId, long? targetCategoryId)
        {
            _viewHandler.Operation = operation;
            _viewHandler.TargetElementId = targetElementId;
            _viewHandler.TargetCategoryId = targetCategoryId;
            _viewEvent.Raise();
        }

        public void RequestEdit(EntityEditRequest request)
        {
            // ApplyRequest snapshots the target ids, but other fields are overwritten by any
            // request made before the handler runs.
            _editHandler.ApplyRequest(request);
            _editEvent.Raise();
        }

        public void RequestFamilyTypesFetch(long categoryId)
        {
            _fetchHandler.CategoryIdValue = categoryId;
            _fetchEvent.Raise();
        }

        public void RequestFamilyTypeChange(IReadOnlyList<long> targetElementIds, long targetSymbolId)
        {
            // The ids are copied so the caller's list can change after the request without
            // affecting the pending change.
            _changeHandler.TargetElementIds = new List<long>(targetElementIds);
            _changeHandler.TargetSymbolId = targetSymbolId;
            _changeEvent.Raise();
        }
    }
}
