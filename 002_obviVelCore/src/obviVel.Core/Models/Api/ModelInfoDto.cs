namespace obviVel.Core.Models.Api;

/// <summary>
/// One catalog entry per model. Pricing and dimension members are null, and SupportedImageSizes is
/// empty, when the server omits them. Readers must check them before use, and CreditCost is only a
/// fallback for servers that do not send ImageSizePricing.
/// </summary>
public class ModelInfoDto
{
    public required string ModelId { get; set; }
    public required string Provider { get; set; }
    public required string DisplayName { get; set; }
    public bool IsActive { get; set; }

    // Render pricing — old single-target field (deprecated). New contract uses
    // ImageSizePricing instead.
    public decimal? CreditCost { get; set; }

    /// <summary>Per-imageSize credit pricing. Null when the server doesn't send it.</summary>
    public Dictionary<string, decimal>? ImageSizePricing { get; set; }

    /// <summary>Image sizes this model can render at. Empty when the server doesn't send it.</summary>
    public List<string> SupportedImageSizes { get; set; } = new();

    /// <summary>Default image size when none is specified. Defaults to "1K" for legacy servers.</summary>
    public string DefaultImageSize { get; set; } = "1K";

    /// <summary>Upscale pricing: (UpscaleLevel → (ImageSize → credit cost)).</summary>
    public Dictionary<string, Dictionary<string, decimal>>? UpscaleScalePricing { get; set; }

    /// <summary>
    /// Translation tier 별 단가.
    ///   * `refImage` — 참조 이미지 1장 당
    ///   * `geomCtrl` — Depth / Edges / ID Pass 등 geometry 컨트롤 이미지 1장 당
    ///   * `prompt100` — 입력 텍스트 100자 당
    /// 구버전 서버는 null.
    /// </summary>
    public Dictionary<string, decimal>? TranslationPricing { get; set; }

    /// <summary>Output dimensions per (ImageSize, AspectRatio). Null for legacy servers.</summary>
    public OutputDimensionsDto? OutputDimensions { get; set; }
}
