using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// External event handler that opens the Map Materials dialog.
/// Queued focus requests are coalesced; only the most recent one is used.
/// </summary>
public sealed class MapMaterialsHandler : IExternalEventHandler
{
    private const string LogTag = "[MapMaterials]";

    private readonly ConcurrentQueue<long> _queue = new();

    /// <summary>Queues a focus request.</summary>
    public void Enqueue(long focusMaterialId) =>
        _queue.Enqueue(focusMaterialId);

    /// <inheritdoc />
    public string GetName() => nameof(MapMaterialsHandler);

    /// <inheritdoc />
    public void Execute(UIApplication app)
    {
        // If nothing was queued, this starting value is never used, because the method returns
        // before the runner is called.
        long lastFocus = -1;
        bool any = false;
        // Draining the whole queue combines several raises into one dialog; only the last queued
        // material id is kept. Ids queued before or during a run are consumed by this call.
        while (_queue.TryDequeue(out long e))
        {
            lastFocus = e;
            any = true;
        }

        if (!any) return;

        try
        {
            UIDocument? uidoc = app.ActiveUIDocument;
            // Requests already dequeued are dropped when there is no active document.
            if (uidoc == null) return;

            MaterialMappingRunner runner = new();
            runner.Run(uidoc, app.Application, lastFocus);
        }
        catch (Exception ex)
        {
            Log.Error(LogTag + " Opening the Map Materials dialog", ex);
        }
    }
}
