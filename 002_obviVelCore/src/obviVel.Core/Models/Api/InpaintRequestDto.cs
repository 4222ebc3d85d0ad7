namespace obviVel.Core.Models.Api;

/// <summary>
/// mask PNG 하나로 통합, N개 region color 지원.
/// </summary>
public class InpaintRegionDto
{
    /// <summary>"#RRGGBB".</summary>
    public required string ColorHex { get; set; }

    /// <summary>해당 영역에 대한 마스킹 프롬프트.</summary>
    public required string Prompt { get; set; }
}

/// <summary>
/// The whole request uses one mask. Every Regions entry's ColorHex has to be painted in MaskBase64,
/// and its Prompt applies to that color's pixels.
/// </summary>
public class InpaintRequestDto
{
    /// <summary>모델 id.</summary>
    public required string Model { get; set; }

    /// <summary>
    /// Falls back to "1K" when the caller leaves it unset, the same as the render request.
    /// </summary>
    public string ImageSize { get; set; } = "1K";

    /// <summary>base64 PNG — 수정할 원본 렌더.</summary>
    public required string ImageBase64 { get; set; }

    /// <summary>base64 PNG — 모든 region color 를 픽셀 정확히 담은 단일 mask.</summary>
    public required string MaskBase64 { get; set; }

    /// <summary>mask 에서 사용된 각 region color + 영역별 프롬프트.</summary>
    public required IReadOnlyList<InpaintRegionDto> Regions { get; set; }
}

/// <summary>
/// CreditsUsed stays 0 when the response carries no value.
/// </summary>
public class InpaintResponseDto
{
    /// <summary>base64 PNG — 인페인팅 결과.</summary>
    public required string ImageBase64 { get; set; }

    public decimal CreditsUsed { get; set; }
}
