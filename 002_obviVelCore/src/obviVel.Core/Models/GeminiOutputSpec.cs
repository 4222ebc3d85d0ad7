/*
 * Maps a quality level to an image-size key and looks up pixel dimensions by model, size key and
 * aspect ratio. GetDimensions resolves the model id through ImageModelCatalog, converts the
 * quality with ToImageSize and reads the nested table. If the model lacks that size, it retries
 * with the model's first available quality, and only then returns 1024x1024. The tables are built
 * once in static fields and only read afterwards.
 */
using System;
using System.Collections.Generic;

namespace obviVel.Core.Models;

public static class GeminiOutputSpec
{
    public const string Size512 = "512";
    public const string Size1K = "1K";
    public const string Size2K = "2K";
    public const string Size4K = "4K";

    /// <summary>
    /// ToImageSize maps any QualityLevel value not listed here to 1K.
    /// </summary>
    private static readonly IReadOnlyDictionary<QualityLevel, string> QualityToImageSize = new Dictionary<QualityLevel, string>
    {
        [QualityLevel.Low] = Size512,
        [QualityLevel.Medium] = Size1K,
        [QualityLevel.High] = Size2K,
        [QualityLevel.Ultra] = Size4K,
    };

    /// <summary>
    /// The table is keyed by model id, then size key, then aspect ratio, and the two outer levels
    /// ignore case. Each model lists only the sizes it supports; for example, the Pro entry has no
    /// 512 row, which is why GetDimensions needs a fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>> Dimensions = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>>(StringComparer.OrdinalIgnoreCase)
    {
        [ImageModelCatalog.NanoBanana2.Id] = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase)
        {
            [Size512] = BuildSizes(512, 688, 384, 600, 448, 448, 600),
            [Size1K] = BuildSizes(1024, 1376, 768, 1200, 896, 896, 1200),
            [Size2K] = BuildSizes(2048, 2752, 1536, 2400, 1792, 1792, 2400),
            [Size4K] = BuildSizes(4096, 5504, 3072, 4800, 3584, 3584, 4800),
        },
        [ImageModelCatalog.NanoBanana2Lite.Id] = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase)
        {
            [Size1K] = BuildSizes(1024, 1376, 768, 1200, 896, 896, 1200),
        },
        [ImageModelCatalog.NanoBananaPro.Id] = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase)
        {
            [Size1K] = BuildSizes(1024, 1376, 768, 1200, 896, 896, 1200),
            [Size2K] = BuildSizes(2048, 2752, 1536, 2400, 1792, 1792, 2400),
            [Size4K] = BuildSizes(4096, 5504, 3072, 4800, 3584, 3584, 4800),
        },
        [ImageModelCatalog.NanoBanana.Id] = new Dictionary<string, IReadOnlyDictionary<AspectRatio, ImageDimensions>>(StringComparer.OrdinalIgnoreCase)
        {
            [Size1K] = new Dictionary<AspectRatio, ImageDimensions>
            {
                [AspectRatio.Square] = new(1024, 1024),
                [AspectRatio.Wide] = new(1344, 768),
                [AspectRatio.Tall] = new(768, 1344),
                [AspectRatio.Standard] = new(1184, 864),
                [AspectRatio.Portrait] = new(864, 1184),
            },
        },
    };

    public static string ToImageSize(this QualityLevel quality) =>
        QualityToImageSize.TryGetValue(quality, out var s) ? s : Size1K;

    /// <summary>
    /// Returns the size key unchanged, so the keys themselves serve as labels.
    /// </summary>
    public static string ToDisplayLabel(this string imageSize) => imageSize;

    public static ImageDimensions GetDimensions(string modelId, QualityLevel quality, AspectRatio aspectRatio)
    {
        // A null id becomes empty, and ResolveById turns that into the default model. Preview ids
        // are normalized first, so they find their current model's table.
        var resolvedModelId = ImageModelCatalog.ResolveById(modelId ?? string.Empty).Id;
        var sizeKey = ToImageSize(quality);

        if (Dimensions.TryGetValue(resolvedModelId, out var bySize)
            && bySize.TryGetValue(sizeKey, out var ar)
            && ar.TryGetValue(aspectRatio, out var dims))
        {
            return dims;
        }

        // Example: Pro with Low and Wide asks for 512, which Pro lacks. Pro's first available
        // quality is Medium, so the 1K table yields 1376x768.
        var qualities = ImageModelCatalog.GetAvailableQualities(resolvedModelId);
        var fallbackSize = (qualities.Count > 0 ? qualities[0] : QualityLevel.Medium).ToImageSize();
        // The && chain stops at the first failed check, so bySize stays null only when the model
        // id had no entry at all.
        if (bySize != null
            && bySize.TryGetValue(fallbackSize, out var fallbackAr)
            && fallbackAr.TryGetValue(aspectRatio, out var fallbackDims))
        {
            return fallbackDims;
        }

        return HardDefault;
    }

    /// <summary>
    /// Tall reuses the wide pair swapped, so 1K Wide 1376x768 gives Tall 768x1376. The square side
    /// fills both dimensions.
    /// </summary>
    private static IReadOnlyDictionary<AspectRatio, ImageDimensions> BuildSizes(
        int square, int wideW, int wideH,
        int standardW, int standardH,
        int portraitW, int portraitH) =>
        new Dictionary<AspectRatio, ImageDimensions>
        {
            [AspectRatio.Square] = new(square, square),
            [AspectRatio.Wide] = new(wideW, wideH),
            [AspectRatio.Tall] = new(wideH, wideW),
            [AspectRatio.Standard] = new(standardW, standardH),
            [AspectRatio.Portrait] = new(portraitW, portraitH),
        };

    /// <summary>
    /// Last resort when neither the requested size nor the fallback size has the aspect ratio.
    /// </summary>
    private static readonly ImageDimensions HardDefault = new(1024, 1024);
}
