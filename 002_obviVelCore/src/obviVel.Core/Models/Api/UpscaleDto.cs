namespace obviVel.Core.Models.Api;

public class UpscaleRequestDto
{
    public required string ImageBase64 { get; set; }
    /// <summary>
    /// Defaults to 4, matching the X4 level that pairs with 4K in the ImageSize note below.
    /// </summary>
    public int Scale { get; set; } = 4;

    /// <summary>
    /// Selected image size (e.g. "1K" | "2K" | "4K"). Doubles as the upscale target — the plugin
    /// pairs client "2x" / "4x" levels with sizes 2K / 4K. Must be a value the server's upscale pricing
    /// catalog has a tier for.
    /// </summary>
    public required string ImageSize { get; set; }
}

public class UpscaleResponseDto
{
    public required string ImageBase64 { get; set; }
    public decimal CreditsUsed { get; set; }
}
