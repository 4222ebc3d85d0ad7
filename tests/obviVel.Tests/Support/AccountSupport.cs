/*
 * Builds view models wired to the in-process backend through one service provider per session, for
 * tests of sign-in, settings and presets. Each session owns its provider, its TestApiSettings and
 * its MemorySettings, so tokens and stored choices never reach another session. Panel and
 * SettingsDialog take their services from this provider, and Until polls for the results of
 * reloads that the view models start without awaiting.
 */
using Microsoft.Extensions.DependencyInjection;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Core.ViewModels;
using Xunit;

namespace obviVel.Tests.Support;

/// <summary>The panel and dialogs joined to the backend stand-in the way ServiceBootstrap and MainPanelView join them.</summary>
public sealed class AccountSession : IDisposable
{
    public AccountSession(BackendFixture backend)
    {
        // The same settings object goes to the provider and to SettingsDialog, so both see the
        // same tokens.
        Api = backend.NewSettings();
        Services = backend.CreateServices(Api);
    }

    public TestApiSettings Api { get; }
    public ServiceProvider Services { get; }
    public MemorySettings Settings { get; } = new();
    public IAuthService Auth => Get<IAuthService>();
    public IModelCatalog Catalog => Get<IModelCatalog>();
    public IStylePresetService StylePresets => Get<IStylePresetService>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<AccountSession> SignedInAsync(BackendFixture backend, string email)
    {
        var session = new AccountSession(backend);
        // The session is only returned if the login succeeded; otherwise the test fails here.
        Assert.True((await session.Auth.LoginAsync(email, BackendFixture.Password)).Success);
        return session;
    }

    // The parts no account job touches (capture, history, queue) stay null.
    public MainPanelViewModel Panel()
    {
        // The capture and conform services are null, so only jobs that don't touch them can run on
        // this panel.
        var orchestrator = new RenderOrchestrator(Auth, null!, Get<IRenderApiClient>(), null!, Catalog, IdentityLocalizer.Instance);
        return new MainPanelViewModel(orchestrator, Get<IAuthApiClient>(), Settings, null!, null!, Auth, null!, null!, Catalog,
            IdentityLocalizer.Instance, new OutputSectionViewModel(Settings),
            new ViewportSectionViewModel(null!, new RecordingRenderSettings(), Settings),
            new StylePresetSelectionsViewModel(StylePresets, Settings));
    }

    public SettingsViewModel SettingsDialog(AssemblyVersionInfo? version = null) => new(Get<IAuthApiClient>(), Auth, Api, Settings,
        StylePresets, version ?? new AssemblyVersionInfo("1.0.0", "8.0.0.0", DateTime.UtcNow, "linux"));

    /// <summary>Waits for what the view models load in the background (they reload without being awaited).</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Polls for up to 600 × 25 ms = 15 s; the final assertion calls the condition without the
        // catch, so an exception still thrown at that point fails the test.
        for (var i = 0; i < 600 && !Holds(condition); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    private static bool Holds(Func<bool> condition)
    {
        try { return condition(); }
        catch (InvalidOperationException) { return false; } // a collection being refilled meanwhile
    }

    public void Dispose() => Services.Dispose();
}
