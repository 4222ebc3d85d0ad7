namespace obviVel.Core.Models;

public static class QualityLevelExtensions
{
    /// <summary>The quality as the user sees it: its image size ("512", "1K", "2K", "4K").</summary>
    public static string ToDisplayLabel(this QualityLevel quality) => quality.ToImageSize().ToDisplayLabel();
}
