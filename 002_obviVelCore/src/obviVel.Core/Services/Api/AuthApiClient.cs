/*
 * Wraps the account endpoints on top of IHttpAuthGateway and IApiSettings. Login posts credentials
 * without a token, stores the returned token pair and email in settings, and reports every
 * expected failure as a LoginResult with an error kind instead of throwing. Logout tells the
 * server when a refresh token exists and always clears the local tokens. GetMe and GetBalance go
 * through SendAuthorizedAsync, which adds the bearer token and retries once after a refresh; error
 * statuses surface as BackendApiException from EnsureSuccessAsync.
 */
using System.Net;
using System.Net.Http.Json;
using obviVel.Core.Models.Api;

namespace obviVel.Core.Services.Api;

/// <summary>Sign-in, token refresh, sign-out, account and credit balance (<c>/auth/*</c>, <c>/credits/balance</c>).</summary>
public sealed class AuthApiClient : IAuthApiClient
{
    private readonly IHttpAuthGateway _gateway;
    private readonly IApiSettings _settings;

    public AuthApiClient(IHttpAuthGateway gateway, IApiSettings settings)
    {
        _gateway = gateway;
        _settings = settings;
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        try
        {
            // Plain SendAsync is used because no token exists before login, so no bearer header is
            // attached.
            using var request = new HttpRequestMessage(HttpMethod.Post, _gateway.AbsoluteUrl("/auth/login"))
            {
                Content = JsonContent.Create(
                    new LoginRequestDto { Email = email, Password = password },
                    options: _gateway.JsonOptions),
            };
            using var response = await _gateway.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = await _gateway.ParseErrorAsync(response, ct).ConfigureAwait(false) ?? "";
                // The message is the server detail, the reason phrase or an empty string; e.g. a
                // 401 becomes InvalidCredentials.
                return new LoginResult(false, message, ErrorKindFor(response.StatusCode));
            }

            var pair = await response.Content.ReadFromJsonAsync<TokenPairResponseDto>(_gateway.JsonOptions, ct).ConfigureAwait(false);
            // A body that parses to JSON null counts as a server failure rather than a login.
            if (pair is null)
            {
                return new LoginResult(false, "Empty response from /auth/login", LoginErrorKind.ServerError);
            }

            // Tokens and email are saved before success is reported, so later authorized calls
            // find them.
            _settings.SetTokens(pair.AccessToken, pair.RefreshToken, pair.ExpiresIn, pair.RefreshExpiresIn);
            _settings.UserEmail = email;
            _settings.Save();
            return new LoginResult(true, "");
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            return new LoginResult(false, ex.Message, LoginErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            // Covers DNS and connection failures raised by HttpClient.
            return new LoginResult(false, ex.Message, LoginErrorKind.HostUnreachable);
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        {
            // Raised when the configured base URL does not form a valid absolute address.
            return new LoginResult(false, ex.Message, LoginErrorKind.InvalidAddress);
        }
    }

    public Task<bool> RefreshTokenAsync(CancellationToken ct = default) => _gateway.RefreshTokenAsync(ct);

    // Best effort on the server; the local tokens are cleared whatever it answers.
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // Without a stored refresh token no request is sent and only the local tokens are
            // cleared.
            if (_settings.RefreshToken is { } refreshToken)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _gateway.AbsoluteUrl("/auth/logout"))
                {
                    Content = JsonContent.Create(new { RefreshToken = refreshToken }, options: _gateway.JsonOptions),
                };
                // The response is disposed unread; its status does not affect the sign-out.
                using var response = await _gateway.SendAsync(request, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException or UriFormatException)
        {
            // Offline or wrong address: signing out locally is enough.
        }
        finally
        {
            // Also runs when an exception outside the filter escapes, so local tokens are cleared
            // in every case.
            _settings.ClearTokens();
            _settings.Save();
        }
    }

    public Task<UserDto?> GetMeAsync(CancellationToken ct = default) =>
        _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, _gateway.AbsoluteUrl("/auth/me")),
            async response =>
            {
                // A non-success status throws BackendApiException before the body is read.
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<UserDto>(_gateway.JsonOptions, ct).ConfigureAwait(false);
            },
            ct);

    public async Task<decimal> GetBalanceAsync(CancellationToken ct = default)
    {
        var dto = await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, _gateway.AbsoluteUrl("/credits/balance")),
            async response =>
            {
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<CreditBalanceDto>(_gateway.JsonOptions, ct).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
        // A body that parses to JSON null gives a balance of 0.
        return dto?.Balance ?? 0m;
    }

    /// <summary>
    /// Examples: 403 gives InactiveAccount, 422 ValidationFailed, 503 ServerError, and 404 falls
    /// through to Unknown.
    /// </summary>
    private static LoginErrorKind ErrorKindFor(HttpStatusCode status) => (int)status switch
    {
        401 => LoginErrorKind.InvalidCredentials,
        403 => LoginErrorKind.InactiveAccount,
        400 or 422 => LoginErrorKind.ValidationFailed,
        >= 500 => LoginErrorKind.ServerError,
        _ => LoginErrorKind.Unknown,
    };
}
