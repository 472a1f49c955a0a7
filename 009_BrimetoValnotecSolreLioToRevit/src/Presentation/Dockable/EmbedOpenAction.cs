using Brimeto.Connect.WorkspaceApi.Models;
using Newtonsoft.Json.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

/// <summary>
/// Tells an open-like action of the embedded file explorer from a plain selection, for
/// <see cref="TrimbleConnectBrowserPane"/>; it needs no window.
/// </summary>
internal static class EmbedOpenAction
{
    internal static bool IsOpenLikeEmbedAction(WorkspaceApiEventMessage evt)
    {
        try
        {
            // A file list's action is on its first row, the one the pane imports.
            var data = evt.Data.Data is JArray rows ? rows.First : evt.Data.Data;
            // Both "action" and "Action" keys are accepted. Any failure to read evt.Data
            // counts as not being an open action.
            string action = data!["action"]?.Value<string>() ?? data["Action"]?.Value<string>();
            if (string.IsNullOrEmpty(action))
            {
                return false;
            }

            return action.Equals("open", StringComparison.OrdinalIgnoreCase) ||
                   action.Equals("doubleClick", StringComparison.OrdinalIgnoreCase) ||
                   action.Equals("fileOpen", StringComparison.OrdinalIgnoreCase) ||
                   action.Equals("OPEN", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
