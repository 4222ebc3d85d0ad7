/*
 * Turns catalog prices into UI labels and render cost estimates. Generation credits come from the
 * catalog price for the image size that a quality level maps to. The render estimate adds a
 * translation charge built from image counts and prompt length. Labels show amounts with one
 * decimal and use the singular "credit" only for exactly 1. A missing model id or price yields an
 * empty string, the bare quality label, or null.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// UI helper: same label shape as Rhino / ComfyUI (credits for image size + further units).
/// </summary>
public static class ModelCatalogLabelExtensions
{
    /// <summary>Suffix for History rows: " (4.9 credits)".</summary>
    public static string ToCreditsSuffix(this IModelCatalog catalog, string modelId, QualityLevel quality, decimal additionalCredits = 0)
    {
        if (string.IsNullOrEmpty(modelId))
            return "";
        decimal? c = GetGenerationCredits(catalog, modelId, quality);
        // With no catalog price there is no suffix at all, so additional credits alone never
        // produce a label.
        if (c is not { } credits)
            return "";

        // Negative add-ons are clamped to zero, so they can never lower the generation price.
        credits += Math.Max(0m, additionalCredits);
        string unit = credits == 1m ? "credit" : "credits";
        return $" ({FormatCredits(credits)} {unit})";
    }

    /// <summary>Generation plus the translation add-on when enabled.</summary>
    public static decimal? EstimateRenderCredits(this IModelCatalog catalog, RenderRequest request)
    {
        decimal? generation = GetGenerationCredits(catalog, request.Model, request.Quality);
        if (generation is not { } g)
            return null;
        // A positive explicit count wins; zero or less falls back to counting the base64 list or
        // the enabled geometry toggles.
        int refN = request.ReferenceImageCount > 0 ? request.ReferenceImageCount : request.ReferenceImageBase64s.Count;
        int geoN = request.GeometryControlImageCount > 0 ? request.GeometryControlImageCount : CountEnabledGeometryControls(request);
        decimal t = catalog.EstimateTranslationCredits(request.EnableTranslation, request.UserPrompt, refN, geoN);
        return g + t;
    }

    /// <summary>
    /// Translation add-on when the checkbox is on (reference images + geometry + a charge per 100 prompt chars).
    /// Check the box and type a prompt first — prompt size is unknown until you describe the image.
    /// </summary>
    public static decimal EstimateTranslationCredits(
        this IModelCatalog catalog,
        bool enableTranslation,
        string userPrompt,
        int referenceImageCount,
        int geometryControlImageCount)
    {
        if (!enableTranslation || string.IsNullOrWhiteSpace(userPrompt))
            return 0m;
        TranslationPricing? p = catalog.GetTranslationPricing();
        if (p is null)
            return 0m;
        string s = userPrompt.Trim();
        // The prompt is billed in started blocks of 100 trimmed characters, e.g. 250 chars gives
        // 2.5, which rounds up to 3 chunks, and exactly 100 gives 1.
        int tChunks = (int)Math.Ceiling(s.Length / 100m);
        // The total is rounded to one decimal with halves going up, e.g. 1.25 becomes 1.3.
        return Math.Round(
            Math.Max(0, referenceImageCount) * p.ReferenceImageCredits
            + Math.Max(0, geometryControlImageCount) * p.GeometryControlCredits
            + tChunks * p.Prompt100CharsCredits,
            1,
            MidpointRounding.AwayFromZero);
    }

    public static string ToQualityLabel(this IModelCatalog catalog, string modelId, QualityLevel quality)
    {
        string baseLabel = quality.ToDisplayLabel();
        if (string.IsNullOrEmpty(modelId))
            return baseLabel;

        string size = catalog.ImageSizeForQuality(quality);
        decimal? c = catalog.GetCredits(modelId, size);
        if (c is not { } credits)
            return baseLabel;

        string unit = credits == 1m ? "credit" : "credits";
        return $"{baseLabel} · {FormatCredits(credits)} {unit}";
    }

    /// <summary>
    /// The format string carries no culture, so the current culture's decimal separator is used.
    /// </summary>
    public static string FormatCredits(this decimal value) => value.ToString("0.0");

    private static decimal? GetGenerationCredits(this IModelCatalog catalog, string modelId, QualityLevel quality)
    {
        string size = catalog.ImageSizeForQuality(quality);
        return catalog.GetCredits(modelId, size);
    }

    private static int CountEnabledGeometryControls(RenderRequest request)
    {
        // Counts the edges, depth and ID pass toggles, giving a value from 0 to 3.
        int n = 0;
        if (request.UseEdges) n++;
        if (request.UseDepth) n++;
        if (request.UseIdPass) n++;
        return n;
    }
}
