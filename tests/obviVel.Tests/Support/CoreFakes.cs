/*
 * In-memory fakes of the plug-in's services, for tests that run with or without the backend.
 * MemorySettings and RecordingRenderSettings store what is written to them so a test can read it
 * back; the others return fixed answers given at construction. Members a fake does not support
 * throw NotSupportedException, so a test that makes an unexpected call fails at once. ModelListApi
 * also builds sample model DTOs and a catalog refreshed from them, and Vms combines these fakes
 * into view models, passing null for services their constructors don't use.
 */
using obviVel.Core.Models;
using obviVel.Core.Models.Api;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Core.ViewModels;

namespace obviVel.Tests.Support;

public sealed class MemorySettings : ISettingsService
{
    public Dictionary<string, object> Values { get; } = new();
    /// <summary>
    /// Values are stored as object and cast on read, so reading a key through the wrong getter
    /// throws InvalidCastException.
    /// </summary>
    public string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? (string)v : defaultValue;
    public int GetInteger(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) ? (int)v : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => Values.TryGetValue(key, out var v) ? (bool)v : defaultValue;
    public void SetString(string key, string value) => Values[key] = value;
    public void SetInteger(string key, int value) => Values[key] = value;
    public void SetBool(string key, bool value) => Values[key] = value;
    public void Save() { }
}

/// <summary>Answers only the model list; the catalog tests need nothing else.</summary>
public sealed class ModelListApi(params ModelInfoDto[] models) : IRenderApiClient
{
    /// <summary>
    /// The only working member; every other call throws.
    /// </summary>
    public Task<IReadOnlyList<ModelInfoDto>> GetModelsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<ModelInfoDto>>(models);
    public Task<RenderResponse> GenerateImageAsync(RenderRequest r, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<RenderResponse> GenerateImageAsync(RenderRequest r, IProgress<RenderJobProgress> p, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<RenderResponse> GenerateImageAsync(RenderRequest r, IProgress<RenderJobProgress>? p, Action<Guid>? s, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<RenderResponse> RecoverJobResultAsync(Guid id, IProgress<RenderJobProgress>? p = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> AnalyzeStyleAsync(IReadOnlyList<string> r, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> TranslateAsync(string t, int r = 0, int g = 0, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> UpscaleAsync(string i, string s, UpscaleLevel l, IProgress<RenderJobProgress>? p, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> UpscaleAsync(string i, string s, UpscaleLevel l, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> InpaintAsync(string i, string m, IReadOnlyList<InpaintRegionDto> r, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> InpaintAsync(string i, string m, IReadOnlyList<InpaintRegionDto> r, string mo, string s, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> InpaintAsync(string i, string m, IReadOnlyList<InpaintRegionDto> r, string mo, string s, IProgress<RenderJobProgress>? p, CancellationToken ct = default) => throw new NotSupportedException();

    /// <summary>
    /// The sample lists three sizes but prices only 1K and 2K, and gives output dimensions only for
    /// 2K at 16:9.
    /// </summary>
    public static ModelInfoDto Gemini(string id = ImageModelIds.NanoBanana2) => new()
    {
        ModelId = id, Provider = "gemini", DisplayName = "Server " + id, IsActive = true,
        SupportedImageSizes = ["1K", "2K", "8K"], DefaultImageSize = "2K",
        ImageSizePricing = new() { ["1K"] = 1m, ["2K"] = 3m },
        TranslationPricing = new() { ["reference_image"] = 0.2m, ["geometry_control"] = 0.1m, ["prompt_100_chars"] = 0.05m },
        OutputDimensions = new() { ByImageSize = new() { ["2K"] = new() { ["16:9"] = new() { Width = 2000, Height = 1000 } } } },
    };

    /// <summary>
    /// Upscale pricing is keyed first by scale ("2") and then by image size.
    /// </summary>
    public static ModelInfoDto Upscaler() => new()
    {
        ModelId = ImageModelIds.Esrgan, Provider = "fal", DisplayName = "ESRGAN", IsActive = true,
        UpscaleScalePricing = new() { ["2"] = new() { ["1K"] = 0.5m } },
    };

    public static async Task<ModelCatalogService> ServerCatalogAsync()
    {
        // Refreshing from both sample models fills the catalog the same way the server list would.
        var catalog = new ModelCatalogService(new ModelListApi(Gemini(), Upscaler()), InlineUiScheduler.Instance);
        await catalog.RefreshAsync();
        return catalog;
    }
}

public sealed class FixedStylePresets(params StylePresetItem[] items) : IStylePresetService
{
    /// <summary>
    /// The accessors are empty, so subscribers are dropped and the event is never raised.
    /// </summary>
    public event Action<StylePresetKind>? PresetsChanged { add { } remove { } }
    public Task<IReadOnlyList<StylePresetItem>> ListAsync(StylePresetKind? kind = null, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<StylePresetItem>>(items.Where(p => kind == null || p.Kind == kind).ToList());
    public Task<StylePresetItem> CreateAsync(StylePresetKind k, string l, string p, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<StylePresetItem> UpdateAsync(Guid id, string l, string p, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteAsync(StylePresetKind k, Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task ResetAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

public sealed class SignedOutAuth : IAuthService
{
    public event Action? AuthStateChanged { add { } remove { } }
    public bool IsLoggedIn => false;
    public string? UserEmail => null;
    public Task<LoginResult> LoginAsync(string e, string p, CancellationToken ct = default) => throw new NotSupportedException();
    public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Always reports no session, so code that checks authentication takes its signed-out path.
    /// </summary>
    public Task<bool> EnsureAuthenticatedAsync(CancellationToken ct = default) => Task.FromResult(false);
}

public sealed class RecordingRenderSettings : IRhinoRenderSettingsService
{
    public event EventHandler<bool>? SafeFrameEnabledChanged;
    public (int Width, int Height) ImageSize { get; private set; }
    public bool GetSafeFrameEnabled() => false;
    /// <summary>
    /// Raises the event with the new value but does not store it, so GetSafeFrameEnabled still
    /// returns false.
    /// </summary>
    public void SetSafeFrameEnabled(bool enabled) => SafeFrameEnabledChanged?.Invoke(this, enabled);
    public (int Width, int Height) GetImageSize() => ImageSize;
    public void SetImageSize(int width, int height) => ImageSize = (width, height);
}

public sealed class FixedCapture(CapturedImages images) : ICaptureService
{
    public CapturedImages Capture(CaptureRequest request) => images;
    public string PickIdColor(ViewportDescriptor viewport) => "";
}

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named directory under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("obvivel-tests-").FullName;
    public string File(string name, string text = "x", DateTime? written = null)
    {
        var p = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(p, text);
        // A given timestamp overrides the file's last write time, for tests that sort or filter
        // files by age.
        if (written is { } w) System.IO.File.SetLastWriteTime(p, w);
        return p;
    }
    /// <summary>
    /// Deletes the folder recursively, along with everything tests wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>View models built with only the services their constructors touch.</summary>
public static class Vms
{
    public static MainPanelViewModel MainPanel(IModelCatalog catalog, ISettingsService settings, IStylePresetService presets, RecordingRenderSettings render)
        => new(null!, null!, settings, null!, null!, new SignedOutAuth(), null!, null!, catalog, IdentityLocalizer.Instance,
            new OutputSectionViewModel(settings), new ViewportSectionViewModel(null!, render, settings),
            new StylePresetSelectionsViewModel(presets, settings));

    public static ResultDialogViewModel Result(IModelCatalog catalog)
        => new(null!, new MemorySettings(), null!, catalog, null!, IdentityLocalizer.Instance);

    /// <summary>
    /// Its API returns no models, so a refresh brings nothing from the server.
    /// </summary>
    public static ModelCatalogService FallbackCatalog() => new(new ModelListApi(), InlineUiScheduler.Instance);
}
