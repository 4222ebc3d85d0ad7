/*
 * Tests the auth service and the API clients over HTTP against the shared backend: login, balance
 * reads, logout revoking the refresh token, how each login failure is classed, and how failed jobs
 * and error replies become BackendApiException. Each test builds its own settings and service
 * container from the fixture. The SignedInAsync helper logs a fresh account into such a container
 * and hands the container back for the caller to dispose.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Backend;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

[Collection(BackendCollection.Name)]
public sealed class ApiClientTests(BackendFixture backend)
{
    /// <summary>
    /// The caller owns the returned ServiceProvider and must dispose it, as the test below does
    /// with its using discard.
    /// </summary>
    private async Task<(ServiceProvider Services, TestApiSettings Settings)> SignedInAsync()
    {
        var settings = backend.NewSettings();
        var services = backend.CreateServices(settings);
        var result = await services.GetRequiredService<IAuthService>().LoginAsync(backend.NewAccount(), BackendFixture.Password);
        // On failure, xUnit reports the login's error message.
        Assert.True(result.Success, result.ErrorMessage);
        return (services, settings);
    }

    [Fact]
    public async Task LoginBalanceUnpaidUntilSetAndLogoutRevokes()
    {
        var settings = backend.NewSettings();
        using var services = backend.CreateServices(settings);
        var auth = services.GetRequiredService<IAuthService>();
        var changes = 0;
        auth.AuthStateChanged += () => changes++;

        // This test logs in with the fixture's fixed account.
        var result = await auth.LoginAsync(BackendFixture.Email, BackendFixture.Password);

        Assert.True(result.Success);
        Assert.True(auth.IsLoggedIn);
        Assert.Equal(BackendFixture.Email, auth.UserEmail);
        // One successful login raises AuthStateChanged exactly once.
        Assert.Equal(1, changes);
        var api = services.GetRequiredService<IAuthApiClient>();
        // The balance reads 0 until the backend sets one, and each call reads the current value.
        Assert.Equal(0m, await api.GetBalanceAsync());
        backend.SetBalance(12.5m);
        Assert.Equal(12.5m, await api.GetBalanceAsync());
        // The fixed account is shared with other tests, so its balance goes back to 0 here.
        backend.SetBalance(0m);
        // The refresh token is read before logout, since the test later checks that this token is
        // revoked.
        var refreshToken = settings.RefreshToken;
        await auth.LogoutAsync();
        Assert.False(auth.IsLoggedIn);
        // After logout the backend store rejects the revoked refresh token with an ApiError.
        Assert.Throws<ApiError>(() => backend.Store.Refresh(refreshToken));
    }

    /// <summary>
    /// Three cases: a wrong password, an empty password, and a loopback address on which the
    /// fixture's backend is not served.
    /// </summary>
    [Theory]
    [InlineData(BackendFixture.Email, "wrong", null, LoginErrorKind.InvalidCredentials)]
    [InlineData(BackendFixture.Email, "", null, LoginErrorKind.ValidationFailed)]
    [InlineData(BackendFixture.Email, BackendFixture.Password, "http://127.0.0.1:1", LoginErrorKind.HostUnreachable)]
    public async Task LoginFailureIsMappedToItsKind(string email, string password, string? baseUrl, LoginErrorKind expected)
    {
        var settings = backend.NewSettings();
        // A null base URL keeps the fixture's address.
        settings.ApiBaseUrl = baseUrl ?? settings.ApiBaseUrl;
        using var services = backend.CreateServices(settings);

        var result = await services.GetRequiredService<IAuthService>().LoginAsync(email, password);

        Assert.False(result.Success);
        Assert.Equal(expected, result.ErrorKind);
        // A failed login stores no access token.
        Assert.Null(settings.AccessToken);
    }

    [Fact]
    public async Task FailedJobsAndErrorsCarryTheServerStatusAndDetail()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var render = services.GetRequiredService<IRenderApiClient>();
        // The backend's next job fails with this code and detail text.
        backend.Store.FailNextJob("upstream_quota_exceeded", "Upstream quota exhausted");

        // Three failure paths: a job the server fails, a result lookup for a random job id, and a
        // request for a model that is not known.
        var quota = await Assert.ThrowsAsync<BackendApiException>(() => render.GenerateImageAsync(new RenderRequest { Prompt = "x" }));
        var unknown = await Assert.ThrowsAsync<BackendApiException>(() => render.RecoverJobResultAsync(Guid.NewGuid()));
        var invalid = await Assert.ThrowsAsync<BackendApiException>(() => render.GenerateImageAsync(new RenderRequest { Model = "nope", Prompt = "x" }));

        // The quota failure comes back as 429, and the server's detail text becomes the exception
        // message.
        Assert.Equal((HttpStatusCode.TooManyRequests, "Upstream quota exhausted"), (quota.StatusCode, quota.Message));
        Assert.Equal((HttpStatusCode.NotFound, "Job not found"), (unknown.StatusCode, unknown.Message));
        // 422 has no named HttpStatusCode member, so the number is cast.
        Assert.Equal(((HttpStatusCode)422, "Unknown model 'nope'"), (invalid.StatusCode, invalid.Message));
    }
}
