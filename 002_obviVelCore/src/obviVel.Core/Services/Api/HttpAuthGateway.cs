/*
 * Wraps a single HttpClient with a two-minute timeout and a user agent built from the plug-in,
 * Rhino and platform versions. SendAuthorizedAsync is the main path: it makes sure a usable token
 * exists, builds a new request from the factory on each attempt, attaches the bearer token and,
 * after a first 401, refreshes and tries exactly once more. RefreshAsync is serialized by a
 * semaphore and clears the stored tokens when no refresh is possible or the server rejects it with
 * a 4xx. Token state lives in IApiSettings and is shared with its callers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using obviVel.Core.Models.Api;

namespace obviVel.Core.Services.Api;

/// <summary>
/// The one HTTP client of the plug-in: bearer token on every API call, one token refresh and
/// retry on 401, server <c>detail</c> texts as <see cref="BackendApiException"/>.
/// </summary>
public sealed class HttpAuthGateway : IHttpAuthGateway
{
    private readonly IApiSettings _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// One permit, so only one refresh request can be in flight; the others wait and then reuse its
    /// result.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public HttpAuthGateway(IApiSettings settings, AssemblyVersionInfo versionInfo)
    {
        _settings = settings;
        // When this timeout expires, HttpClient throws a cancellation exception although the
        // caller's token was not cancelled.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        _http.DefaultRequestHeaders.UserAgent.TryParseAdd(
            $"obviVel/{versionInfo.PluginVersion} (Rhino {versionInfo.RhinoVersion}; {versionInfo.Platform})");
    }

    /// <summary>
    /// Snake case maps AccessToken to access_token and RefreshExpiresIn to refresh_expires_in, for
    /// requests and responses alike.
    /// </summary>
    public JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// A trailing slash on the base is dropped, so each path must start with '/' to join cleanly.
    /// </summary>
    public string AbsoluteUrl(string path) => _settings.ApiBaseUrl.TrimEnd('/') + path;

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        _http.SendAsync(request, ct);

    public async Task<T?> SendAuthorizedAsync<T>(
        Func<HttpRequestMessage> requestFactory,
        Func<HttpResponseMessage, Task<T?>> handler,
        CancellationToken ct)
    {
        // When settings are not logged in, a refresh is tried first, and only if it fails is the
        // call refused without sending anything.
        if (!_settings.IsLoggedIn && !await RefreshAsync(_settings.AccessToken, ct).ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException("Login required");
        }

        // The factory is called on every attempt because an HttpRequestMessage cannot be sent
        // twice.
        for (var attempt = 0; ; attempt++)
        {
            // Read again on each attempt, so the retry carries the token that RefreshAsync just
            // stored.
            var token = _settings.AccessToken;
            using var request = requestFactory();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Only the first 401 triggers a refresh; a 401 on the retry goes to the handler like
            // any other response.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The failed token is passed so a refresh already done by another caller is reused
                // instead of repeated.
                if (!await RefreshAsync(token, ct).ConfigureAwait(false))
                {
                    throw new UnauthorizedAccessException(
                        await ParseErrorAsync(response, ct).ConfigureAwait(false) ?? "Login required");
                }

                continue;
            }

            // The response is disposed when this returns, so the handler must read its content
            // before finishing.
            return await handler(response).ConfigureAwait(false);
        }
    }

    public Task<TResponse?> PostAuthorizedJsonAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct) =>
        SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, AbsoluteUrl(path))
            {
                Content = JsonContent.Create(body, options: JsonOptions),
            },
            async response =>
            {
                await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, ct).ConfigureAwait(false);
            },
            ct);

    public async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var message = await ParseErrorAsync(response, ct).ConfigureAwait(false);
        // Without a parsed message the text falls back to the status code, e.g. "HTTP 404".
        throw new BackendApiException(response.StatusCode, message ?? $"HTTP {(int)response.StatusCode}");
    }

    public async Task<string?> ParseErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Order of choices: an empty body gives the reason phrase (which can be null), a string
        // detail field gives that detail, anything else gives the raw body.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return response.ReasonPhrase;
        }

        try
        {
            // For example {"detail":"Token expired"} gives "Token expired", while a list under
            // detail throws JsonException and the raw body is returned.
            var detail = JsonSerializer.Deserialize<ErrorResponseDto>(text, JsonOptions)?.Detail;
            if (!string.IsNullOrWhiteSpace(detail))
            {
                return detail;
            }
        }
        catch (JsonException)
        {
            // Not a {"detail": "..."} body (plain text, or a detail that is not a string).
        }

        return text;
    }

    public Task<bool> RefreshTokenAsync(CancellationToken ct) => RefreshAsync(_settings.AccessToken, ct);

    public async Task<byte[]?> GetByteArrayAsync(string absoluteUrl, CancellationToken ct)
    {
        // No bearer header is added; this is a plain GET to a full URL.
        using var request = new HttpRequestMessage(HttpMethod.Get, absoluteUrl);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    // Refreshes once for all callers that saw staleAccessToken fail; a refused refresh logs out.
    private async Task<bool> RefreshAsync(string? staleAccessToken, CancellationToken ct)
    {
        // Waiting can be cancelled; that throws before the try block, so Release is only called
        // after a successful wait.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If callers A and B both failed with token T and A already stored T2, B sees T2
            // differing from T and returns true without another request.
            if (_settings.IsLoggedIn && _settings.AccessToken != staleAccessToken)
            {
                return true;
            }

            if (!_settings.CanRefresh)
            {
                ClearTokens();
                return false;
            }

            // Sent with plain PostAsJsonAsync and no bearer header, since only the refresh token
            // is needed.
            using var response = await _http.PostAsJsonAsync(
                AbsoluteUrl("/auth/refresh"),
                new { RefreshToken = _settings.RefreshToken },
                JsonOptions,
                ct).ConfigureAwait(false);
            // A 4xx means the refresh token was refused, so the session ends; a 5xx instead throws
            // BackendApiException below and keeps the tokens.
            if ((int)response.StatusCode is >= 400 and < 500)
            {
                ClearTokens();
                return false;
            }

            await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
            var pair = await response.Content.ReadFromJsonAsync<TokenPairResponseDto>(JsonOptions, ct).ConfigureAwait(false)
                ?? throw new BackendApiException(HttpStatusCode.BadGateway, "Empty response from /auth/refresh");
            // The new pair is stored and saved while the lock is still held, so waiting callers
            // see it in the check above.
            _settings.SetTokens(pair.AccessToken, pair.RefreshToken, pair.ExpiresIn, pair.RefreshExpiresIn);
            _settings.Save();
            return true;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private void ClearTokens()
    {
        // Skips saving when there is nothing to clear, so repeated failures don't rewrite
        // settings.
        if (_settings.AccessToken is null && _settings.RefreshToken is null)
        {
            return;
        }

        _settings.ClearTokens();
        _settings.Save();
    }
}
