namespace Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

using System;
using System.Threading;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Application;
using Data.Converters;
using Data.Converters.Interfaces;
using Data.Revit;
using Data.Revit.FamilyRepository;
using Data.SolreLio;
using Domain;
using Domain.Convertors;
using Domain.Model;
using Domain.Registry;
using Domain.Repository;
using Domain.UseCase;

/// <summary>
/// The composition root. An import gets a provider of its own (<see cref="BuildServiceProvider"/>),
/// disposed when the import ends, so its repositories, registries and caches live exactly as long
/// as the run; the converters are shared for the session. Sign-in and cloud services are added
/// in another part of this class.
/// </summary>
public static partial class ServiceContainer
{
    private static readonly Lazy<ServiceProvider> s_convertors = new(() =>
    {
        var services = new ServiceCollection();
        services.AddSingleton<IRvtTrbConverter, RvtSolreLioConverter>();
        services.AddSingleton<IValnoTecToSolreLioConverter, ValnoTecSolreLioConverter>();
        return services.BuildServiceProvider();
    });

    /// <summary>The converters between Revit documents and model files, shared for the session.</summary>
    public static IServiceProvider ConvertorServiceProvider() => s_convertors.Value;

    /// <summary>
    /// The services of one import of <paramref name="trbPath"/> into the active document of
    /// <paramref name="application"/>. The caller adds what only it has (the progress reporter)
    /// through <paramref name="configure"/>. The import is cancelled through that progress
    /// reporter; <paramref name="cancellationToken"/> is taken for callers that hold one and is not
    /// read by the import services.
    /// </summary>
    public static ServiceProvider BuildServiceProvider(
        string trbPath,
        UIApplication application,
        IImportSettings settings,
        Action<IServiceCollection> configure,
        CancellationToken? cancellationToken = null,
        ImportSelectionResult importSelection = null)
    {
        var selection = importSelection ?? ImportSelectionResult.All;
        var services = new ServiceCollection();

        services.AddSingleton(application);
        services.AddSingleton(settings);
        services.AddSingleton(selection);
        services.AddSingleton<IShapeTypeResolver>(new SelectionShapeTypeResolver(selection));

        // The source: the model file read into domain elements.
        services.AddSingleton<ISourceRepository>(provider => new SolreLioRepository(
            trbPath,
            application.Application.ShortCurveTolerance,
            settings.MaxFacesForFloorProcessing,
            settings.seperateLayer,
            selection,
            provider.GetRequiredService<IShapeTypeResolver>()));

        // The target: the Revit document, with the hole registries the walls and openings share.
        services.AddSingleton<WallHoleRegistry>();
        services.AddSingleton<DoorHoleRegistry>();
        services.AddSingleton<SharedParameterService>();
        services.AddSingleton<ITargetRepository, RevitRepository>();

        // The use cases.
        services.AddSingleton<ISystemMemoryReader, SystemMemoryReader>();
        services.AddSingleton(provider => new ImportMemoryGuard(provider.GetRequiredService<ISystemMemoryReader>()));
        services.AddSingleton<ILoadWallUseCase, LoadWallUseCase>();
        services.AddSingleton<ILoadCurtainWallUseCase, LoadCurtainWallUseCase>();
        services.AddSingleton<ILoadFloorUseCase, LoadFloorUseCase>();
        services.AddSingleton<ILoadCeilingUseCase, LoadCeilingUseCase>();
        services.AddSingleton<ILoadRoofUseCase, LoadRoofUseCase>();
        services.AddSingleton<ILoadWindowUseCase, LoadWindowUseCase>();
        services.AddSingleton<ILoadDoorUseCase, LoadDoorUseCase>();
        services.AddSingleton<ILoadEntityUseCase, LoadEntityUseCase>();
        services.AddSingleton<IProcessAllEntitiesUseCase, ProcessAllEntitiesUseCase>();

        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
