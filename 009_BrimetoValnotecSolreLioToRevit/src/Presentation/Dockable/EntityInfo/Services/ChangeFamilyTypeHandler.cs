/*
 * Revit external event handler that switches a set of elements to one chosen type inside a single
 * transaction. Before raising the event, the caller sets TargetElementIds and TargetSymbolId, and
 * optionally OnCompleted and UiDispatcher. Execute tries every element, counts the ones that throw
 * and carries on with the rest. A failed commit, any failed element, or an exception shows a task
 * dialog. After the transaction, OnCompleted is posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;

public sealed class ChangeFamilyTypeHandler : IExternalEventHandler
{
    public List<long>? TargetElementIds { get; set; }
    public Action? OnCompleted { get; set; }
    public Dispatcher? UiDispatcher { get; set; }

    /// <summary>The symbol/type element id the user picked in the combo (not an element).</summary>
    public long TargetSymbolId { get; set; } = -1L;

    public string GetName() => "Brimeto ValnoTec Change Family Type";

    public void Execute(UIApplication app)
    {
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            // These early returns, and the outer catch, end Execute without invoking OnCompleted.
            if (doc == null || !doc.IsValidObject) return;
            if (TargetElementIds == null || TargetElementIds.Count == 0) return;
            // The default of -1 means no type has been picked, so nothing runs.
            if (TargetSymbolId <= 0L) return;

            var symbolEid = new ElementId(TargetSymbolId);
            // The type must exist in the active document before a transaction is opened.
            if (doc.GetElement(symbolEid) == null) return;

            using var t = new Transaction(doc, UiStrings.TransactionChangeFamilyType);
            // The logger is attached before Start so it covers every failure the transaction
            // reports.
            RevitFailureLogger.Attach(t, "ChangeFamilyType");
            t.Start();
            try
            {
                int failed = 0;
                foreach (var eid in TargetElementIds)
                {
                    try
                    {
                        var eId = new ElementId(eid);
                        var el = doc.GetElement(eId);
                        // Ids that no longer resolve are skipped and are not counted as failures.
                        if (el == null) continue;
                        el.ChangeTypeId(symbolEid);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[ChangeFamilyType] Could not change type for element {eid}", ex);
                        failed++;
                    }
                }

                // A failed commit is reported first. In that case the per-element failure count is
                // not shown.
                if (!TransactionLogging.CheckCommit(t.Commit(), "ChangeFamilyType", "Brimeto ValnoTec: Change Family/Type"))
                {
                    ShowFailure(UiStrings.EntityEditNotCommitted);
                }
                else if (failed > 0)
                {
                    ShowFailure(UiStrings.EntityEditFieldsRejected(UiStrings.FieldName(UiStrings.EntityInfoType)));
                }
            }
            catch (Exception ex)
            {
                Log.Error("[ChangeFamilyType] Transaction failed", ex);
                // Rollback happens only while the transaction is still open, because a commit that
                // ran may already have ended it.
                if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                ShowFailure(UiStrings.ReasonGeneric);
            }

            // The callback is read into a local so the posted lambda keeps it even if the property
            // changes. It runs after commit or rollback alike.
            var cb = OnCompleted;
            if (cb != null)
                UiDispatch.PostToUi(UiDispatcher, "[ChangeFamilyType]", () => cb());
        }
        catch (Exception ex)
        {
            Log.Error("[ChangeFamilyType] Unexpected failure while changing the family type.", ex);
            ShowFailure(UiStrings.ReasonGeneric);
        }
    }

    /// <summary>
    /// The dialog is modal and is shown from the Revit API context inside Execute.
    /// </summary>
    private static void ShowFailure(string content)
    {
        var td = new TaskDialog(UiStrings.EntityEditFailedTitle)
        {
            MainInstruction = UiStrings.EntityEditFailedInstruction,
            MainContent = content
        };
        td.Show();
    }
}
