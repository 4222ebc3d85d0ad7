/*
 * Lists the known image models and resolves ids to them. ImageModelIds holds the raw id strings
 * and rewrites two preview ids to their current ids. ImageModelCatalog pairs ids with display
 * names, falls back to the default model for unknown ids, and reports which quality levels each
 * model offers.
 */
using System.Collections.Generic;
using System.Linq;

namespace obviVel.Core.Models;

public sealed record ImageModel(string Id, string DisplayName);

public static class ImageModelCatalog
{
    public static readonly ImageModel NanoBanana = new(ImageModelIds.NanoBanana, "NanoBanana");
    public static readonly ImageModel NanoBanana2Lite = new(ImageModelIds.NanoBanana2Lite, "NanoBanana 2 Lite");
    public static readonly ImageModel NanoBanana2 = new(ImageModelIds.NanoBanana2, "NanoBanana 2");
    public static readonly ImageModel NanoBananaPro = new(ImageModelIds.NanoBananaPro, "NanoBanana Pro");

    public static readonly IReadOnlyList<ImageModel> All = [NanoBanana, NanoBanana2Lite, NanoBanana2, NanoBananaPro];

    public static ImageModel Default => NanoBanana2;

    public static ImageModel ResolveById(string id)
    {
        // Normalize matches strings exactly, so only these preview spellings, in this case, are
        // rewritten. The lookup after it ignores case, and an id not in All, such as Esrgan,
        // yields Default.
        var normalizedId = ImageModelIds.Normalize(id);
        return All.FirstOrDefault(m => string.Equals(m.Id, normalizedId, System.StringComparison.OrdinalIgnoreCase)) ?? Default;
    }

    /// <summary>
    /// Compares the id as given, without normalizing. Any id other than NanoBanana2 and the two
    /// single-quality models, including unknown ids, gets Medium, High and Ultra.
    /// </summary>
    public static IReadOnlyList<QualityLevel> GetAvailableQualities(string modelId)
    {
        if (string.Equals(modelId, NanoBanana2.Id, System.StringComparison.OrdinalIgnoreCase))
            return [QualityLevel.Low, QualityLevel.Medium, QualityLevel.High, QualityLevel.Ultra];
        if (string.Equals(modelId, NanoBanana.Id, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(modelId, NanoBanana2Lite.Id, System.StringComparison.OrdinalIgnoreCase))
            return [QualityLevel.Medium];
        return [QualityLevel.Medium, QualityLevel.High, QualityLevel.Ultra];
    }
}

public static class ImageModelIds
{
    public const string NanoBanana = "gemini-2.5-flash-image";
    public const string NanoBanana2Lite = "gemini-3.1-flash-lite-image";
    public const string NanoBanana2 = "gemini-3.1-flash-image";
    public const string NanoBananaPro = "gemini-3-pro-image";
    public const string Esrgan = "fal-ai/esrgan";

    public static string Normalize(string id) => id switch
    {
        "gemini-3.1-flash-image-preview" => NanoBanana2,
        "gemini-3-pro-image-preview" => NanoBananaPro,
        _ => id,
    };
}
