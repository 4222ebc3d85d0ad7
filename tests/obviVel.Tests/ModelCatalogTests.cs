/*
 * Checks ModelCatalogService in two states. In the fallback state it lists the local
 * ImageModelCatalog models with no prices. In the server state a refresh keeps only active Gemini
 * models and their credit prices. The quality lists, size labels, credit suffixes and the upscale
 * and translation estimates all come from whichever state is current.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Tests.Support;
using Xunit;
using static obviVel.Core.Models.QualityLevel;

namespace obviVel.Tests;

public class ModelCatalogTests
{
    [Fact]
    public async Task FallbackSnapshotListsLocalModelsWithoutPrices()
    {
        var catalog = Vms.FallbackCatalog();
        await catalog.RefreshAsync(); // a server without Gemini models leaves the fallback in place

        Assert.False(catalog.IsServerSourced);
        Assert.Equal(ImageModelCatalog.All.Select(m => m.Id), catalog.AvailableModels.Select(m => m.Id));
        Assert.Equal(ImageModelIds.NanoBanana2, catalog.DefaultModel.Id);
        Assert.Equal([Low, Medium, High, Ultra], catalog.GetAvailableQualities(ImageModelIds.NanoBanana2));
        Assert.Equal([Medium], catalog.GetAvailableQualities(ImageModelIds.NanoBanana));
        Assert.Equal(ImageModelIds.NanoBananaPro, catalog.ResolveById("gemini-3-pro-image-preview").Id);
        // An unknown id resolves to the default model instead of failing.
        Assert.Equal(ImageModelIds.NanoBanana2, catalog.ResolveById("unknown-model").Id);
        // Without server prices, credits are null, the suffix is empty and translation costs
        // nothing.
        Assert.Null(catalog.GetCredits(ImageModelIds.NanoBanana2, "1K"));
        Assert.Equal("2K", catalog.ToQualityLabel(ImageModelIds.NanoBanana2, High));
        Assert.Equal("", catalog.ToCreditsSuffix(ImageModelIds.NanoBanana2, High));
        Assert.Equal(0m, catalog.EstimateTranslationCredits(true, "a prompt", 1, 1));
    }

    [Fact]
    public async Task ServerSnapshotKeepsActiveGeminiModelsAndTheirPrices()
    {
        // The server list holds one active Gemini model, an inactive Pro model and an upscaler.
        // Only the first is expected to remain.
        var inactive = ModelListApi.Gemini(ImageModelIds.NanoBananaPro);
        inactive.IsActive = false;
        var catalog = new ModelCatalogService(new ModelListApi(ModelListApi.Gemini(), inactive, ModelListApi.Upscaler()), InlineUiScheduler.Instance);
        var changed = 0;
        catalog.CatalogChanged += () => changed++;

        await catalog.RefreshAsync();

        // CatalogChanged fires once for the refresh.
        Assert.Equal(1, changed);
        Assert.True(catalog.IsServerSourced);
        Assert.Equal([ImageModelIds.NanoBanana2], catalog.AvailableModels.Select(m => m.Id));
        Assert.Equal("Server " + ImageModelIds.NanoBanana2, catalog.DefaultModel.DisplayName);
        Assert.Equal([Medium, High], catalog.GetAvailableQualities(ImageModelIds.NanoBanana2)); // "8K" dropped
        Assert.Equal("2K", catalog.GetDefaultImageSize(ImageModelIds.NanoBanana2));
        // Only x2 has a 1K price, so x4 gives null.
        Assert.Equal(0.5m, catalog.GetUpscaleCredits(UpscaleLevel.X2, "1K"));
        Assert.Null(catalog.GetUpscaleCredits(UpscaleLevel.X4, "1K"));
        // One credit reads as singular and three as plural, each with one decimal place.
        Assert.Equal("1K · 1.0 credit", catalog.ToQualityLabel(ImageModelIds.NanoBanana2, Medium));
        Assert.Equal("2K · 3.0 credits", catalog.ToQualityLabel(ImageModelIds.NanoBanana2, High));
        // The extra 0.5 is added to the 3.0 High price: 3.0 + 0.5 = 3.5.
        Assert.Equal(" (3.5 credits)", catalog.ToCreditsSuffix(ImageModelIds.NanoBanana2, High, 0.5m));
        Assert.Equal("12.5", 12.5m.FormatCredits());
    }

    [Fact]
    public async Task TranslationCreditsCountImagesAndPromptChunks()
    {
        var catalog = await ModelListApi.ServerCatalogAsync();
        var prompt = new string('a', 150);

        // 2 references x 0.2 + 1 control map x 0.1 + 2 started 100-char chunks x 0.05
        Assert.Equal(0.6m, catalog.EstimateTranslationCredits(true, prompt, 2, 1));
        // With translation off, the cost is zero whatever the images.
        Assert.Equal(0m, catalog.EstimateTranslationCredits(false, prompt, 2, 1));
        // A prompt of only whitespace adds no translation cost either.
        Assert.Equal(0m, catalog.EstimateTranslationCredits(true, "  ", 2, 1));

        var request = new RenderRequest
        {
            Model = ImageModelIds.NanoBanana2, Quality = High, EnableTranslation = true, UserPrompt = "x",
            ReferenceImageBase64s = ["r"], UseEdges = true, UseDepth = true,
        };
        // 3.0 for 2K + translation 0.2 + 2 x 0.1 + 0.05 = 0.45, rounded to 0.5
        Assert.Equal(3.5m, catalog.EstimateRenderCredits(request));
    }
}
