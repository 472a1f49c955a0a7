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
public class BuildInfoCommand : IExternalCommand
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

    /// <summary>What the Info window reports before it opens: version, build, license and log folder.</summary>
    internal static InfoWindowFacts GatherFacts(IServiceProvider services)
    {
        // Missing login or license services fall back to a logged-out status with no plan name
        // rather than blocking the window.
        var license = LicenseDisplay.For(
            TryGetOptional<ILoginService>(services)?.IsLoggedIn ?? false,
            TryGetOptional<ILicenseInfo>(services)?.PlanName);

        return new InfoWindowFacts(
            InstalledVersion: Assembly.GetExecutingAssembly().GetName().Version ?? new Version(),
            Build: Utils.GetBuildNumber(),
            LicenseName: license.Text,
            LogFolder: Utils.GetTempPath(),
            LicenseDetail: license.Detail);
    }

    /// <summary>
    /// Resolves an optional service, logging rather than throwing when it is unavailable
    /// so the window still opens, just without that one detail.
    /// </summary>
    private static T? TryGetOptional<T>(IServiceProvider services) where T : class
    {
        // A null return means the service is not registered; the catch covers services whose
        // construction throws.
        try { return services.GetService<T>(); }
        catch (Exception ex)
        {
            Domain.Log.Warning($"[INFO] {typeof(T).Name} is not available to the Info window: {ex.Message}");
            return null;
        }
    }
}
