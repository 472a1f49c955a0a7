/*
 * Re-reads the active document's current Revit selection on the API thread and hands the resolved
 * result to Callback through the UI dispatcher. It returns without posting when there is no usable
 * project document or when no callback or dispatcher is set. Any exception is logged.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services
{
    /// <summary>
    /// External handler that re-resolves the current selection after a document change
    /// (element edited or deleted) and posts the result back to the UI thread.
    /// </summary>
    internal sealed class EntityInfoRefreshHandler : IExternalEventHandler
    {
        public Action<SelectionResolution> Callback { get; set; }
        public Dispatcher UiDispatcher { get; set; }

        public string GetName() => "Trimble ValnoTec Entity Info Refresh";

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (uidoc == null || doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
                    return;

                if (Callback == null || UiDispatcher == null) return;

                // Unlike the edit handler's refresh, this uses the live selection rather than a
                // stored id list, and it passes no sequence number.
                SelectionResolution resolution = ElementInspector.ResolveSelection(doc, uidoc.Selection.GetElementIds());
                // Copying Callback into a local means the posted lambda keeps this callback even
                // if the property is replaced before the UI thread runs it.
                var cb = Callback;
                UiDispatch.PostToUi(UiDispatcher, "[EntityInfoRefresh]", () => cb(resolution));
            }
            catch (Exception ex)
            {
                Log.Error("[EntityInfoRefresh] Refreshing selection after document change", ex);
            }
        }
    }
}
