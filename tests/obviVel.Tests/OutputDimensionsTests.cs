/*
 * Checks the output size for each model, quality and aspect ratio. GeminiOutputSpec is the local
 * table. A server catalog's own sizes take priority over it, and any size the server leaves out
 * comes from the local table. The last test checks that the main panel passes the current size to
 * the render settings each time the aspect ratio or quality changes.
 */
using obviVel.Core.Models;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class OutputDimensionsTests
{
    [Fact]
    public void LocalSpecGivesSizePerModelQualityAndAspect()
    {
        // NanoBanana2 at High and 16:9 gives 2752x1536.
        Assert.Equal(new ImageDimensions(2752, 1536), GeminiOutputSpec.GetDimensions(ImageModelIds.NanoBanana2, QualityLevel.High, AspectRatio.Wide));
        Assert.Equal(new ImageDimensions(384, 688), GeminiOutputSpec.GetDimensions(ImageModelIds.NanoBanana2, QualityLevel.Low, AspectRatio.Tall));
        Assert.Equal(new ImageDimensions(864, 1184), GeminiOutputSpec.GetDimensions(ImageModelIds.NanoBanana, QualityLevel.Medium, AspectRatio.Portrait));
        // Pro has no 512 tier: its first quality (1K) is used; an unknown model is the default model
        Assert.Equal(new ImageDimensions(1200, 896), GeminiOutputSpec.GetDimensions(ImageModelIds.NanoBananaPro, QualityLevel.Low, AspectRatio.Standard));
        // An unknown model is read as the default model, whose Low square is 512x512.
        Assert.Equal(new ImageDimensions(512, 512), GeminiOutputSpec.GetDimensions("unknown", QualityLevel.Low, AspectRatio.Square));
    }

    [Fact]
    public async Task ServerDimensionsWinAndMissingOnesFallBackToTheLocalSpec()
    {
        var catalog = await ModelListApi.ServerCatalogAsync();

        // The server gives 2000x1000 for this case, and it replaces the local 2752x1536.
        Assert.Equal(new ImageDimensions(2000, 1000), catalog.GetDimensions(ImageModelIds.NanoBanana2, QualityLevel.High, AspectRatio.Wide));
        // The server has no square size for this quality, so the local 2048x2048 is used.
        Assert.Equal(new ImageDimensions(2048, 2048), catalog.GetDimensions(ImageModelIds.NanoBanana2, QualityLevel.High, AspectRatio.Square));
    }

    [Fact]
    public void MainPanelKeepsTheSafeFrameSizeInStepWithAspectAndQuality()
    {
        var render = new RecordingRenderSettings();
        var panel = Vms.MainPanel(Vms.FallbackCatalog(), new MemorySettings(), new FixedStylePresets(), render);

        Assert.Equal((1376, 768), render.ImageSize); // default model, 1K, 16:9
        panel.Output.SelectedAspectRatio = AspectRatio.Portrait;
        Assert.Equal((896, 1200), render.ImageSize);
        panel.SelectedQuality = QualityLevel.Ultra;
        // Ultra portrait is 3584x4800, four times the 1K portrait size on each side.
        Assert.Equal((3584, 4800), render.ImageSize);
    }
}
