using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

/// <summary>
/// Opens the Info window: the add-in build, license, and a check for newer releases.
/// </summary>
[Transaction(TransactionMode.Manual)]
public partial class BuildInfoCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var opened = InfoWindowLauncher.TryShow(
            CreateWindow,
            commandData.Application.MainWindowHandle,
            text => TaskDialog.Show(UiStrings.RibbonInfoButton, text));

        // A false result means the window could not be shown; the failure text has already gone to
        // the task dialog callback.
        return opened ? Result.Succeeded : Result.Failed;
    }

    /// <summary>Assembles the Info window and the services it reports to.</summary>
    private static InfoWindow CreateWindow()
    {
        var services = ServiceContainer.AuthenticationServiceProvider();
        var facts = GatherFacts(services);

        // Unlike the license services, the update service is required, so its absence throws and
        // the window does not open.
        return new InfoWindow(new InfoWindowViewModel(
            facts,
            updates: services.GetRequiredService<IUpdateService>(),
            telemetry: new InfoTelemetry(TryGetOptional<Domain.Analytics.IAnalyticsService>(services)),
            shell: new InfoShell()));
    }
}
