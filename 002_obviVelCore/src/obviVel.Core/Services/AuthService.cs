/*
 * Wraps the auth API client and the settings store to report login state, log in or out, and
 * refresh tokens on demand. Every state change ends in AuthStateChanged. A login raises it only on
 * success, a logout raises it once the client call returns, and a token clear in settings raises
 * it through the handler the constructor attaches.
 */
using obviVel.Core.Models;
using obviVel.Core.Services.Api;

namespace obviVel.Core.Services;

public class AuthService : IAuthService
{
    private readonly IAuthApiClient _client;
    private readonly IApiSettings _settings;
    private readonly IUiScheduler _ui;

    public AuthService(IAuthApiClient client, IApiSettings settings, IUiScheduler ui)
    {
        _client = client;
        _settings = settings;
        _ui = ui;
        _settings.TokensCleared += OnTokensCleared;
    }

    /// <summary>
    /// A session that can still be refreshed counts as logged in, even when no current token is
    /// valid.
    /// </summary>
    public bool IsLoggedIn => _settings.IsLoggedIn || _settings.CanRefresh;

    public string? UserEmail => _settings.UserEmail;

    public event Action? AuthStateChanged;

    private void OnTokensCleared() => RaiseAuthStateChanged();

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var result = await _client.LoginAsync(email, password, ct).ConfigureAwait(false);
        if (result.Success)
            RaiseAuthStateChanged();
        return result;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await _client.LogoutAsync(ct).ConfigureAwait(false);
        RaiseAuthStateChanged();
    }

    /// <inheritdoc />
    public async Task<bool> EnsureAuthenticatedAsync(CancellationToken ct = default)
    {
        if (_settings.IsLoggedIn)
            return true;

        // The refresh call is made only when settings report a refresh is possible; otherwise this
        // returns false with no client call.
        return _settings.CanRefresh && await _client.RefreshTokenAsync(ct).ConfigureAwait(false);
    }

    private void RaiseAuthStateChanged()
    {
        // The handler is copied once, so the check and the posted call both use the same delegate
        // even if subscribers change in between.
        var handler = AuthStateChanged;
        if (handler == null)
            return;

        // The awaits above use ConfigureAwait(false), so this can run off the UI thread; it
        // invokes directly only when already on it and posts otherwise.
        if (_ui.IsOnUiThread)
        {
            handler();
            return;
        }

        _ui.Post(() => handler());
    }
}
