namespace obviVel.Core.Models;

/// <summary>
/// Quality tokens stamped on local queue items: the image size of the quality
/// ("512", "1K", "2K", "4K"), as the render API names it.
/// </summary>
public static class QueueQuality
{
    public static string FromQualityLevel(QualityLevel quality) => quality.ToImageSize();

    public static QualityLevel ToQualityLevel(string quality) => quality switch
    {
        GeminiOutputSpec.Size512 => QualityLevel.Low,
        GeminiOutputSpec.Size2K => QualityLevel.High,
        GeminiOutputSpec.Size4K => QualityLevel.Ultra,
        _ => QualityLevel.Medium,
    };

    public static string ToDisplayLabel(string quality) => ToQualityLevel(quality).ToDisplayLabel();
}
