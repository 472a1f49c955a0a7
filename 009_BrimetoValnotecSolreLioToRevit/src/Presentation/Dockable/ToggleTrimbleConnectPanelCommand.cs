/*
 * Revit external command that stores the current UI application on ConnectPanelController, then
 * toggles the Trimble Connect dockable pane, returning Failed when the toggle does not succeed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

[Transaction(TransactionMode.Manual)]
public class ToggleTrimbleConnectPanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Unlike the ValnoTec panel command, no sign-in check runs before toggling this pane.
        ConnectPanelController.CaptureUIApplication(commandData.Application);

        if (!ConnectPanelController.TryTogglePane())
            return Result.Failed;

        // Telemetry runs only on the success path, so a failed toggle is never reported to
        // analytics.
        PanelToggleTelemetry.Report(analytics => analytics.TrackConnectPanelToggled());
        return Result.Succeeded;
    }
}
