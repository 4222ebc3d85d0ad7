/*
 * Declares the auth calls: login, token refresh, logout, current user and credit balance, each
 * taking an optional cancellation token; refresh reports success as a bool.
 */
namespace obviVel.Core.Services.Api;

public interface IAuthApiClient
{
    Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<bool> RefreshTokenAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<Models.Api.UserDto?> GetMeAsync(CancellationToken ct = default);
    Task<decimal> GetBalanceAsync(CancellationToken ct = default);
}
