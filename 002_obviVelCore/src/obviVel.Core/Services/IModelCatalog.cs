using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// Server-backed model catalog. Size, quality and price lookups are keyed by model id, and the
/// price getters return null where the server sent nothing.
/// </summary>
public interface IModelCatalog
{
    IReadOnlyList<ImageModel> AvailableModels { get; }
    ImageModel DefaultModel { get; }
    /// <summary>
    /// True when the entries come from the server rather than a local fallback.
    /// </summary>
    bool IsServerSourced { get; }

    ImageModel ResolveById(string id);
    /// <summary>
    /// Raised after the catalog changes, so cached lookups should be read again.
    /// </summary>
    event System.Action? CatalogChanged;

    /// <summary>
    /// Image sizes the specified model supports (e.g. ["1K","2K","4K"]).
    /// </summary>
    IReadOnlyList<string> GetSupportedImageSizes(string modelId);

    /// <summary>Default image size for the specified model.</summary>
    string GetDefaultImageSize(string modelId);

    /// <summary>
    /// Qualities the specified model can actually render.
    /// </summary>
    IReadOnlyList<QualityLevel> GetAvailableQualities(string modelId);

    /// <summary>
    /// Credit cost for rendering at the specified imageSize. Null when imageSize has no pricing entry.
    /// </summary>
    decimal? GetCredits(string modelId, string imageSize);

    /// <summary>Lookup (model, quality, aspect) dimensions.</summary>
    ImageDimensions GetDimensions(string modelId, QualityLevel quality, AspectRatio aspectRatio);

    /// <summary>
    /// 서버에서 받은 upscale 가격 조회. 서버 데이터 없으면 null.
    /// </summary>
    decimal? GetUpscaleCredits(UpscaleLevel level, string imageSize);

    /// <summary>
    /// Translation tier-granular 단가 — 클라이언트가 UI 체크박스 상태 + prompt 자수로 요금 합산.
    /// </summary>
    TranslationPricing GetTranslationPricing();

    /// <summary>
    /// Maps a quality tier to its canonical API image size.
    /// </summary>
    string ImageSizeForQuality(QualityLevel quality);

    /// <summary>
    /// Reverse lookup used when opening a saved image whose metadata carries only imageSize.
    /// Returns null if imageSize is unknown to this catalog.
    /// </summary>
    QualityLevel? QualityForImageSize(string imageSize);

    /// <summary>
    /// Force a refresh of the server catalog.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}
