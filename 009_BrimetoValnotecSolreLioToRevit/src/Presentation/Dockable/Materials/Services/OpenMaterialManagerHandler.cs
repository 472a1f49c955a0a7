/*
 * An external event handler that asks Revit to open its material browser by posting the built-in
 * command named below. Lookup and posting failures are logged rather than thrown out of Execute.
 */
using System;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

public sealed class OpenMaterialManagerHandler : IExternalEventHandler
{
    private const string MaterialBrowserCommandId = "ID_SETTINGS_MATERIALS";

    public string GetName() => "OpenMaterialManagerHandler";

    public void Execute(UIApplication app)
    {
        try
        {
            RevitCommandId? commandId = null;
            // A failed lookup is logged and leaves commandId null, which falls through to the
            // warning branch.
            try { commandId = RevitCommandId.LookupCommandId(MaterialBrowserCommandId); }
            catch (Exception lookupEx) { Log.Error("[OpenMaterialManager] Command ID lookup", lookupEx); }

            // The post happens only when the id resolved and CanPostCommand allows it. Otherwise,
            // the warning text depends on whether the id resolved.
            if (commandId != null && app.CanPostCommand(commandId))
            {
                app.PostCommand(commandId);
            }
            else
            {
                Log.Warning($"[OpenMaterialManager] Cannot post '{MaterialBrowserCommandId}': " +
                            (commandId == null
                                ? "the command id did not resolve"
                                : "another command is already pending"));
            }
        }
        catch (Exception ex) { Log.Error("[OpenMaterialManager] PostCommand", ex); }
    }
}
