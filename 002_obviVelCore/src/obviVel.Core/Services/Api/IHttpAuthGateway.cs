using System.Net.Http.Json;
using System.Text.Json;
using obviVel.Core.Models.Api;

namespace obviVel.Core.Services.Api;

/// <summary>
/// Central point for sending requests with the stored tokens.
/// </summary>
public interface IHttpAuthGateway
{
    JsonSerializerOptions JsonOptions { get; }
    string AbsoluteUrl(string path);
    /// <summary>
    /// Sends the request as given, with no authorization handling.
    /// </summary>
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct);
    /// <summary>
    /// Takes a factory rather than a message because an HttpRequestMessage can be sent only once,
    /// so sending the request again needs a new one.
    /// </summary>
    Task<T?> SendAuthorizedAsync<T>(
        Func<HttpRequestMessage> requestFactory,
        Func<HttpResponseMessage, Task<T?>> handler,
        CancellationToken ct);
    Task<TResponse?> PostAuthorizedJsonAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        CancellationToken ct);
    Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct);
    /// <summary>
    /// Returns null when the body holds no readable error text.
    /// </summary>
    Task<string?> ParseErrorAsync(HttpResponseMessage response, CancellationToken ct);
    Task<bool> RefreshTokenAsync(CancellationToken ct);

    /// <summary>Bare GET on an absolute URL, no Authorization header. For presigned storage URLs
    /// (e.g. job <c>ResultUrl</c>), where the auth header would corrupt the signature.</summary>
    Task<byte[]?> GetByteArrayAsync(string absoluteUrl, CancellationToken ct);
}
