using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Enumerates all keynote entries from the document's current keynote table and returns
/// a read-only snapshot: document table only — the Keynote tab is independent of material identity.
///
/// Designed to run on the Revit API thread, triggered by:
///   <c>DockablePageExternalEventBridge.KeynoteEntries.Raise()</c>
/// </summary>
public sealed class KeynoteEntriesHandler : IExternalEventHandler
{
    private const string LogTag = "[KeynoteEntries]";

    /// <summary>
    /// Callback dispatched back on the WPF UI thread once the entries are collected.
    /// Called with an empty list if the keynote table cannot be read.
    /// </summary>
    public Action<IReadOnlyList<KeynoteEntryModel>>? Callback { get; set; }

    /// <summary>WPF dispatcher; required — must be set before raising the event.</summary>
    public Dispatcher? UiDispatcher { get; set; }

    /// <inheritdoc />
    public string GetName() => nameof(KeynoteEntriesHandler);

    /// <inheritdoc />
    public void Execute(UIApplication app)
    {
        try
        {
            if (!ActiveDocumentGuard.TryGetModelDocument(app, out Document? doc)) return;
            // Like a missing document, a missing callback or dispatcher means no reply; failures
            // inside the table read still send an empty list.
            if (Callback == null || UiDispatcher == null) return;

            List<KeynoteEntryModel> entries = [];
            // This inner catch keeps a table read failure from skipping the callback, so the panel
            // receives an empty or partial list instead of nothing.
            try
            {
                KeynoteTable? doc_keynote_table = KeynoteTable.GetKeynoteTable(doc!);
                // A document with no keynote table yields an empty list.
                if (doc_keynote_table is not null)
                {
                    foreach (Autodesk.Revit.DB.KeyBasedTreeEntry entry in ((Autodesk.Revit.DB.KeyBasedTreeEntryTable)doc_keynote_table).GetKeyBasedTreeEntries())
                    {
                        // Entries that are not KeynoteEntry, or that have a blank key, are
                        // skipped; keynote text that is null becomes an empty string.
                        if (entry is not KeynoteEntry k || string.IsNullOrWhiteSpace(k.Key)) continue;
                        entries.Add(new KeynoteEntryModel
                        {
                            Key = k.Key,
                            Text = k.KeynoteText ?? string.Empty,
                        });
                    }
                }
            }
            catch (Exception ktEx)
            {
                Log.Error(LogTag + " Reading keynote table", ktEx);
            }

            // The local copy keeps the posted lambda bound to the callback that passed the guard.
            System.Action<IReadOnlyList<KeynoteEntryModel>> cb = Callback;
            IReadOnlyList<KeynoteEntryModel> result = entries.AsReadOnly();
            UiDispatch.PostToUi(UiDispatcher!, LogTag, () => cb(result));
        }
        catch (Exception ex)
        {
            Log.Error(LogTag + " Fetching keynote entries", ex);
        }
    }
}
