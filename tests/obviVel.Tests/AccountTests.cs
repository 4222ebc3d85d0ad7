/*
 * Tests sign-in through the account panel and login dialog, token storage, login error text, login
 * prompts for render and queue, and token renewal, all against the one backend that the collection
 * shares. Each test builds an AccountSession over that backend and takes its panel, catalog, auth
 * service and API client from it. Tests that depend on a balance or a style make their own account
 * with backend.NewAccount; the rest log into the fixture's fixed account or stay logged out.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.Services;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

/// <summary>
/// Every class in this xUnit collection shares one BackendFixture instance, and their tests do not
/// run in parallel with each other.
/// </summary>
[Collection(BackendCollection.Name)]
public sealed class AccountTests(BackendFixture backend)
{
    [Fact]
    public async Task LoginFillsAccountBarCatalogAndPresetsAndLogoutRestoresDefaults()
    {
        // A fresh account, so the balance and the custom style set here go to this test's user and
        // not to the fixed account that other tests log into.
        var email = backend.NewAccount();
        backend.SetBalance(7.5m, email);
        backend.Store.CreateStyle(email, "style", "Neon", "neon lights, synthwave");
        using var session = new AccountSession(backend);
        using var panel = session.Panel();
        // Before login the panel is logged out and the catalog is not yet the server's.
        Assert.False(panel.IsLoggedIn);
        Assert.False(session.Catalog.IsServerSourced);
        using var login = new LoginViewModel(session.Auth, session.Api) { Email = email, Password = BackendFixture.Password };
        var closed = false;
        login.LoginSucceeded += () => closed = true;

        await login.LoginCommand.ExecuteAsync(null);
        await panel.RefreshBalanceCommand.ExecuteAsync(null); // what the account bar does once the dialog closes

        Assert.True(closed);
        Assert.Equal((true, email, 7.5m), (panel.IsLoggedIn, panel.UserEmail, panel.CreditBalance));
        // The catalog is refilled in the background after login, so this waits for both the server
        // flag and the account's "Neon" style to show up before counting.
        await AccountSession.Until(() => session.Catalog.IsServerSourced && panel.Presets.Styles.Any(p => p.Label == "Neon"));
        // Seven styles while logged in, counting "Neon"; after logout the list drops back to the
        // six built-in names checked at the end.
        Assert.Equal(7, panel.Presets.Styles.Count);

        await panel.LogoutCommand.ExecuteAsync(null);

        // Logout clears the login flag and the balance, and it also drops the API client's access
        // token.
        Assert.Equal((false, (decimal?)null, (string?)null), (panel.IsLoggedIn, panel.CreditBalance, session.Api.AccessToken));
        // Assert.Equal compares the sequences in order, so the defaults must come back in exactly
        // this order.
        Assert.Equal(["Realism", "Watercolor", "Sketch", "Ink", "Oil", "Clay"], panel.Presets.Styles.Select(p => p.Label));
    }

    [Fact]
    public void SessionIsKeptEncryptedUnderAKeyThatTheSettingsFileDoesNotHold()
    {
        // An in-memory settings store, so the test reads the stored token strings directly.
        var settings = new MemorySettings();
        // XDG_DATA_HOME belongs to the whole process; it is saved here and put back in the finally
        // block so later tests see the original value.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        using var keys = new TempFolder();
        try
        {
            // The key that encrypts the tokens is read from under XDG_DATA_HOME, which here points
            // into this test's temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(keys.Path, "this-user"));
            // The same secret goes in as both tokens, so the two stored strings differ only if
            // neither is kept as the plain token.
            RhinoApiSettings.Load(settings, seedDefaults: false).SetTokens("same-secret", "same-secret", 3600, 7200);
            Assert.NotEqual(settings.GetString("AccessToken"), settings.GetString("RefreshToken"));
            // A second Load, using the same key folder, decrypts the stored access token back to
            // the original text.
            Assert.Equal("same-secret", RhinoApiSettings.Load(settings, seedDefaults: false).AccessToken);

            // The same settings read by the same user and machine names, without the key file that wrote them.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(keys.Path, "elsewhere"));
            // Under a different key folder the stored value cannot be decrypted, and the access
            // token reads as null instead of throwing.
            Assert.Null(RhinoApiSettings.Load(settings, seedDefaults: false).AccessToken);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public async Task WrongPasswordAndEmptyFieldsShowTheirErrorText()
    {
        using var session = new AccountSession(backend);
        using var panel = session.Panel();
        // The fixture's fixed account with a wrong password.
        using var login = new LoginViewModel(session.Auth, session.Api) { Email = BackendFixture.Email, Password = "wrong" };
        string? opened = null;
        login.OpenUrlRequested += url => opened = url;

        await login.LoginCommand.ExecuteAsync(null);
        // ResourceKey turns the error kind into the name of the localized message, so this checks
        // which text the dialog would show.
        Assert.Equal("LoginErrorInvalidCredentials", LoginErrorMessage.ResourceKey(login.ErrorKind));
        Assert.False(panel.IsLoggedIn);

        // An empty password is classed as a validation failure, not as wrong credentials.
        login.Password = "";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("LoginErrorValidationFailed", LoginErrorMessage.ResourceKey(login.ErrorKind));

        // Signup does not open a browser itself; it raises OpenUrlRequested with the backend's
        // signup address.
        login.OpenSignupCommand.Execute(null);
        Assert.Equal(backend.BaseUrl + "/signup", opened);
    }

    [Fact]
    public async Task RenderOrQueueWhileLoggedOutAsksForLogin()
    {
        using var session = new AccountSession(backend);
        using var panel = session.Panel();
        var asked = 0;
        panel.LoginRequested += () => asked++;

        // While logged out, Render raises LoginRequested once, sets the status key and starts no
        // render.
        await panel.RenderCommand.ExecuteAsync(null);
        Assert.Equal((1, "LoginRequired"), (asked, panel.StatusText));
        Assert.False(panel.IsRendering);

        // Add to queue takes the same path, so the counter reaches 2.
        await panel.AddToQueueCommand.ExecuteAsync(null);
        Assert.Equal((2, "LoginRequired"), (asked, panel.StatusText));
    }

    [Fact]
    public async Task ExpiredAccessIsRenewedQuietlyAndAnEndedSessionLogsOut()
    {
        var email = backend.NewAccount();
        backend.SetBalance(2m, email);
        // A session already logged in with the new account.
        using var session = await AccountSession.SignedInAsync(backend, email);
        using var panel = session.Panel();

        // With only the access tokens expired, the balance call renews access through the refresh
        // token, and the user stays logged in with the same balance.
        backend.Store.ExpireAccessTokens();
        await panel.RefreshBalanceAsync();
        Assert.Equal((true, 2m), (panel.IsLoggedIn, panel.CreditBalance));

        // Once the refresh tokens have expired too, renewal fails and the panel logs out, clearing
        // the balance.
        backend.Store.ExpireRefreshTokens();
        await panel.RefreshBalanceAsync();
        Assert.Equal((false, (decimal?)null), (panel.IsLoggedIn, panel.CreditBalance));
    }
}
