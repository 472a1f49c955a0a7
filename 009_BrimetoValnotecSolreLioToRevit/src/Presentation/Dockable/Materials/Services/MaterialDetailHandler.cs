using System;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Extracts full detail for a single <see cref="Material"/> element.
///
/// Designed to run on the Revit API thread (OnIdle via the ExternalEvent pipeline),
/// triggered by: <c>DockablePageExternalEventBridge.MaterialDetail.Raise()</c>
/// </summary>
public sealed class MaterialDetailHandler : IExternalEventHandler
{
    private const string LogTag = "[MaterialDetail]";

    /// <summary>
    /// The field starts at -1 until a caller sets the id. Interlocked reads and writes keep the
    /// 64-bit value from tearing when the UI thread writes it while the API thread reads it.
    /// </summary>
    private long _materialId = -1L;

    /// <summary>
    /// The material element ID to extract, as the raw <c>long</c> accepted by
    /// <see cref="Autodesk.Revit.DB.ElementId(long)"/>. Set before raising the event.
    /// </summary>
    public long MaterialId
    {
        get => Interlocked.Read(ref _materialId);
        set => Interlocked.Exchange(ref _materialId, value);
    }

    /// <summary>
    /// Callback dispatched back on the WPF UI thread once the detail is ready.
    /// </summary>
    public Action<MaterialDetailModel>? Callback { get; set; }

    /// <summary>WPF dispatcher; required — must be set before raising the event.</summary>
    public Dispatcher? UiDispatcher { get; set; }

    /// <inheritdoc />
    public string GetName() => nameof(MaterialDetailHandler);

    /// <inheritdoc />
    public void Execute(UIApplication app)
    {
        try
        {
            if (!ActiveDocumentGuard.TryGetModelDocument(app, out Document? doc)) return;
            if (Callback == null || UiDispatcher == null) return;

            // MaterialId is read once here, so a change made after this point applies only to the
            // next raise.
            MaterialDetailModel detail = MaterialExtractor.GetMaterialDetail(doc!, new ElementId(MaterialId));

            // Callback may be nulled between the guard above and the lambda; capturing the local is safe.
            System.Action<MaterialDetailModel> cb = Callback;
            UiDispatch.PostToUi(
                UiDispatcher!,
                LogTag,
                () => cb(detail));
        }
        catch (Exception ex)
        {
            // This log re-reads MaterialId, so it may show a newer id than the one that failed.
            Log.Error(LogTag + $" Fetching material {MaterialId}", ex);
        }
    }
}
