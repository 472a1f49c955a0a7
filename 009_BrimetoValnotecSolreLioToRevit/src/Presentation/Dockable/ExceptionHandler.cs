/*
 * Receives exceptions raised through the workspace API handler and logs only their message as an
 * error.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Connect.WorkspaceApi;
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;
internal class ExceptionHandler : IWorkspaceApiExceptionHandler
{
    public void OnException(Exception exception)
    {
        Log.Error($"Workspace API exception: {exception.Message}");
    }
}
