/*
 * Applies one temporary hide or isolate action, or a reset, to the active view of the active
 * project document. The action is chosen by Operation and the target ids set on the handler before
 * the event runs. Each run opens its own transaction, passes the commit status to
 * TransactionLogging, and on an exception rolls back a started transaction and logs the error
 * instead of throwing. A missing or family document, or no active view, ends the run before any
 * transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;

/// <summary>
/// Revit-thread handler for temporary view operations (hide/isolate/reset).
/// Elements that cannot be hidden in the active view are skipped with a log message.
/// </summary>
public sealed class ViewOperationHandler : IExternalEventHandler
{
    /// <summary>
    /// Defaults to Reset, so a run with nothing set clears the temporary hide/isolate state.
    /// </summary>
    public ViewOperation Operation { get; set; } = ViewOperation.Reset;
    /// <summary>
    /// Read only by the element operations. When it is null those cases do nothing, but the empty
    /// transaction is still committed.
    /// </summary>
    public long? TargetElementId { get; set; }
    /// <summary>
    /// Read only by the category operations; the raw value is wrapped into an ElementId.
    /// </summary>
    public long? TargetCategoryId { get; set; }

    public void Execute(UIApplication app)
    {
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc == null)
            return;

        var doc = uiDoc.Document;
        // Family documents are skipped along with missing or invalid ones.
        if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            return;

        var view = uiDoc.ActiveView;
        if (view == null)
            return;

        using (var t = new Transaction(doc, UiStrings.TransactionTemporaryHideIsolate))
        {
            try
            {
                t.Start();

                switch (Operation)
                {
                    case ViewOperation.IsolateCategory:
                        if (TargetCategoryId.HasValue)
                            view.IsolateCategoriesTemporary(new List<ElementId> { new ElementId(TargetCategoryId.Value) });
                        break;

                    case ViewOperation.HideCategory:
                        if (TargetCategoryId.HasValue)
                            view.HideCategoriesTemporary(new List<ElementId> { new ElementId(TargetCategoryId.Value) });
                        break;

                    case ViewOperation.IsolateElement:
                        if (TargetElementId is { } isolateId)
                        {
                            var isolateElemId = new ElementId(isolateId);
                            // Elements that cannot be hidden are skipped.
                            if (RevitElementUtils.CanBeHidden(doc, view, isolateElemId))
                                view.IsolateElementsTemporary(new List<ElementId> { isolateElemId });
                            else
                                Log.Info($"[ViewOperation] Element {isolateId} cannot be isolated in the active view; no-op.");
                        }
                        break;

                    case ViewOperation.HideElement:
                        if (TargetElementId is { } hideId)
                        {
                            var hideElemId = new ElementId(hideId);
                            // The same CanBeHidden check as for isolation keeps unhideable
                            // elements away from the Revit call and logs them instead.
                            if (RevitElementUtils.CanBeHidden(doc, view, hideElemId))
                                view.HideElementsTemporary(new List<ElementId> { hideElemId });
                            else
                                Log.Info($"[ViewOperation] Element {hideId} cannot be hidden in the active view; no-op.");
                        }
                        break;

                    case ViewOperation.Reset:
                        // Clears the temporary hide/isolate state left by any of the other
                        // operations on this view.
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                        break;
                }

                TransactionLogging.CheckCommit(t.Commit(), "ViewOperation", "Trimble ValnoTec: Temporary Hide/Isolate");
            }
            catch (Exception ex)
            {
                // Only a transaction still in the Started state can be rolled back. An exception
                // thrown by Start itself or after Commit leaves nothing to undo.
                if (t.GetStatus() == TransactionStatus.Started)
                    t.RollBack();
                Log.Error("[ViewOperation] Temporary Hide/Isolate operation failed.", ex);
            }
        }
    }

    /// <summary>
    /// Name Revit uses for this external event.
    /// </summary>
    public string GetName() => "Trimble ValnoTec View Operation";
}
