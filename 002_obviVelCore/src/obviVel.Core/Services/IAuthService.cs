/*
 * Defines the login error categories and the auth service contract, which exposes login state and
 * user email and raises AuthStateChanged.
 */
namespace obviVel.Core.Services;

public enum LoginErrorKind
{
    None,
    InvalidCredentials,
    InactiveAccount,
    ValidationFailed,
    NetworkError,
    Timeout,
    ServerError,
    Unknown,
    InvalidAddress,
    HostUnreachable,
    Canceled
}

public interface IAuthService
{
    bool IsLoggedIn { get; }
    string? UserEmail { get; }

    Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a bool that tells whether the session is authenticated once the call finishes.
    /// </summary>
    Task<bool> EnsureAuthenticatedAsync(CancellationToken ct = default);

    event Action? AuthStateChanged;
}
