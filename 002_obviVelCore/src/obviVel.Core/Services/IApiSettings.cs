/*
 * Holds the API and web base addresses, the access and refresh tokens with their expiry times, and
 * the user email, and raises TokensCleared.
 */
namespace obviVel.Core.Services;

public interface IApiSettings
{
    string ApiBaseUrl { get; set; }
    string WebBaseUrl { get; }

    string? AccessToken { get; }
    string? RefreshToken { get; }
    DateTime AccessTokenExpiry { get; }
    DateTime RefreshTokenExpiry { get; }

    string? UserEmail { get; set; }
    bool IsLoggedIn { get; }
    bool CanRefresh { get; }

    event Action? TokensCleared;

    /// <summary>
    /// Lifetimes arrive as counts of seconds, while the expiry properties are DateTime values.
    /// </summary>
    void SetTokens(string accessToken, string refreshToken, int expiresInSeconds, int refreshExpiresInSeconds);
    void ClearTokens();
    void Save();
}
