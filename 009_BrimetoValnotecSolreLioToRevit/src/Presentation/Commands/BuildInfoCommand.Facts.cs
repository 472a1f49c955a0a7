using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

/// <summary>What the Info window reports, gathered from the sign-in services before the window opens.</summary>
public partial class BuildInfoCommand
{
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
