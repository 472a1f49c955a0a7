using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Threading;
using System.Windows.Threading;

using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Reads the active model document's own materials (read-only, no write-lock needed — still must run
/// on the API thread, where Revit's document state is guaranteed safe to read) and hands the result to
/// the caller via a UI-thread callback.
/// </summary>
public sealed class AllMaterialsHandler : IExternalEventHandler
{
    /// <summary>
    /// -1 means "whole document"; the field is read and written through Interlocked because the
    /// caller sets it from another thread.
    /// </summary>
    private long _targetElementId = -1L;

    public Action<IReadOnlyList<MaterialInfoModel>>? Callback { get; set; }
    public Dispatcher?                               UiDispatcher { get; set; }

    /// <summary>
    /// ElementId.Value of the element whose own materials to fetch, or -1 for the whole active
    /// document's project materials — set by the caller before raising the event, consumed
    /// inside Execute().
    /// </summary>
    public long TargetElementId
    {
        get => Interlocked.Read(in _targetElementId);
        set => Interlocked.Exchange(ref _targetElementId, value);
    }

    public string GetName() => nameof(AllMaterialsHandler);

    public void Execute(UIApplication app)
    {
        try
        {
            if (!ActiveDocumentGuard.TryGetModelDocument(app, out var doc)) return;
            // Returns before any reading when there is nowhere to deliver the result.
            if (Callback == null || UiDispatcher == null) return;

            IReadOnlyList<MaterialInfoModel> materials;
            if (TargetElementId != -1L)
            {
                var element = doc.GetElement(new ElementId(TargetElementId));
                // A deleted or unknown element yields an empty list rather than an error.
                materials = element == null ? [] : MaterialExtractor.GetMaterials(doc, element);
            }
            else
            {
                materials = MaterialExtractor.GetAllProjectMaterials(doc);
            }

            // The callback is captured now so a later reassignment does not change which delegate
            // receives this result.
            var cb = Callback;
            UiDispatch.PostToUi(UiDispatcher, "[AllMaterials]", () => cb(materials));
        }
        catch (Exception ex)
        {
            Log.Error("[AllMaterials] Fetching materials", ex);
        }
    }
}
