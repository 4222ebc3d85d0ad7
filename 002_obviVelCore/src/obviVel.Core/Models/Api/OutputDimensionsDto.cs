namespace obviVel.Core.Models.Api;

/// <summary>
/// Starts as an empty map, so an unknown size or ratio finds no entry instead of hitting null.
/// </summary>
public class OutputDimensionsDto
{
    /// <summary>
    /// ImageSize → AspectRatio → Dimensions. 서버에서 내려옴.
    /// 예: { "1K": { "1:1": { width: 1024, height: 1024 }, ... }, ... }
    /// </summary>
    public Dictionary<string, Dictionary<string, ImageDimensionsDto>> ByImageSize { get; set; } = new();
}
