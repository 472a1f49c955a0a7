using System.Windows.Threading;
using DomainLog = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

// Fire-and-forget posting of a UI callback from a context that must not block (Revit event
// handlers, worker threads). Exceptions thrown by the callback are logged.
internal static class UiDispatch
{
    public static void PostToUi(this Dispatcher? dispatcher, string tag, System.Action body)
    {
        // With no dispatcher the callback is dropped silently rather than run on the current
        // thread.
        if (dispatcher is null)
        {
            return;
        }

        // BeginInvoke queues the callback and returns at once; the returned operation is
        // discarded, so callers never wait on or observe completion.
        _ = dispatcher.BeginInvoke(() =>
        {
            try
            {
                body();
            }
            catch (System.Exception ex)
            {
                DomainLog.Error(tag + " UI callback", ex);
            }
        });
    }
}
