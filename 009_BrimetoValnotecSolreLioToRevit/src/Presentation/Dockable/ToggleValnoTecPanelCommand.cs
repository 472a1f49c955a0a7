/*
 * Revit external command that toggles the ValnoTec dockable pane for a signed-in user only: it
 * asks the login service from the authentication service provider whether a session exists, and if
 * not shows a sign-in dialog and returns Cancelled. A failed toggle returns Failed, and only a
 * successful one is reported.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

[Transaction(TransactionMode.Manual)]
public class ToggleValnoTecPanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The application is captured before the sign-in check, so it is stored even when the
        // command ends as Cancelled.
        ValnoTecPanelController.CaptureUIApplication(commandData.Application);

        var authService = ServiceContainer.AuthenticationServiceProvider()
            .GetRequiredService<ILoginService>();
        if (!authService.IsLoggedIn)
        {
            TaskDialog.Show(UiStrings.CommandNotSignedInTitle,
                UiStrings.CommandSignInBeforeValnoTecPanel);
            return Result.Cancelled;
        }

        if (!ValnoTecPanelController.TryTogglePane())
            return Result.Failed;

        PanelToggleTelemetry.Report(analytics => analytics.TrackValnoTecPanelToggled());
        return Result.Succeeded;
    }
}
