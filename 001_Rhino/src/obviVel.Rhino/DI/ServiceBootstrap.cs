/*
 * Builds a dependency injection container in which every service is a singleton, then hands the
 * finished provider to ServiceContainer. Host adapters such as settings, viewport, capture and
 * render settings sit beside Core API clients and orchestration services. Most types are built by
 * the container from their constructors. The settings service, version info, API settings, auth
 * gateway and version gate are created explicitly. Initialize must run before anything resolves
 * from ServiceContainer, and Shutdown hands teardown back to the same container.
 */
using obviVel.Core.DI;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Rhino.Services;
using Rhino.PlugIns;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.DI;

public static class ServiceBootstrap
{
    public static void Initialize(PlugIn plugin)
    {
        var services = new ServiceCollection();

        // Registered as a ready-made instance because its constructor needs the PlugIn, which the
        // container cannot supply, so it exists before any other service.
        services.AddSingleton<ISettingsService>(new RhinoSettingsService(plugin));
        services.AddSingleton<ILocalizer, RhinoLocalizer>();
        services.AddSingleton<IImageProcessor, ImageProcessor>();
        services.AddSingleton<IViewportService, RhinoViewportService>();
        services.AddSingleton<ICaptureService, RhinoCaptureService>();
        services.AddSingleton<IImageConformService, RhinoImageConformService>();
        services.AddSingleton<IHistoryService, FileHistoryService>();
        services.AddSingleton<IRhinoRenderSettingsService, RhinoRenderSettingsService>();
        services.AddSingleton<IUiScheduler, EtoUiScheduler>();
        // Registered under the factory's return type, AssemblyVersionInfo, which is the type that
        // the gateway registration below resolves.
        services.AddSingleton(_ => RhinoVersionInfoFactory.Create(plugin.GetType().Assembly));
        // Loaded through the ISettingsService registered above, once, when first resolved, with
        // seedDefaults set to true.
        services.AddSingleton<IApiSettings>(sp =>
            RhinoApiSettings.Load(sp.GetRequiredService<ISettingsService>(), seedDefaults: true));
        services.AddSingleton<IHttpAuthGateway>(sp => new HttpAuthGateway(
            sp.GetRequiredService<IApiSettings>(),
            sp.GetRequiredService<AssemblyVersionInfo>()));
        services.AddSingleton<IAuthApiClient, AuthApiClient>();
        services.AddSingleton<IRenderApiClient, RenderApiClient>();
        services.AddSingleton<IPromptPresetService, PromptPresetApiClient>();
        services.AddSingleton<IStylePresetService, StylePresetApiClient>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IModelCatalog, ModelCatalogService>();
        services.AddSingleton<IPluginVersionGate>(sp => new AllowPluginVersionGate(
            sp.GetRequiredService<IUiScheduler>()));
        services.AddSingleton<IRenderOrchestrator, RenderOrchestrator>();
        services.AddSingleton<ILocalQueueService, LocalQueueService>();
        services.AddSingleton<IQueueIntakeService, QueueIntakeService>();

        // The provider is built only after every registration, so anything added to the collection
        // later would not be visible.
        ServiceContainer.Initialize(services.BuildServiceProvider());
    }

    public static void Shutdown()
    {
        ServiceContainer.Shutdown();
    }
}
