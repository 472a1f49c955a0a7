namespace Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Data.Analytics;
using Data.TID;
using Data.Update;
using Domain.Analytics;
using Domain.Authentication;
using Domain.Configuration;
using Domain.Info;

/// <summary>
/// The sign-in part: the session's sign-in, licence, analytics and update services, built on first
/// use and kept until <see cref="DisposeAuthenticationService"/>.
/// </summary>
public static partial class ServiceContainer
{
    private static readonly object s_authenticationGate = new();
    private static ServiceProvider s_authentication;

    /// <summary>
    /// The handler the services' HTTP requests go through; null for the platform's own. Read when
    /// the services are built.
    /// </summary>
    internal static HttpMessageHandler HttpHandler { get; set; }

    public static IServiceProvider AuthenticationServiceProvider()
    {
        lock (s_authenticationGate)
        {
            return s_authentication ??= BuildAuthenticationServices();
        }
    }

    /// <summary>Disposes the services (and with them the sign-in session); the next use builds them afresh.</summary>
    public static void DisposeAuthenticationService()
    {
        lock (s_authenticationGate)
        {
            s_authentication?.Dispose();
            s_authentication = null;
        }
    }

    private static ServiceProvider BuildAuthenticationServices()
    {
        var services = new ServiceCollection();
        var handler = HttpHandler;
        services.AddSingleton(_ => handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false));

        services.AddSingleton<TrimbleAuthenticationProvider>();
        services.AddSingleton<ILoginService, TrimbleLoginService>();
        services.AddSingleton<ILicenseInfo, TrimbleLicenseInfo>();

        services.AddSingleton<AnalyticsSalt>();
        services.AddSingleton<Anonymizer>();
        services.AddSingleton<DeviceIdProvider>();
        services.AddSingleton<AnalyticsEnrichment>();
        services.AddSingleton<IAnalyticsService, AmplitudeAnalyticsService>();

        services.AddSingleton<IUpdateService>(provider =>
            new ManifestUpdateService(provider.GetRequiredService<HttpClient>(), EnvironmentConfig.UpdateManifestUrl));
        return services.BuildServiceProvider();
    }
}
