/*
 * Starts the backend server in process once for every test in the backend collection and builds
 * client service providers pointed at it. Binding to port 0 lets the OS choose a free port, and
 * BaseUrl reads the bound address back. CreateServices registers each API client as a singleton
 * over one HttpAuthGateway, so the auth service, render client and preset clients share the tokens
 * kept in the IApiSettings passed in. TestApiSettings keeps those tokens in memory and computes
 * their expiry times from UtcNow.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Backend;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using Xunit;

namespace obviVel.Tests.Support;

[CollectionDefinition(Name)]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
    /// <summary>
    /// Must match the name given in [Collection] for a test class to share this fixture.
    /// </summary>
    public const string Name = "backend";
}

/// <summary>The backend stand-in (stubs/Backend) started once on a free loopback port.</summary>
public sealed class BackendFixture : IDisposable
{
    public const string Email = "tester@obvivel.local";
    public const string Password = "test-pass-1";
    private readonly WebApplication _app;
    /// <summary>
    /// A counter for NewAccount; the first call gives account number 1.
    /// </summary>
    private int _accounts;

    public BackendFixture()
    {
        // The arguments register one default account and set how many polls each job takes.
        _app = BackendServer.Start(["--urls", "http://127.0.0.1:0", "--account", $"{Email}:{Password}", "--job-polls", "3"]);
        Store = _app.Services.GetRequiredService<BackendStore>();
        // Only one address is passed in --urls, so the first bound URL is the one to use.
        BaseUrl = _app.Urls.First();
    }

    public string BaseUrl { get; }

    /// <summary>In-process handle: balances, extra accounts, expiring tokens, failing the next job.</summary>
    public BackendStore Store { get; }

    public TestApiSettings NewSettings() => new() { ApiBaseUrl = BaseUrl };

    public void SetBalance(decimal balance, string email = Email) => Store.SetBalance(email, balance);

    /// <summary>A fresh account (password <see cref="Password"/>), so presets and balance stay the test's own.</summary>
    public string NewAccount()
    {
        // Interlocked keeps account names unique even if two tests create accounts at the same
        // time.
        var email = $"user{Interlocked.Increment(ref _accounts)}@obvivel.local";
        Store.AddAccount(email, Password);
        return email;
    }

    /// <summary>The API services as ServiceBootstrap wires them, with RenderApiClient polling every 10 ms.</summary>
    public ServiceProvider CreateServices(IApiSettings settings)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IUiScheduler>(InlineUiScheduler.Instance);
        services.AddSingleton(settings);
        services.AddSingleton<IHttpAuthGateway>(new HttpAuthGateway(settings, new AssemblyVersionInfo("1.0.0", "8.0.0.0", DateTime.UtcNow, "linux")));
        services.AddSingleton<IAuthApiClient, AuthApiClient>();
        // A factory is used because this constructor also takes the polling interval.
        services.AddSingleton<IRenderApiClient>(sp => new RenderApiClient(sp.GetRequiredService<IHttpAuthGateway>(), TimeSpan.FromMilliseconds(10)));
        services.AddSingleton<IPromptPresetService, PromptPresetApiClient>();
        services.AddSingleton<IStylePresetService, StylePresetApiClient>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IModelCatalog, ModelCatalogService>();
        return services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // Dispose has to be synchronous, so it blocks on stopping the server and then on disposing
        // it.
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

/// <summary>IApiSettings kept in memory (the plug-in keeps them in its settings file).</summary>
public sealed class TestApiSettings : IApiSettings
{
    public string ApiBaseUrl { get; set; } = "";
    public string WebBaseUrl => ApiBaseUrl;
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public DateTime AccessTokenExpiry { get; private set; }
    public DateTime RefreshTokenExpiry { get; private set; }
    public string? UserEmail { get; set; }
    /// <summary>
    /// Logged in only while an access token exists and it has not expired.
    /// </summary>
    public bool IsLoggedIn => AccessToken != null && AccessTokenExpiry > DateTime.UtcNow;
    public bool CanRefresh => RefreshToken != null && RefreshTokenExpiry > DateTime.UtcNow;

    public event Action? TokensCleared;

    /// <summary>
    /// Expiry times are counted from now, e.g. 3600 seconds gives an expiry one hour ahead.
    /// </summary>
    public void SetTokens(string accessToken, string refreshToken, int expiresInSeconds, int refreshExpiresInSeconds)
    {
        (AccessToken, RefreshToken) = (accessToken, refreshToken);
        AccessTokenExpiry = DateTime.UtcNow.AddSeconds(expiresInSeconds);
        RefreshTokenExpiry = DateTime.UtcNow.AddSeconds(refreshExpiresInSeconds);
    }

    /// <summary>
    /// Expiry times are kept, but IsLoggedIn and CanRefresh become false because the tokens are now
    /// null.
    /// </summary>
    public void ClearTokens()
    {
        (AccessToken, RefreshToken) = (null, null);
        TokensCleared?.Invoke();
    }

    public void Save()
    {
    }
}
