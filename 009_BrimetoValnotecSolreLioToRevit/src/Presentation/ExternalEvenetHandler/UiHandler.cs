using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.ExternalEvenetHandler;

/// <summary>
/// Runs actions on Revit's UI thread: <see cref="Invoke"/> queues an action from any thread and
/// raises the external event, and Revit then runs everything queued in <see cref="Execute"/>.
/// </summary>
internal sealed class UiHandler : IExternalEventHandler, IDisposable
{
    private readonly ConcurrentQueue<Action> _actions = new();
    private readonly ExternalEvent _externalEvent;

    public UiHandler()
    {
        _externalEvent = ExternalEvent.Create(this);
    }

    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _actions.Enqueue(action);
        // A refused raise leaves the action queued; the next accepted raise runs it.
        var request = _externalEvent.Raise();
        if (request != ExternalEventRequest.Accepted)
        {
            Log.Warning($"[UI] Revit did not accept the UI request ({request}); it runs with the next one.");
        }
    }

    public void Execute(UIApplication app)
    {
        while (_actions.TryDequeue(out var action))
        {
            // One failing action does not keep the ones queued after it from running.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error("[UI] A queued UI action failed.", ex);
            }
        }
    }

    public string GetName() => nameof(UiHandler);

    public void Dispose() => _externalEvent.Dispose();
}
