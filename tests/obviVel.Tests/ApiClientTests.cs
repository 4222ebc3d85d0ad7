using System.Drawing;
using System.Drawing.Imaging;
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
    private async Task<(ServiceProvider Services, TestApiSettings Settings)> SignedInAsync()
    {
        var settings = backend.NewSettings();
        var services = backend.CreateServices(settings);
        var result = await services.GetRequiredService<IAuthService>().LoginAsync(backend.NewAccount(), BackendFixture.Password);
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

        var result = await auth.LoginAsync(BackendFixture.Email, BackendFixture.Password);

        Assert.True(result.Success);
        Assert.True(auth.IsLoggedIn);
        Assert.Equal(BackendFixture.Email, auth.UserEmail);
        Assert.Equal(1, changes);
        var api = services.GetRequiredService<IAuthApiClient>();
        Assert.Equal(0m, await api.GetBalanceAsync());
        backend.SetBalance(12.5m);
        Assert.Equal(12.5m, await api.GetBalanceAsync());
        backend.SetBalance(0m);
        var refreshToken = settings.RefreshToken;
        await auth.LogoutAsync();
        Assert.False(auth.IsLoggedIn);
        Assert.Throws<ApiError>(() => backend.Store.Refresh(refreshToken));
    }

    [Theory]
    [InlineData(BackendFixture.Email, "wrong", null, LoginErrorKind.InvalidCredentials)]
    [InlineData("nobody@obvivel.local", BackendFixture.Password, null, LoginErrorKind.InvalidCredentials)]
    [InlineData(BackendFixture.Email, "", null, LoginErrorKind.ValidationFailed)]
    [InlineData(BackendFixture.Email, BackendFixture.Password, "http://127.0.0.1:1", LoginErrorKind.HostUnreachable)]
    public async Task LoginFailureIsMappedToItsKind(string email, string password, string? baseUrl, LoginErrorKind expected)
    {
        var settings = backend.NewSettings();
        settings.ApiBaseUrl = baseUrl ?? settings.ApiBaseUrl;
        using var services = backend.CreateServices(settings);

        var result = await services.GetRequiredService<IAuthService>().LoginAsync(email, password);

        Assert.False(result.Success);
        Assert.Equal(expected, result.ErrorKind);
        Assert.Null(settings.AccessToken);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndTheCallRetried()
    {
        var (services, settings) = await SignedInAsync();
        using var _ = services;
        var firstToken = settings.AccessToken;
        backend.Store.ExpireAccessTokens();

        var presets = await services.GetRequiredService<IStylePresetService>().ListAsync(StylePresetKind.Style);

        Assert.Equal(6, presets.Count);
        Assert.NotEqual(firstToken, settings.AccessToken);
        Assert.True(settings.IsLoggedIn);
    }

    [Fact]
    public async Task RefusedRefreshLogsOut()
    {
        var (services, settings) = await SignedInAsync();
        using var _ = services;
        var auth = services.GetRequiredService<IAuthService>();
        var changes = 0;
        auth.AuthStateChanged += () => changes++;
        backend.Store.ExpireRefreshTokens();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => services.GetRequiredService<IAuthApiClient>().GetBalanceAsync());

        Assert.Null(settings.AccessToken);
        Assert.False(auth.IsLoggedIn);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task ServerCatalogReplacesTheFallback()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var catalog = services.GetRequiredService<IModelCatalog>();
        Assert.False(catalog.IsServerSourced);

        await catalog.RefreshAsync();

        Assert.True(catalog.IsServerSourced);
        Assert.Equal(3m, catalog.GetCredits(ImageModelIds.NanoBanana2, "2K"));
        Assert.Equal(1m, catalog.GetUpscaleCredits(UpscaleLevel.X2, "1K"));
    }

    [Fact]
    public async Task RenderJobIsPolledToItsPng()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var statuses = new List<string>();
        var request = new RenderRequest
        {
            Prompt = "a red house", Quality = QualityLevel.Low, AspectRatio = AspectRatio.Wide,
            SourceImageBase64 = Convert.ToBase64String(Png(40, 30)),
        };

        var result = await services.GetRequiredService<IRenderApiClient>().GenerateImageAsync(
            request, new SyncProgress(p => statuses.Add(p.Status)));

        Assert.Equal(["queued", "running", "succeeded"], statuses);
        Assert.Equal("image/png", result.MimeType);
        using var image = new Bitmap(new MemoryStream(Convert.FromBase64String(result.ImageBase64)));
        Assert.Equal(new Size(688, 384), image.Size);
    }

    [Fact]
    public async Task FailedJobsAndErrorsCarryTheServerStatusAndDetail()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var render = services.GetRequiredService<IRenderApiClient>();
        backend.Store.FailNextJob("upstream_quota_exceeded", "Upstream quota exhausted");

        var quota = await Assert.ThrowsAsync<BackendApiException>(() => render.GenerateImageAsync(new RenderRequest { Prompt = "x" }));
        var unknown = await Assert.ThrowsAsync<BackendApiException>(() => render.RecoverJobResultAsync(Guid.NewGuid()));
        var invalid = await Assert.ThrowsAsync<BackendApiException>(() => render.GenerateImageAsync(new RenderRequest { Model = "nope", Prompt = "x" }));

        Assert.Equal((HttpStatusCode.TooManyRequests, "Upstream quota exhausted"), (quota.StatusCode, quota.Message));
        Assert.Equal((HttpStatusCode.NotFound, "Job not found"), (unknown.StatusCode, unknown.Message));
        Assert.Equal(((HttpStatusCode)422, "Unknown model 'nope'"), (invalid.StatusCode, invalid.Message));
    }

    [Fact]
    public async Task DuplicatePresetsAreConflicts()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var prompts = services.GetRequiredService<IPromptPresetService>();
        await prompts.CreateAsync("Dusk", "evening light");

        await Assert.ThrowsAsync<PromptPresetConflictException>(() => prompts.CreateAsync("dusk", "other"));
        await Assert.ThrowsAsync<StylePresetConflictException>(() => services.GetRequiredService<IStylePresetService>()
            .CreateAsync(StylePresetKind.Style, "Copy", "pencil sketch, hand-drawn, architectural drawing, clean lines"));
    }

    [Fact]
    public async Task StylePresetPatchKeepsNullFieldsAndResetRestoresDefaults()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var styles = services.GetRequiredService<IStylePresetService>();
        var realism = (await styles.ListAsync(StylePresetKind.Style))[0];

        var updated = await styles.UpdateAsync(realism.Id, "Photo", null!);
        await styles.ResetAsync();

        Assert.Equal(("Photo", realism.PromptText), (updated.Label, updated.PromptText));
        Assert.Equal("Realism", (await styles.ListAsync(StylePresetKind.Style))[0].Label);
    }

    [Fact]
    public async Task ImportedTextFilesBecomePromptPresets()
    {
        var (services, _) = await SignedInAsync();
        using var __ = services;
        var path = Path.Combine(Path.GetTempPath(), $"night-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "moonlit facade");

        var imported = await services.GetRequiredService<IPromptPresetService>().ImportAsync([path]);
        File.Delete(path);

        Assert.Equal((Path.GetFileNameWithoutExtension(path), "moonlit facade"), (imported.Single().Name, imported.Single().Content));
    }

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.SteelBlue);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private sealed class SyncProgress(Action<RenderJobProgress> report) : IProgress<RenderJobProgress>
    {
        public void Report(RenderJobProgress value) => report(value);
    }
}
