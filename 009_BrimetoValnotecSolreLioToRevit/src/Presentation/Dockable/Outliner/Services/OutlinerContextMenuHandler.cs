/*
 * Runs outliner context-menu operations on the active Revit project from the Revit API thread.
 * Callers add requests with Enqueue. When Revit calls Execute, it drains the queue in order and
 * passes each request through ExecuteOne to a per-operation method. Each method finds its targets
 * by explicit ids, a single id, or a family/type name match, then changes the model inside its own
 * transaction. A failing request is logged and reported through UiDispatcher, and the remaining
 * requests still run; PostOperationRefresh fires once per drain. Reload and replace share
 * TryLoadFamily and a pre-load snapshot of family ids, so an abandoned replace deletes only a
 * family it newly added.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services
{
    /// <summary>
    /// As an IExternalEventHandler, its Execute is called by Revit in an API context where
    /// transactions may be opened. The queue is the only state shared between the caller's thread
    /// and that context.
    /// </summary>
    public sealed class OutlinerContextMenuHandler : IExternalEventHandler
    {
        /// <summary>
        /// A ConcurrentQueue lets Enqueue and the dequeue loop in Execute run on different threads
        /// without a lock, and requests run in the order they were added.
        /// </summary>
        private readonly ConcurrentQueue<OutlinerOperationRequest> _pending = new ConcurrentQueue<OutlinerOperationRequest>();

        /// <summary>
        /// Used only to show the failure message box on the WPF thread. When it is null, a failed
        /// request is logged but the user sees nothing.
        /// </summary>
        public Dispatcher UiDispatcher { get; set; }

        /// <summary>
        /// Invoked from the finally block of Execute, so it runs after every drain: when requests
        /// ran, when the queue was discarded for lack of a usable project, and when the drain
        /// itself threw.
        /// </summary>
        public Action PostOperationRefresh { get; set; }

        /// <summary>
        /// Revit reads this fixed string to identify the handler.
        /// </summary>
        public string GetName() => "OutlinerContextMenuHandler";

        /// <summary>
        /// Only stores the request; nothing touches the model until Revit next calls Execute.
        /// </summary>
        public void Enqueue(OutlinerOperationRequest request) => _pending.Enqueue(request);

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // A missing or invalid document, or a family editor document, cannot take these
                // project operations. The whole queue is dropped rather than kept, so stale
                // requests do not run later against whatever document is active then.
                if (uidoc?.Document is not { IsValidObject: true } doc || doc.IsFamilyDocument)
                {
                    // Discards the requests without running them.
                    while (_pending.TryDequeue(out _)) { }
                    return;
                }

                // Requests added while this loop runs are picked up in the same pass, because
                // TryDequeue keeps going until the queue is empty.
                while (_pending.TryDequeue(out OutlinerOperationRequest request))
                    ExecuteOne(app, uidoc, doc, request);
            }
            catch (Exception ex)
            {
                // ExecuteOne catches its own exceptions, so this handler guards the document check
                // and the loop. If it fires, any requests not yet dequeued stay queued for the
                // next Execute.
                Log.Error("[OutlinerContextMenu] Draining pending operations", ex);
            }
            finally
            {
                // Runs even when the queue was discarded or an exception escaped, so the outliner
                // view is refreshed after every pass.
                PostOperationRefresh?.Invoke();
            }
        }

        /// <summary>
        /// Routes one request to its operation method, passing only the request fields that
        /// operation reads. An Operation value with no matching case does nothing. Any exception
        /// from an operation ends only this request, so the caller's loop moves on to the next one.
        /// </summary>
        private void ExecuteOne(UIApplication app, UIDocument uidoc, Document doc, OutlinerOperationRequest request)
        {
            try
            {
                switch (request.Operation)
                {
                    case OutlinerContextOperation.RenameFamily:
                        ExecuteRenameFamily(doc, request.FamilyName, request.NewName);
                        break;
                    case OutlinerContextOperation.RenameType:
                        ExecuteRenameType(doc, request.FamilyName, request.TypeName, request.NewName);
                        break;
                    case OutlinerContextOperation.RenameLevel:
                        ExecuteRenameLevel(doc, request.LevelName, request.NewName);
                        break;
                    case OutlinerContextOperation.Erase:
                        ExecuteErase(doc, request.FamilyName, request.TypeName, request.TargetElementId, request.TargetElementIds);
                        break;
                    case OutlinerContextOperation.HideInView:
                        // The active view is read when the request runs, not when it was queued.
                        // If the user switched views in between, the change lands on the newly
                        // active view.
                        ExecuteHideInView(doc, uidoc.ActiveView, request.FamilyName, request.TypeName, request.TargetElementId, request.TargetElementIds);
                        break;
                    case OutlinerContextOperation.IsolateInView:
                        ExecuteIsolateInView(doc, uidoc.ActiveView, request.FamilyName, request.TypeName, request.TargetElementId, request.TargetElementIds);
                        break;
                    case OutlinerContextOperation.UnhideInView:
                        ExecuteUnhideInView(doc, uidoc.ActiveView, request.FamilyName, request.TypeName, request.TargetElementId, request.TargetElementIds);
                        break;
                    case OutlinerContextOperation.ResetIsolation:
                        ExecuteResetIsolation(doc, uidoc.ActiveView);
                        break;
                    case OutlinerContextOperation.EditFamily:
                        // This and the family-file operations below receive the UIApplication
                        // because they open documents, activate them or post commands, which needs
                        // more than the Document.
                        ExecuteEditFamily(app, doc, request.FamilyName, request.TypeName, request.IsSystemFamily, request.TargetElementId);
                        break;
                    case OutlinerContextOperation.SaveOut:
                        ExecuteSaveOut(doc, request.FamilyName, request.FilePath);
                        break;
                    case OutlinerContextOperation.Reload:
                        ExecuteReload(app, doc, request.FamilyName, request.FilePath);
                        break;
                    case OutlinerContextOperation.Replace:
                        ExecuteReplace(app, doc, request.FamilyName, request.FilePath);
                        break;
                    case OutlinerContextOperation.ReplaceOne:
                        ExecuteReplaceOne(app, doc, request.TargetElementId, request.FilePath);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The log keeps the full exception, while the user sees only the wrapped
                // ex.Message.
                Log.Error($"[OutlinerContextMenu] Executing {request.Operation}", ex);
                string msg = UiStrings.CommonMessageWithDetails(UiStrings.OutlinerOperationFailed, ex.Message);
                // BeginInvoke queues the modal box on the WPF dispatcher and returns at once, so
                // Execute is not held up on the Revit thread while the box is open. A null
                // dispatcher skips the box entirely.
                UiDispatcher?.BeginInvoke(() => MessageBox.Show(msg, UiStrings.AppName, MessageBoxButton.OK, MessageBoxImage.Warning));
            }
        }

        /// <summary>
        /// Gathers every outliner element whose owning type matches the optional
        /// family name & type name. Pass null for both to get every element.
        /// </summary>
        internal static List<ElementId> CollectMatchingIds(Document doc, string familyName, string typeName)
        {
            // The map is handed to OutlinerElementSource.Enumerate and is not read again in this
            // method.
            var elementMap = new Dictionary<ElementId, Element>();
            var ids = new List<ElementId>();
            foreach (OutlinerElementInfo info in OutlinerElementSource.Enumerate(doc, elementMap))
            {
                // Each filter compares case-insensitively, and a null filter accepts everything.
                // For example, familyName "Door" with typeName null collects every outliner
                // element of any type in a family named "door" or "Door".
                if (familyName != null && !string.Equals(info.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (typeName != null && !string.Equals(info.TypeName, typeName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Stores the element's own id, not the id of its type.
                ids.Add(info.Element.Id);
            }
            return ids;
        }

        /// <summary>
        /// Chooses targets in a fixed priority. A non-empty targetIds list wins, and elementId and
        /// names are then ignored. Otherwise a positive elementId picks that single element.
        /// Otherwise elements are matched by family and type name. Ids with no element in the
        /// document are dropped: targetIds [12, 99] with 99 deleted yields [12].
        /// </summary>
        private static List<ElementId> SingleOrMatchingIds(Document doc, long elementId, string familyName, string typeName, List<long> targetIds = null)
        {
            if (targetIds != null && targetIds.Count > 0)
            {
                return targetIds.Select(id => new ElementId(id))
                    .Where(eid => doc.GetElement(eid) != null)
                    .ToList();
            }
            // Zero or a negative id means "no single element" and falls through to name matching.
            // With both names null, that returns every outliner element.
            if (elementId > 0)
            {
                var id = new ElementId(elementId);
                // A stale single id gives an empty list, so callers return without opening a
                // transaction.
                return doc.GetElement(id) != null ? new List<ElementId> { id } : new List<ElementId>();
            }
            return CollectMatchingIds(doc, familyName, typeName);
        }

        /// <summary>
        /// Renames an element type found by name. Loadable family symbols are searched first, then
        /// each system type class in turn. The first case-insensitive match wins, and a null
        /// familyName matches a type in any family. Blank input or no match returns silently, with
        /// no dialog.
        /// </summary>
        private static void ExecuteRenameType(Document doc, string familyName, string typeName, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(typeName))
                return;

            ElementType target;
            using (var symCol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
            {
                // If two families hold a type with the same name and familyName is null, whichever
                // the collector yields first is renamed.
                target = symCol.Cast<FamilySymbol>().FirstOrDefault(s =>
                    (familyName == null || string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
            }

            if (target == null)
            {
                // Stops at the first class that has a match, so the class order in
                // RevitElementUtils.SystemTypeClasses decides which type wins when names repeat
                // across classes.
                foreach (Type t in RevitElementUtils.SystemTypeClasses)
                {
                    using (var col = new FilteredElementCollector(doc).OfClass(t))
                    {
                        target = col.Cast<ElementType>().FirstOrDefault(tt =>
                            (familyName == null || string.Equals(tt.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                            && string.Equals(tt.Name, typeName, StringComparison.OrdinalIgnoreCase));
                        if (target != null) break;
                    }
                }
            }

            if (target == null)
                return;

            using (var tx = new Transaction(doc, UiStrings.TransactionRenameType))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                try
                {
                    // Any exception from the Name setter is reported to the user as a
                    // duplicate-name failure, whatever its actual cause.
                    target.Name = newName;
                }
                catch (Exception nameEx)
                {
                    Log.Error($"[OutlinerContextMenu] Could not rename type to '{newName}'.", nameEx);
                    // Rolls back only if the transaction is still started, so a transaction that
                    // has already ended is not rolled back a second time.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    // TaskDialog.Show is called directly here because this runs on the Revit
                    // thread, unlike the dispatcher-posted error box in ExecuteOne.
                    TaskDialog.Show(UiStrings.OutlinerRenameFailedTitle, UiStrings.OutlinerRenameFailedDuplicate(newName));
                    return;
                }
                // The result of CheckCommit is not used here; the logging happens inside it.
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Rename Type ({newName})", nameof(ExecuteRenameType));
            }
        }

        /// <summary>
        /// Renames a loadable family. Only Family elements are searched, so a name with no Family
        /// element is treated as a system family and the user is told so.
        /// </summary>
        private static void ExecuteRenameFamily(Document doc, string familyName, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(familyName))
                return;

            Family target;
            using (var col = new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                // The first case-insensitive name match is used.
                target = col.Cast<Family>().FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
            }

            if (target == null)
            {
                TaskDialog.Show(UiStrings.OutlinerRenameFamilyTitle, UiStrings.OutlinerRenameFamilySystemFamily);
                return;
            }

            using (var tx = new Transaction(doc, UiStrings.TransactionRenameFamily))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                try
                {
                    target.Name = newName;
                }
                catch (Exception nameEx)
                {
                    Log.Error($"[OutlinerContextMenu] Could not rename family to '{newName}'.", nameEx);
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    TaskDialog.Show(UiStrings.OutlinerRenameFailedTitle, UiStrings.OutlinerRenameFailedDuplicate(newName));
                    return;
                }
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Rename Family ({newName})", nameof(ExecuteRenameFamily));
            }
        }

        /// <summary>
        /// Renames the first level whose name matches case-insensitively. Unknown levels return
        /// silently.
        /// </summary>
        private static void ExecuteRenameLevel(Document doc, string levelName, string newName)
        {
            if (string.IsNullOrWhiteSpace(levelName) || string.IsNullOrWhiteSpace(newName))
                return;

            Level target;
            using (var col = new FilteredElementCollector(doc).OfClass(typeof(Level)))
            {
                target = col.Cast<Level>().FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase));
            }

            if (target == null)
                return;

            using (var tx = new Transaction(doc, UiStrings.TransactionRenameLevel))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                try
                {
                    target.Name = newName;
                }
                catch (Exception nameEx)
                {
                    Log.Error($"[OutlinerContextMenu] Could not rename level to '{newName}'.", nameEx);
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    TaskDialog.Show(UiStrings.OutlinerRenameFailedTitle, UiStrings.OutlinerRenameFailedDuplicate(newName));
                    return;
                }
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Rename Level ({newName})", nameof(ExecuteRenameLevel));
            }
        }

        /// <summary>
        /// Deletes the resolved targets after a Yes/No confirmation that states how many elements
        /// are involved. An empty target list returns before the dialog is shown.
        /// </summary>
        private static void ExecuteErase(Document doc, string familyName, string typeName, long elementId, List<long> targetIds = null)
        {
            List<ElementId> ids = SingleOrMatchingIds(doc, elementId, familyName, typeName, targetIds);
            if (ids.Count == 0)
                return;

            // DefaultButton is No, so pressing Enter or closing the dialog without choosing leaves
            // the model untouched.
            var confirm = new TaskDialog(UiStrings.OutlinerConfirmEraseTitle)
            {
                MainInstruction = UiStrings.OutlinerConfirmEraseInstruction(ids.Count),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
            };
            if (confirm.Show() != TaskDialogResult.Yes)
                return;

            using (var tx = new Transaction(doc, UiStrings.TransactionEraseElements))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                // Revit's Delete also removes elements that depend on the targets, so more
                // elements can disappear than the count shown in the dialog.
                doc.Delete(ids);
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Erase Elements", nameof(ExecuteErase));
            }
        }

        /// <summary>
        /// Permanently hides the targets in the view, keeping only those that can be hidden and are
        /// not hidden yet. If nothing remains, no transaction is opened.
        /// </summary>
        private static void ExecuteHideInView(Document doc, View view, string familyName, string typeName, long elementId, List<long> targetIds = null)
        {
            if (view == null)
                return;

            List<ElementId> rawIds = SingleOrMatchingIds(doc, elementId, familyName, typeName, targetIds);
            List<ElementId> ids = rawIds.Where(id => RevitElementUtils.CanBeHidden(doc, view, id) && !doc.GetElement(id).IsHidden(view)).ToList();
            // Example: 10 resolved ids, 3 of them already hidden, logs "3 of 10 ... skipped" and
            // hides the other 7.
            if (ids.Count < rawIds.Count)
                Log.Info($"[OutlinerContextMenu] {rawIds.Count - ids.Count} of {rawIds.Count} target element(s) skipped (not hideable in the active view).");
            if (ids.Count == 0)
                return;
            using (var tx = new Transaction(doc, UiStrings.TransactionHideElements))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                view.HideElements(ids);
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Hide Elements in View", nameof(ExecuteHideInView));
            }
        }

        /// <summary>
        /// Temporarily isolates the targets that can be hidden in the view. Targets that are
        /// already hidden are kept, unlike Hide, because isolation is a separate temporary mode.
        /// </summary>
        private static void ExecuteIsolateInView(Document doc, View view, string familyName, string typeName, long elementId, List<long> targetIds = null)
        {
            if (view == null)
                return;

            List<ElementId> rawIds = SingleOrMatchingIds(doc, elementId, familyName, typeName, targetIds);
            List<ElementId> ids = rawIds.Where(id => RevitElementUtils.CanBeHidden(doc, view, id)).ToList();
            if (ids.Count < rawIds.Count)
                Log.Info($"[OutlinerContextMenu] {rawIds.Count - ids.Count} of {rawIds.Count} target element(s) skipped (not hideable in the active view).");
            if (ids.Count == 0)
                return;
            using (var tx = new Transaction(doc, UiStrings.TransactionIsolateElements))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                // Temporary isolation applies only to this view.
                view.IsolateElementsTemporary(ids);
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Isolate Elements in View", nameof(ExecuteIsolateInView));
            }
        }

        /// <summary>
        /// Unhides only targets that are currently hidden in the view, so the skipped count covers
        /// both elements that cannot be hidden and elements that are already visible.
        /// </summary>
        private static void ExecuteUnhideInView(Document doc, View view, string familyName, string typeName, long elementId, List<long> targetIds = null)
        {
            if (view == null)
                return;

            List<ElementId> rawIds = SingleOrMatchingIds(doc, elementId, familyName, typeName, targetIds);
            List<ElementId> ids = rawIds.Where(id => RevitElementUtils.CanBeHidden(doc, view, id) && doc.GetElement(id).IsHidden(view)).ToList();
            if (ids.Count < rawIds.Count)
                Log.Info($"[OutlinerContextMenu] {rawIds.Count - ids.Count} of {rawIds.Count} target element(s) skipped (not currently hidden in the active view).");
            if (ids.Count == 0)
                return;
            using (var tx = new Transaction(doc, UiStrings.TransactionUnhideElements))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                view.UnhideElements(ids);
                TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Unhide Elements in View", nameof(ExecuteUnhideInView));
            }
        }

        /// <summary>
        /// Fully restores visibility in the view. It first lists every non-type element that is
        /// hidden and could be hidden, then leaves temporary hide/isolate mode, then unhides the
        /// listed elements. All of this happens in one transaction.
        /// </summary>
        private static void ExecuteResetIsolation(Document doc, View view)
        {
            if (view == null)
                return;

            List<ElementId> stuck;
            using (var col = new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                // IsHiddenSafe is checked first, so the && short-circuit means CanBeHidden is
                // asked only for elements already found hidden.
                stuck = col.Where(el => RevitElementUtils.IsHiddenSafe(view, el) && el.CanBeHidden(view))
                    .Select(el => el.Id)
                    .ToList();
            }

            using (var tx = new Transaction(doc, UiStrings.TransactionResetIsolation))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                tx.Start();
                // Ends the temporary hide/isolate mode before the permanent unhide, so both kinds
                // of hiding are cleared together.
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);

                // UnhideElements is skipped when nothing is hidden.
                if (stuck.Count > 0)
                    view.UnhideElements(stuck);

                // The count is logged only when CheckCommit reports success and at least one
                // element was unhidden.
                if (TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Reset Isolation", nameof(ExecuteResetIsolation)) && stuck.Count > 0)
                    Log.Info($"[OutlinerContextMenu] Unhid {stuck.Count} permanently-hidden element(s).");
            }
        }

        // ── Edit Family / Type Properties ─────────────────────────────────────

        /// <summary>
        /// Loadable family → opens it for editing.
        /// System family → selects a representative element of the type and posts
        /// Revit's Type Properties command, falling back to an instructions dialog.
        /// </summary>
        private static void ExecuteEditFamily(UIApplication app, Document doc, string familyName, string typeName, bool isSystemFamily, long elementId)
        {
            // Both paths need the UI document, to open a document or to set the selection and post
            // a command.
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null)
                return;

            if (!isSystemFamily)
            {
                // A loadable family is looked up by family name first. If that fails, the family
                // of the first symbol with the given type name is used, in any family.
                Family target = null;
                if (familyName != null)
                {
                    using (var col = new FilteredElementCollector(doc).OfClass(typeof(Family)))
                    {
                        target = col.Cast<Family>().FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
                    }
                }
                if (target == null && typeName != null)
                {
                    using (var col = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
                    {
                        // This fallback ignores familyName, so the first symbol with a matching
                        // type name in the whole project decides the family.
                        target = col.Cast<FamilySymbol>().FirstOrDefault(s => string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase))?.Family;
                    }
                }
                if (target == null)
                {
                    TaskDialog.Show(UiStrings.OutlinerEditFamilyTitle, UiStrings.OutlinerEditFamilyNotFound);
                    return;
                }
                // The family document is saved under its own name in a temporary folder and
                // opened in the editor for the user. EditFamily must be called with no transaction
                // open on the project.
                Document familyDoc = doc.EditFamily(target);
                if (familyDoc == null)
                    return;
                // The "N" GUID format gives 32 hex digits with no hyphens, so each edit gets its
                // own folder and files from earlier edits are not overwritten.
                string editDir = Path.Combine(Path.GetTempPath(), $"_edit_{Guid.NewGuid():N}");
                Directory.CreateDirectory(editDir);
                // The file takes the family's name, so the opened document shows that name.
                string editPath = Path.Combine(editDir, target.Name + ".rfa");
                try
                {
                    familyDoc.SaveAs(editPath, new SaveAsOptions { OverwriteExistingFile = true });
                }
                finally
                {
                    // Closing without saving discards the in-memory family document once the copy
                    // exists on disk. The editor then opens the saved copy, and later saves go to
                    // that temporary path, not back into the project.
                    familyDoc.Close(false);
                }
                app.OpenAndActivateDocument(editPath);
                return;
            }

            // System-family path: the type's first matching element is selected so Type Properties
            // has something to act on. If nothing matches, the selection is left unchanged and the
            // command is still tried.
            List<ElementId> ids = SingleOrMatchingIds(doc, elementId, familyName, typeName);
            if (ids.Count > 0)
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { ids[0] });
            }

            try
            {
                // A posted command runs after this handler returns to Revit, not inside this call.
                RevitCommandId editTypeCmd = RevitCommandId.LookupPostableCommandId(PostableCommand.TypeProperties);
                if (app.CanPostCommand(editTypeCmd))
                {
                    app.PostCommand(editTypeCmd);
                    return;
                }
            }
            catch (Exception)
            {
                // Fall through to instructions dialog
            }

            // Reached when the command cannot be posted or the lookup throws. A null familyName
            // shows as an empty string in the message.
            TaskDialog.Show(UiStrings.OutlinerTypePropertiesTitle, UiStrings.OutlinerTypePropertiesMessage(familyName ?? string.Empty));
        }

        // ── Save definition out / Reload family / Replace family ─────────────

        /// <summary>Save the family's definition to a .rfa via its temporary Family Document.</summary>
        private static void ExecuteSaveOut(Document doc, string familyName, string filePath)
        {
            // Writes a loadable family's definition to filePath, overwriting any existing file.
            // Families with no Family element get a dialog saying only loadable families can be
            // saved out.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            Family target = null;
            if (familyName != null)
            {
                using (var col = new FilteredElementCollector(doc).OfClass(typeof(Family)))
                {
                    target = col.Cast<Family>().FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
                }
            }
            if (target == null)
            {
                TaskDialog.Show(UiStrings.OutlinerSaveOutTitle, UiStrings.OutlinerSaveOutLoadableOnly);
                return;
            }

            // EditFamily gives a separate family document, and the project itself is not changed
            // by saving it.
            Document familyDoc = doc.EditFamily(target);
            if (familyDoc == null)
                return;
            try
            {
                familyDoc.SaveAs(filePath, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                // Closing without saving leaves the project's copy of the family unchanged.
                familyDoc.Close(false);
            }
        }

        /// <summary>
        /// Loads the family from the .rfa. Used by Reload / Replace to identify a family by the
        /// name *inside* the file.
        /// </summary>
        private static Family TryLoadFamily(UIApplication app, Document doc, string filePath)
        {
            // The direct load is tried first; the open-and-resave fallback below runs only when it
            // returns null.
            Family family = LoadFamilyFromPath(doc, filePath);
            if (family != null)
                return family;

            // The direct load failed. Open the file as a family document, save a copy to a
            // temporary path, close it without saving, and load the copy instead.
            // The temporary file is deleted afterwards.
            string tempPath = null;
            try
            {
                ModelPath sourceModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
                Document opened = null;
                try
                {
                    // Default OpenOptions are used. An open failure is only a warning, and null is
                    // returned.
                    opened = app.Application.OpenDocumentFile(sourceModelPath, new OpenOptions());
                }
                catch (Exception openEx)
                {
                    Log.Warning($"[OutlinerContextMenu] OpenDocumentFile failed for '{filePath}': {openEx.Message}");
                    return null;
                }
                // A file that opens as a project rather than a family is closed without saving and
                // rejected.
                if (opened == null || !opened.IsFamilyDocument)
                {
                    opened?.Close(false);
                    return null;
                }
                // A GUID-based folder keeps concurrent or repeated fallbacks from sharing a file,
                // and the copy keeps the source file name, which sets the loaded family name.
                // OverwriteExistingFile only matters if the name ever collides.
                string tempDir = Path.Combine(Path.GetTempPath(), $"_replace_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);
                // The copy keeps the source file name, so the family name taken from the file
                // matches a direct load.
                tempPath = Path.Combine(tempDir, Path.GetFileName(filePath));
                try
                {
                    opened.SaveAs(tempPath, new SaveAsOptions { OverwriteExistingFile = true });
                }
                finally
                {
                    opened.Close(false);
                }
                family = LoadFamilyFromPath(doc, tempPath);
            }
            catch (Exception ex)
            {
                Log.Error($"[OutlinerContextMenu] Open-and-resave fallback failed while loading family from '{filePath}'.", ex);
            }
            finally
            {
                // Deletes the copy and then its folder. The folder delete is non-recursive, so it
                // fails with a warning if anything else is in the folder. Errors here are logged
                // and never rethrown.
                if (tempPath != null && File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                        Directory.Delete(Path.GetDirectoryName(tempPath));
                    }
                    catch (Exception delEx)
                    {
                        Log.Warning($"[OutlinerContextMenu] Could not delete temp file '{tempPath}': {delEx.Message}");
                    }
                }
            }

            // Null when both the direct load and the fallback failed.
            return family;
        }

        private static Family LoadFamilyFromPath(Document doc, string filePath)
        {
            // Loads the file in its own transaction and returns the family only when the load
            // produced one and the commit succeeded. Every failure rolls back and returns null
            // without throwing, which lets TryLoadFamily try its fallback.
            using (var tx = new Transaction(doc, UiStrings.TransactionLoadFamily))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                try
                {
                    tx.Start();
                    doc.LoadFamily(filePath, new OverwriteFamilyLoadOptions(), out Family family);
                    // No family from LoadFamily counts as a failed load and is rolled back.
                    if (family == null)
                    {
                        tx.RollBack();
                        return null;
                    }
                    return TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Load Family ({filePath})", nameof(LoadFamilyFromPath)) ? family : null;
                }
                catch (Exception ex)
                {
                    // The status check rolls back only a transaction that was actually started,
                    // since Start itself may be what threw.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    Log.Warning($"[OutlinerContextMenu] Direct LoadFamily failed for '{filePath}': {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Snapshot of Id's of family currently loaded in doc — lets a failed swap distinguish a family this call just loaded (safe to delete on cleanup) from one the document already contained (must not be deleted or damage user model).
        /// </summary>
        private static HashSet<ElementId> CollectExistingFamilyIds(Document doc)
        {
            // Ids are taken before the load, so a family id present afterwards but missing here
            // was added by this operation.
            using var col = new FilteredElementCollector(doc).OfClass(typeof(Family)); 
            return col.ToElementIds().ToHashSet();
        }

        /// <summary>
        ///  Guards replace against family types sharing a type name (which would collide in symbolsByName and cause an arbitrary re-typing).
        /// </summary>
        /// <param name="symbols"> Available family symbols </param>
        /// <param name="symbolsByName">Name-to-family-symbol lookup for successfull families, empty if there is duplicates</param>
        /// <param name="collisionDescription">Which names duplicated </param>
        private static bool TryBuildSymbolNameLookup(
            IReadOnlyList<FamilySymbol> symbols,
            out Dictionary<string, FamilySymbol> symbolsByName,
            out string collisionDescription)
        {
            // Names are grouped case-insensitively. For example, "600x600" and "600X600" form one
            // group of two and block the replace, while all-distinct names give no groups.
            List<IGrouping<string, FamilySymbol>> duplicates = symbols
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicates.Count > 0)
            {
                // On failure the out dictionary is empty rather than null, so callers can still
                // read it.
                symbolsByName = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
                // Joins each group's distinct spellings with " / " and separates groups with "; ".
                // Names "600x600", "600X600", "A", "a" give "600x600 / 600X600; A / a". The
                // Ordinal Distinct folds exact repeats, so "A", "A" gives "A".
                collisionDescription = string.Join("; ",
                    duplicates.Select(g => string.Join(" / ", g.Select(s => s.Name).Distinct(StringComparer.Ordinal))));
                return false;
            }

            // Each group here has exactly one symbol, so First returns that symbol.
            symbolsByName = symbols.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            collisionDescription = string.Empty;
            return true;
        }

        /// <summary>
        /// Deletes the just-loaded family when a replace is abandoned — but ONLY if this call just loaded it (it wasn't in the snapshot).
        /// </summary>
        private static void DiscardIfNewlyLoaded(
            Document doc,
            Family family,
            HashSet<ElementId> preExistingFamilyIds)
        {
            // A family already in the snapshot was updated in place by the load, not created, so
            // it and the user's instances of it are left alone.
            if (preExistingFamilyIds.Contains(family.Id))
            {
                Log.Warning($"[OutlinerContextMenu] Type-name collision found in '{family.Name}', but that family pre-existed in the document (LoadFamily merged into it by name) — leaving it in place rather than deleting it.");
                return;
            }

            using (var tx = new Transaction(doc, UiStrings.TransactionDiscardReplacementFamily))
            {
                RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                try
                {
                    tx.Start();
                    // Deleting the family removes its types along with it.
                    doc.Delete(family.Id);
                    TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Discard Replacement Family ({family.Name})", nameof(DiscardIfNewlyLoaded));
                }
                catch (Exception ex)
                {
                    // Cleanup failures are rolled back and logged but not rethrown, so they do not
                    // hide the original error from the caller.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    Log.Error($"[OutlinerContextMenu] Cleanup for family '{family.Name}'", ex);
                }
            }
        }

        /// <summary>
        /// Loads the file over the project's family. The family name comes from the file, not from
        /// familyName. A name mismatch only warns, and the loaded family stays in the document.
        /// </summary>
        private static void ExecuteReload(UIApplication app, Document doc, string familyName, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;
            Family loaded = TryLoadFamily(app, doc, filePath);
            if (loaded == null)
            {
                TaskDialog.Show(UiStrings.OutlinerReloadFamilyTitle, UiStrings.OutlinerReloadFamilyLoadFailed);
                return;
            }
            if (familyName != null && !string.Equals(loaded.Name, familyName, StringComparison.OrdinalIgnoreCase))
            {
                TaskDialog.Show(UiStrings.OutlinerReloadFamilyTitle, UiStrings.OutlinerReloadFamilyNameChanged(loaded.Name, familyName));
            }
        }

        /// <summary>
        /// Moves every instance of familyName onto types of the family loaded from filePath. Each
        /// instance is matched by type name, and any instance without a match gets the first new
        /// type.
        /// </summary>
        private static void ExecuteReplace(UIApplication app, Document doc, string familyName, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(familyName))
                return;
            // Snapshot before loading new family 
            HashSet<ElementId> preExistingFamilyIds = CollectExistingFamilyIds(doc);
            // The snapshot must be taken before this load, or the new family would look
            // pre-existing and DiscardIfNewlyLoaded would keep it.
            Family newFamily = TryLoadFamily(app, doc, filePath);
            if (newFamily == null)
            {
                TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilyLoadFailed);
                return;
            }

            try
            {
                Family oldFamily;
                using (var col = new FilteredElementCollector(doc).OfClass(typeof(Family)))
                {
                    oldFamily = col.Cast<Family>()
                        .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
                }
                // Returning here leaves the loaded family in the document.
                if (oldFamily == null)
                {
                    TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilyOriginalNotFound(familyName));
                    return;
                }
                // Load refreshes an existing family in place — if its name now matches the family
                // we're about to replace, it IS the same family and there's nothing to swap.
                if (newFamily.Id == oldFamily.Id)
                {
                    TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilySameName);
                    return;
                }

                // Symbol ids that do not resolve to a FamilySymbol are skipped.
                List<FamilySymbol> newSymbols = newFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(s => s != null)
                    .ToList();
                if (newSymbols.Count == 0)
                {
                    TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilyNoTypes);
                    return;
                }

                // A name collision would make the type-name mapping ambiguous, so the replace
                // stops. The family is deleted first, but only if this call added it.
                if (!TryBuildSymbolNameLookup(newSymbols, out Dictionary<string, FamilySymbol> newSymbolsByName, out string collisionNames))
                {
                    DiscardIfNewlyLoaded(doc, newFamily, preExistingFamilyIds);
                    TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilyTypeNameCollision(newFamily.Name, collisionNames));
                    return;
                }
                // The first listed new symbol receives every instance whose old type name has no
                // counterpart.
                FamilySymbol fallback = newSymbols[0];

                List<FamilyInstance> instances;
                using (var col = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
                {
                    // Instances are matched by family id, not by name, so same-named families
                    // elsewhere are not swapped.
                    instances = col.Cast<FamilyInstance>()
                        .Where(fi => fi.Symbol?.Family?.Id == oldFamily.Id)
                        .ToList();
                }
                // Returning here also leaves the loaded family in the document.
                if (instances.Count == 0)
                {
                    TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilyNoInstances(familyName));
                    return;
                }

                using (var tx = new Transaction(doc, UiStrings.TransactionReplaceFamilyWith(newFamily.Name)))
                {
                    RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                    tx.Start();
                    foreach (FamilySymbol s in newSymbols)
                    {
                        // An inactive symbol cannot be assigned to instances. All symbols are
                        // activated before the loop, and Regenerate brings the model up to date
                        // before any type is changed.
                        if (!s.IsActive) s.Activate();
                    }
                    doc.Regenerate();

                    foreach (FamilyInstance inst in instances)
                    {
                        string oldTypeName = inst.Symbol?.Name ?? "";
                        // Example: an instance of old type "900x2100" moves to the new type
                        // "900x2100" in any letter case. An old type "Custom" with no counterpart
                        // moves to the fallback symbol.
                        FamilySymbol target = newSymbolsByName.TryGetValue(oldTypeName, out FamilySymbol match)
                            ? match : fallback;
                        inst.ChangeTypeId(target.Id);
                    }
                    TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", $"Trimble ValnoTec: Replace Family → {newFamily.Name}", nameof(ExecuteReplace));
                }

                // The count is the number of instances targeted, shown whatever CheckCommit
                // reported.
                int swapped = instances.Count;
                TaskDialog.Show(UiStrings.OutlinerReplaceFamilyTitle, UiStrings.OutlinerReplaceFamilySuccess(swapped, familyName, newFamily.Name));
            }
            catch (Exception ex)
            {
                // Any failure after the load removes a newly added family, logs the error, and
                // rethrows so ExecuteOne shows the user the warning.
                DiscardIfNewlyLoaded(doc, newFamily, preExistingFamilyIds);
                Log.Error($"[OutlinerContextMenu] Replace operation failed after loading '{newFamily.Name}'", ex);
                throw;
            }
        }

        /// <summary>
        /// Swaps one family instance onto a type of the family loaded from filePath. Its type is
        /// chosen by the same case-insensitive name match as Replace, falling back to the first new
        /// type. An id that is not a FamilyInstance is refused before anything is loaded.
        /// </summary>
        private static void ExecuteReplaceOne(UIApplication app, Document doc, long elementId, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;
            if (doc.GetElement(new ElementId(elementId)) is not FamilyInstance instance)
            {
                TaskDialog.Show(UiStrings.OutlinerReplaceInstanceTitle, UiStrings.OutlinerReplaceInstanceNotReplaceable);
                return;
            }
            // Taken before the load, for the same reason as in ExecuteReplace.
            HashSet<ElementId> preExistingFamilyIds = CollectExistingFamilyIds(doc);
            Family newFamily = TryLoadFamily(app, doc, filePath);
            if (newFamily == null)
            {
                TaskDialog.Show(UiStrings.OutlinerReplaceInstanceTitle, UiStrings.OutlinerReplaceInstanceLoadFailed);
                return;
            }

            try
            {
                List<FamilySymbol> newSymbols = newFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(s => s != null)
                    .ToList();
                // Returning here leaves the loaded family in the document.
                if (newSymbols.Count == 0)
                {
                    TaskDialog.Show(UiStrings.OutlinerReplaceInstanceTitle, UiStrings.OutlinerReplaceInstanceNoTypes);
                    return;
                }
                // Same guard as Replace.
                if (!TryBuildSymbolNameLookup(newSymbols, out Dictionary<string, FamilySymbol> newSymbolsByName, out string collisionNames))
                {
                    DiscardIfNewlyLoaded(doc, newFamily, preExistingFamilyIds);
                    TaskDialog.Show(UiStrings.OutlinerReplaceInstanceTitle, UiStrings.OutlinerReplaceInstanceTypeNameCollision(newFamily.Name, collisionNames));
                    return;
                }

                string oldTypeName = instance.Symbol?.Name ?? "";
                // An instance with no symbol gets the empty name, which can only match a type with
                // an empty name, so it normally takes newSymbols[0].
                FamilySymbol target = newSymbolsByName.TryGetValue(oldTypeName, out FamilySymbol match)
                    ? match : newSymbols[0];

                using (var tx = new Transaction(doc, UiStrings.TransactionReplaceFamilyInstance))
                {
                    RevitFailureLogger.Attach(tx, "OutlinerContextMenu");
                    tx.Start();
                    // Only the chosen symbol is activated, and the model is regenerated only when
                    // an activation actually happened.
                    if (!target.IsActive) { target.Activate(); doc.Regenerate(); }
                    instance.ChangeTypeId(target.Id);
                    TransactionLogging.CheckCommit(tx.Commit(), "OutlinerContextMenu", "Trimble ValnoTec: Replace Family Instance", nameof(ExecuteReplaceOne));
                }
            }
            catch (Exception ex)
            {
                // Any failure after the load deletes a newly added family, logs the error, and
                // rethrows to ExecuteOne.
                DiscardIfNewlyLoaded(doc, newFamily, preExistingFamilyIds);
                Log.Error($"[OutlinerContextMenu] Replace operation failed after loading '{newFamily.Name}'", ex);
                throw;
            }
        }

    }
}
