/*
 * Checks how MainPanel's BuildRenderRequest puts the final prompt together from the selected
 * presets and the user text. When geometry control maps are enabled, that text is wrapped in a
 * structure template and a closing instruction. The test also checks the request's default model,
 * quality, aspect ratio, translation flag and image counts, and that the ID pass adds its own
 * suffix.
 */
using obviVel.Core.Models;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class MainPanelPromptTests
{
    /// <summary>
    /// The preset part that the default category, scene and style selections produce; each case
    /// below is built around it.
    /// </summary>
    private const string Combined = "[CATEGORY]: Architecture, [SCENE]: architectural photography, building exterior, daylight, outdoor surroundings, "
        + "[STYLE]: photorealistic, cinematic lighting, ultra-resolution, masterpiece";

    [Fact]
    public void FinalPromptWrapsStyleAndUserTextForControlMaps()
    {
        var panel = Vms.MainPanel(Vms.FallbackCatalog(), new MemorySettings(), new FixedStylePresets(), new RecordingRenderSettings());
        panel.UserPrompt = "a red brick house";
        panel.AddReference("/refs/mood.png");

        var request = panel.BuildRenderRequest(); // edges and depth are on by default

        Assert.Equal(
            "[STRUCTURE TEMPLATE] Keep the exact layout and 3D geometry. " + Combined + ", [USER DETAILS]: a red brick house"
            + ". IMPORTANT: Do not alter structural lines or perspective.",
            request.Prompt);
        Assert.Equal((ImageModelIds.NanoBanana2, QualityLevel.Medium, AspectRatio.Wide), (request.Model, request.Quality, request.AspectRatio));
        // The geometry count is 2 for the edge and depth maps, and the reference count is 1 for
        // the added mood image.
        Assert.Equal(("a red brick house", 1, 2, true), (request.UserPrompt, request.ReferenceImageCount, request.GeometryControlImageCount, request.EnableTranslation));
        Assert.Equal("mood.png", panel.References[0].FileName);

        panel.UseIdPass = true;
        // The ID pass instruction is appended after the closing instruction.
        Assert.EndsWith("perspective. [ID PASS] Ignore virtual colors, use for segmentation boundaries only.", panel.BuildRenderRequest().Prompt);

        panel.UseEdges = panel.UseDepth = panel.UseIdPass = false;
        panel.UserPrompt = "";
        // With every map off and no user text, neither the template wrapper nor the user details
        // section appears.
        Assert.Equal(Combined, panel.BuildRenderRequest().Prompt);
    }
}
