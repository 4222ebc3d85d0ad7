/*
 * Keeps an in-memory catalog of image models, their image sizes, per-size credit prices, output
 * dimensions, and global upscale and translation pricing, all held in one immutable snapshot
 * record. The constructor fills that snapshot from the local model catalog, and RefreshAsync later
 * replaces it with one built from the server's model list. Each refresh swaps in a whole new
 * snapshot, so a reader that copies the reference gets one consistent set of tables. Lookups fall
 * back to local defaults or to "1K" when an id is unknown. Subscribers hear about a swap through
 * CatalogChanged, which is raised on the UI thread.
 */
using obviVel.Core.Models;
using obviVel.Core.Models.Api;
using obviVel.Core.Services.Api;

namespace obviVel.Core.Services;

/// <summary>
/// Single in-process source of truth for the model list and pricing. Defaults to the local
/// <see cref="ImageModelCatalog"/> snapshot and is refreshed from the server via
/// <see cref="RefreshAsync"/>. <see cref="CatalogChanged"/> fires on the UI thread.
/// The catalog is held in memory only and is not persisted to disk.
/// </summary>
public sealed class ModelCatalogService : IModelCatalog
{
    /// <summary>
    /// Replaced as a whole, never edited in place; volatile makes a reference written by
    /// RefreshAsync on a background thread visible to readers on other threads.
    /// </summary>
    private volatile CatalogSnapshot _snapshot;

    private readonly IRenderApiClient _api;
    private readonly IUiScheduler _ui;

    /// <summary>
    /// Keys of the server's translation pricing map; ParseTranslationPricing needs all three to be
    /// present.
    /// </summary>
    private const string TranslationReferenceImageKey = "reference_image";
    private const string TranslationGeometryControlKey = "geometry_control";
    private const string TranslationPrompt100CharsKey = "prompt_100_chars";

    public ModelCatalogService(IRenderApiClient api, IUiScheduler ui)
    {
        _api = api;
        _ui = ui;
        // Building the fallback here means every lookup has tables to read before any refresh has
        // run, or when the server cannot be reached.
        _snapshot = BuildFallbackSnapshot();
    }

    public IReadOnlyList<ImageModel> AvailableModels => _snapshot.AvailableModels;

    /// <summary>
    /// Prefers the catalog's default id if the snapshot has it, then the first listed model, then
    /// the local default; the last case only happens when the snapshot lists no models.
    /// </summary>
    public ImageModel DefaultModel =>
        _snapshot.ByModelId.TryGetValue(ImageModelCatalog.Default.Id, out CatalogEntry? e)
            ? e.Model
            : _snapshot.AvailableModels.Count > 0
                ? _snapshot.AvailableModels[0]
                : ImageModelCatalog.Default;

    /// <summary>
    /// True once the current snapshot came from the server via <see cref="RefreshAsync"/>.
    /// False while the snapshot is still the local fallback built on construction, which is
    /// also what remains when the server is unreachable.
    /// </summary>
    public bool IsServerSourced => _snapshot.IsServerSourced;

    /// <summary>Raised on the UI thread when <see cref="AvailableModels"/> changes after a successful refresh.</summary>
    public event Action? CatalogChanged;

    /// <summary>
    /// Null, empty or unknown ids all resolve to DefaultModel. The id is normalized first and then
    /// matched case-insensitively, because every ByModelId dictionary built here uses
    /// OrdinalIgnoreCase.
    /// </summary>
    public ImageModel ResolveById(string? id)
    {
        if (string.IsNullOrEmpty(id)) return DefaultModel;
        string normalized = ImageModelIds.Normalize(id);
        return _snapshot.ByModelId.TryGetValue(normalized, out CatalogEntry? entry) ? entry.Model : DefaultModel;
    }

    public IReadOnlyList<string> GetSupportedImageSizes(string modelId)
    {
        if (!_snapshot.ByModelId.TryGetValue(modelId, out CatalogEntry? e))
        {
            // An unknown id gets a fresh one-item array, so callers always receive at least one
            // size.
            return new[] { "1K" };
        }
        return e.SupportedImageSizes;
    }

    public string GetDefaultImageSize(string modelId)
    {
        return !_snapshot.ByModelId.TryGetValue(modelId, out CatalogEntry? e) ? "1K" : e.DefaultImageSize;
    }

    public IReadOnlyList<QualityLevel> GetAvailableQualities(string modelId)
    {
        if (!_snapshot.ByModelId.TryGetValue(modelId, out CatalogEntry? e))
        {
            // Unknown ids fall back to the local catalog's quality list rather than to a fixed
            // default.
            return ImageModelCatalog.GetAvailableQualities(modelId);
        }
        // Maps each supported size to a quality in the entry's order, for example ["1K", "4K"]
        // gives [Medium, Ultra]; sizes with no quality are dropped, and an empty result becomes
        // [Medium].
        var list = new List<QualityLevel>(e.SupportedImageSizes.Count);
        foreach (string sz in e.SupportedImageSizes)
        {
            QualityLevel? maybe = QualityForImageSize(sz);
            if (maybe != null)
            {
                list.Add(maybe.Value);
            }
        }
        return list.Count > 0 ? list : new List<QualityLevel> { QualityLevel.Medium };
    }

    /// <summary>
    /// Returns null for a missing id, an unknown model or a size with no price. The id is looked up
    /// as given, without the normalization that ResolveById applies. Fallback entries carry empty
    /// pricing, so this stays null until a refresh succeeds.
    /// </summary>
    public decimal? GetCredits(string? modelId, string imageSize)
    {
        if (string.IsNullOrEmpty(modelId))
        {
            return null;
        }
        return !_snapshot.ByModelId.TryGetValue(modelId, out CatalogEntry? e)
            ? null
            : e.Pricing.TryGetValue(imageSize, out decimal c) ? c : null;
    }

    public decimal? GetUpscaleCredits(UpscaleLevel level, string imageSize)
    {
        // Upscale prices are keyed first by scale factor and then by image size, for example X2
        // with "2K" reads UpscalePricing[2]["2K"].
        int scale = UpscaleScale(level);
        return _snapshot.UpscalePricing.TryGetValue(scale, out IReadOnlyDictionary<string, decimal>? bySize)
               && bySize.TryGetValue(imageSize, out decimal c)
            ? c
            : null;
    }

    private static int UpscaleScale(UpscaleLevel level)
    {
        // X2 maps to 2; every other level maps to 4.
        return level switch
        {
            UpscaleLevel.X2 => 2,
            _ => 4,
        };
    }

    public TranslationPricing? GetTranslationPricing()
    {
        return _snapshot.TranslationPricing;
    }

    public ImageDimensions GetDimensions(string modelId, QualityLevel quality, AspectRatio aspectRatio)
    {
        // Resolving first means an unknown id is looked up under the default model's id.
        ImageModel model = ResolveById(modelId);
        string imageSize = ImageSizeForQuality(quality);
        if (_snapshot.ByModelId.TryGetValue(model.Id, out CatalogEntry? entry)
            && entry.Dimensions is { } bySize)
        {
            // Tries the exact size for the quality first, for example High reads the "2K" table.
            // If that size or aspect is missing, it takes the first supported size that has the
            // aspect, which can be a size other than the one requested.
            if (bySize.TryGetValue(imageSize, out IReadOnlyDictionary<AspectRatio, ImageDimensions>? byAspect)
                && byAspect.TryGetValue(aspectRatio, out ImageDimensions dims))
            {
                return dims;
            }
            foreach (string sz in entry.SupportedImageSizes)
            {
                if (bySize.TryGetValue(sz, out byAspect)
                    && byAspect.TryGetValue(aspectRatio, out dims))
                {
                    return dims;
                }
            }
        }
        // Reached when the entry has no dimensions table or no size lists the aspect.
        return GeminiOutputSpec.GetDimensions(model.Id, quality, aspectRatio);
    }

    /// <summary>
    /// Uses the same size strings the server sends; an unlisted quality becomes "1K".
    /// </summary>
    public string ImageSizeForQuality(QualityLevel quality)
    {
        return quality switch
        {
            QualityLevel.Low => "512",
            QualityLevel.Medium => "1K",
            QualityLevel.High => "2K",
            QualityLevel.Ultra => "4K",
            _ => "1K",
        };
    }

    /// <summary>
    /// The switch compares strings exactly and case-sensitively, so "1k" returns null even though
    /// the dictionaries here ignore case. A null result is what the size and pricing filters use to
    /// drop entries.
    /// </summary>
    public QualityLevel? QualityForImageSize(string imageSize)
    {
        return imageSize switch
        {
            "512" => QualityLevel.Low,
            "1K" => QualityLevel.Medium,
            "2K" => QualityLevel.High,
            "4K" => QualityLevel.Ultra,
            _ => null,
        };
    }

    /// <summary>
    /// Any failure of the fetch, cancellation included, is swallowed and leaves the current
    /// snapshot in place.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ModelInfoDto> dtos;
        try
        {
            dtos = await _api.GetModelsAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        CatalogSnapshot newSnap = BuildSnapshotFromDtos(dtos);
        // A reply that yields no usable Gemini model is ignored, so a fallback or earlier server
        // snapshot is never replaced by an empty one.
        if (newSnap.AvailableModels.Count == 0)
        {
            return;
        }

        _snapshot = newSnap;
        // The event fires only after the new snapshot is stored, so handlers already read the new
        // tables.
        RaiseCatalogChanged();
    }

    private void RaiseCatalogChanged()
    {
        // Copying the delegate means a subscriber removed after the null check cannot make the
        // call fail.
        Action? handler = CatalogChanged;
        if (handler == null)
        {
            return;
        }
        // On the UI thread handlers run synchronously, before RefreshAsync returns; otherwise they
        // are queued and run later.
        if (_ui.IsOnUiThread)
        {
            handler();
            return;
        }
        _ui.Post(() => handler());
    }

    /// <summary>
    /// True when a rendering <see cref="ModelInfoDto.Provider"/> value denotes the Gemini
    /// family, keyed either <c>"gemini"</c> or <c>"google"</c>.
    /// </summary>
    private static bool IsGeminiProvider(string provider)
    {
        return provider.Equals("gemini", StringComparison.OrdinalIgnoreCase)
               || provider.Equals("google", StringComparison.OrdinalIgnoreCase);
    }

    private CatalogSnapshot BuildSnapshotFromDtos(IReadOnlyList<ModelInfoDto> dtos)
    {
        var models = new List<ImageModel>();
        var byModelId = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        var upscalePricing = new Dictionary<int, IReadOnlyDictionary<string, decimal>>();
        TranslationPricing? translationPricing = null;

        // An inactive entry adds nothing, not even its upscale or translation pricing. An active
        // non-Gemini entry still adds pricing but no model.
        foreach (ModelInfoDto dto in dtos)
        {
            // Only active providers drive the picker and operation pricing.
            if (!dto.IsActive)
            {
                continue;
            }

            // Upscale + translation pricing is global, not per-Gemini-model.
            if (dto.UpscaleScalePricing != null)
            {
                // Scale keys merge across entries; a later entry with the same scale replaces the
                // earlier table.
                MergeUpscalePricing(upscalePricing, dto.UpscaleScalePricing);
            }
            // The first entry whose translation map has all three keys wins; if parsing gives
            // null, later entries still get a try.
            if (translationPricing is null && dto.TranslationPricing != null)
            {
                translationPricing = ParseTranslationPricing(dto.TranslationPricing);
            }

            if (!IsGeminiProvider(dto.Provider))
            {
                continue;
            }

            // Defensive filter: only keep declared sizes that round-trip through
            // QualityForImageSize.
            var filtered = new List<string>(dto.SupportedImageSizes.Count);
            foreach (string sz in dto.SupportedImageSizes)
            {
                if (QualityForImageSize(sz) != null)
                {
                    filtered.Add(sz);
                }
            }
            // A Gemini model with no recognised size is left out of both the list and the lookup.
            if (filtered.Count == 0)
            {
                continue;
            }

            var model = new ImageModel(dto.ModelId, dto.DisplayName);
            models.Add(model);

            // The declared default is kept only if it survived the filter, matched
            // case-sensitively; otherwise the first kept size is used, for example ["2K", "4K"]
            // with a default of "1K" gives "2K".
            string defaultSize = filtered.Contains(dto.DefaultImageSize) ? dto.DefaultImageSize! : filtered[0];

            var pricing = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            if (dto.ImageSizePricing != null)
            {
                foreach (KeyValuePair<string, decimal> kv in dto.ImageSizePricing)
                {
                    // Prices for sizes outside the four known strings are dropped, so GetCredits
                    // cannot return them.
                    if (QualityForImageSize(kv.Key) != null)
                    {
                        pricing[kv.Key] = kv.Value;
                    }
                }
            }

            IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>? dimensions
                = BuildDimensionsFromDto(dto.OutputDimensions);

            byModelId[dto.ModelId] = new CatalogEntry(
                model,
                filtered,
                defaultSize,
                pricing,
                dimensions);
        }

        return new CatalogSnapshot(models, byModelId, upscalePricing, translationPricing, IsServerSourced: true);
    }

    private static void MergeUpscalePricing(
        Dictionary<int, IReadOnlyDictionary<string, decimal>> target,
        Dictionary<string, Dictionary<string, decimal>> dtoPricing)
    {
        foreach (KeyValuePair<string, Dictionary<string, decimal>> kv in dtoPricing)
        {
            // Scale keys are text; "2" becomes 2 and anything that does not parse as an integer is
            // skipped.
            if (!int.TryParse(kv.Key, out int scale))
            {
                continue;
            }
            // The inner map is copied with case-insensitive keys, so later size lookups ignore
            // case.
            target[scale] = new Dictionary<string, decimal>(kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    private static TranslationPricing? ParseTranslationPricing(Dictionary<string, decimal> dtoPricing)
    {
        // Returns null unless all three components are present.
        if (!dtoPricing.TryGetValue(TranslationReferenceImageKey, out decimal referenceImage)
            || !dtoPricing.TryGetValue(TranslationGeometryControlKey, out decimal geometryControl)
            || !dtoPricing.TryGetValue(TranslationPrompt100CharsKey, out decimal prompt100Chars))
        {
            return null;
        }
        return new TranslationPricing(referenceImage, geometryControl, prompt100Chars);
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>? BuildDimensionsFromDto(OutputDimensionsDto? dto)
    {
        // A null result makes GetDimensions go straight to GeminiOutputSpec for this model.
        if (dto == null)
        {
            return null;
        }
        var bySize = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Dictionary<string, ImageDimensionsDto>> sizeEntry in dto.ByImageSize)
        {
            var byAspect = new Dictionary<AspectRatio, ImageDimensions>();
            foreach (KeyValuePair<string, ImageDimensionsDto> aspectEntry in sizeEntry.Value)
            {
                // Unrecognised aspect strings are skipped. Size keys are kept as sent, and a size
                // whose aspects all fail to parse still gets an empty table.
                AspectRatio? ar = ParseAspectRatio(aspectEntry.Key);
                if (ar != null)
                {
                    byAspect[ar.Value] = new ImageDimensions(aspectEntry.Value.Width, aspectEntry.Value.Height);
                }
            }
            bySize[sizeEntry.Key] = byAspect;
        }
        return bySize;
    }

    private static AspectRatio? ParseAspectRatio(string s)
    {
        // Only these five exact strings are recognised; anything else, such as "21:9", gives null.
        return s switch
        {
            "1:1" => AspectRatio.Square,
            "16:9" => AspectRatio.Wide,
            "9:16" => AspectRatio.Tall,
            "4:3" => AspectRatio.Standard,
            "3:4" => AspectRatio.Portrait,
            _ => null,
        };
    }

    private static CatalogSnapshot BuildFallbackSnapshot()
    {
        var byModelId = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        // Fallback entries carry no prices and the snapshot has no upscale or translation pricing,
        // so every credit lookup returns null until a refresh succeeds.
        var models = new List<ImageModel>(ImageModelCatalog.All);
        foreach (ImageModel m in ImageModelCatalog.All)
        {
            // Use ImageModelCatalog.GetAvailableQualities so the fallback sizes match
            // the local (pre-server) state.
            var qualities = ImageModelCatalog.GetAvailableQualities(m.Id);
            // Qualities become distinct size strings, for example [Medium, High] gives ["1K",
            // "2K"]. An empty list becomes ["1K"], so sizes[0] below always exists.
            List<string> sizes = qualities
                .Select(QualityToFallbackImageSize)
                .Distinct()
                .ToList();
            if (sizes.Count == 0)
            {
                sizes = new List<string> { "1K" };
            }

            // "1K" is preferred as the default when listed; [High, Ultra] gives ["2K", "4K"] and a
            // default of "2K".
            string defaultSize = sizes.Contains("1K") ? "1K" : sizes[0];

            IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>> dims
                = BuildFallbackDimensions(m.Id, sizes);

            byModelId[m.Id] = new CatalogEntry(m, sizes, defaultSize, EmptyPricing, dims);
        }
        return new CatalogSnapshot(models, byModelId, EmptyUpscalePricing, TranslationPricing: null, IsServerSourced: false);
    }

    /// <summary>Map a <see cref="QualityLevel"/> back to its server-style image_size string.</summary>
    private static string QualityToFallbackImageSize(QualityLevel quality)
    {
        return quality switch
        {
            QualityLevel.Low => "512",
            QualityLevel.Medium => "1K",
            QualityLevel.High => "2K",
            QualityLevel.Ultra => "4K",
            _ => "1K",
        };
    }

    /// <summary>
    /// Build a per-aspect dimensions table for the fallback snapshot using the local
    /// <see cref="GeminiOutputSpec"/>, keyed by every aspect ratio so
    /// <see cref="ModelCatalogService.GetDimensions"/> can resolve without a cache miss.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>> BuildFallbackDimensions(
        string modelId,
        IReadOnlyList<string> supportedSizes)
    {
        var byImageSize = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase);
        AspectRatio[] aspectRatios = Enum.GetValues<AspectRatio>();
        foreach (string size in supportedSizes)
        {
            // Sizes with no known quality get no table, so GetDimensions reaches GeminiOutputSpec
            // for them.
            QualityLevel? quality = ImageSizeToFallbackQuality(size);
            if (quality is null)
            {
                continue;
            }
            var byAspect = new Dictionary<AspectRatio, ImageDimensions>();
            foreach (AspectRatio ar in aspectRatios)
            {
                // Every aspect value is filled in, so GetDimensions finds an exact match for any
                // listed size.
                byAspect[ar] = GeminiOutputSpec.GetDimensions(modelId, quality.Value, ar);
            }
            byImageSize[size] = byAspect;
        }
        return byImageSize;
    }

    /// <summary>Inverse of <see cref="QualityToFallbackImageSize"/> for the snapshot-internal sizes.</summary>
    private static QualityLevel? ImageSizeToFallbackQuality(string size)
    {
        return size switch
        {
            "512" => QualityLevel.Low,
            "1K" => QualityLevel.Medium,
            "2K" => QualityLevel.High,
            "4K" => QualityLevel.Ultra,
            _ => null,
        };
    }

    /// <summary>Zero-length pricing shared across every fallback <see cref="CatalogEntry"/>; never mutated.</summary>
    private static readonly IReadOnlyDictionary<string, decimal> EmptyPricing
        = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Empty upscale-pricing table for the pre-refresh fallback snapshot.</summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyDictionary<string, decimal>> EmptyUpscalePricing
        = new Dictionary<int, IReadOnlyDictionary<string, decimal>>();

    /// <summary>
    /// One model's lookup data; SupportedImageSizes keeps the server's or the fallback's order,
    /// which GetAvailableQualities and the GetDimensions size scan follow.
    /// </summary>
    internal sealed record CatalogEntry(
        ImageModel Model,
        IReadOnlyList<string> SupportedImageSizes,
        string DefaultImageSize,
        IReadOnlyDictionary<string, decimal> Pricing,
        IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>? Dimensions);

    /// <summary>
    /// Everything a reader needs is in one record, so swapping the reference changes all tables
    /// together; IsServerSourced is true only for snapshots built from the server reply.
    /// </summary>
    internal sealed record CatalogSnapshot(
        IReadOnlyList<ImageModel> AvailableModels,
        IReadOnlyDictionary<string, CatalogEntry> ByModelId,
        IReadOnlyDictionary<int, IReadOnlyDictionary<string, decimal>> UpscalePricing,
        TranslationPricing? TranslationPricing,
        bool IsServerSourced);
}
