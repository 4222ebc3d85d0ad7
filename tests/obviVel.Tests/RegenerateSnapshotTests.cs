/*
 * Checks that RegenerateSnapshot survives a JSON round trip and rebuilds an equal RenderRequest.
 * Consumers read it back in two places. The result view model restores its model, quality, prompt
 * and upscale options from a rendering's payload. The main panel reapplies a history entry's
 * presets and user prompt, but only when each stored preset id is still known.
 */
using obviVel.Core.Models;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class RegenerateSnapshotTests
{
    /// <summary>
    /// These ids match the category, scene and style labels that the panel resolves to in the last
    /// test.
    /// </summary>
    private static readonly Guid Interior = Guid.Parse("55555555-5555-4555-8555-555555555555");
    private static readonly Guid Product = Guid.Parse("22222222-2222-4222-8222-222222222222");
    private static readonly Guid Sketch = Guid.Parse("99999999-9999-4999-8999-999999999999");

    [Fact]
    public void SnapshotSurvivesTheJsonRoundTrip()
    {
        var request = new RenderRequest
        {
            Model = ImageModelIds.NanoBananaPro, Prompt = "final", UserPrompt = "user", StylePrompt = "ink", ScenePrompt = "studio",
            Quality = QualityLevel.Ultra, AspectRatio = AspectRatio.Portrait, UseDepth = true, UseIdPass = true, EnableTranslation = true,
        };
        // From copies the request and the given reference paths. The preset id is set on the
        // snapshot afterwards.
        var snapshot = RegenerateSnapshot.From(request, ["/refs/a.png"]);
        snapshot.StylePresetId = Sketch;

        var restored = RegenerateSnapshot.TryDeserialize(snapshot.Serialize())!;
        var again = restored.ToRenderRequest();

        // A preset id that was never set stays null after the round trip.
        Assert.Equal((Sketch, (Guid?)null), (restored.StylePresetId, restored.CategoryPresetId));
        Assert.Equal(["/refs/a.png"], restored.ReferenceImagePaths);
        Assert.False(restored.IsUpscaled);
        Assert.Equal(
            (request.Model, request.Prompt, request.UserPrompt, request.StylePrompt, request.ScenePrompt, request.Quality, request.AspectRatio),
            (again.Model, again.Prompt, again.UserPrompt, again.StylePrompt, again.ScenePrompt, again.Quality, again.AspectRatio));
        // UseEdges was not set on the request, so it comes back false.
        Assert.Equal((false, true, true, true), (again.UseEdges, again.UseDepth, again.UseIdPass, again.EnableTranslation));
        // In the request DTO, Ultra becomes "4K" and Portrait becomes "3:4".
        Assert.Equal(("4K", "3:4"), (again.ToDto().ImageSize, again.ToDto().AspectRatio));

        Assert.Null(RegenerateSnapshot.TryDeserialize(null));
        // Null and invalid JSON both give null instead of an exception.
        Assert.Null(RegenerateSnapshot.TryDeserialize("not json"));
    }

    [Fact]
    public async Task ResultWindowRestoresModelQualityPromptAndUpscaleState()
    {
        var vm = Vms.Result(await ModelListApi.ServerCatalogAsync());
        var snapshot = new RegenerateSnapshot { Model = ImageModelIds.NanoBanana2, Quality = QualityLevel.Medium, Prompt = "saved prompt" };
        var metadata = new RenderingMetadata { RenderPath = "/r/a.png", Payload = snapshot.Serialize() };

        // Setting Metadata reads the payload and updates the view model's selections.
        vm.Metadata = metadata;

        Assert.Equal((ImageModelIds.NanoBanana2, QualityLevel.Medium), (vm.SelectedModel.Id, vm.SelectedQuality));
        // Setting Metadata also fills the metadata's own Prompt from the payload.
        Assert.Equal(("saved prompt", "saved prompt"), (vm.Prompt, metadata.Prompt));
        Assert.Equal((true, false), (vm.CanUpscaleX2, vm.CanUpscaleX4)); // only x2 is priced for 1K

        snapshot.IsUpscaled = true;
        vm.Metadata = new RenderingMetadata { RenderPath = "/r/a_upscaled.png", Payload = snapshot.Serialize() };
        // A snapshot marked as upscaled turns off a further x2 upscale.
        Assert.False(vm.CanUpscaleX2);
    }

    [Fact]
    public void HistoryEntryReappliesItsStyleAndPrompt()
    {
        var panel = Vms.MainPanel(Vms.FallbackCatalog(), new MemorySettings(), new FixedStylePresets(), new RecordingRenderSettings());
        var entry = new RenderingMetadata
        {
            Prompt = "full prompt",
            Payload = new RegenerateSnapshot { CategoryPresetId = Product, ScenePresetId = Interior, StylePresetId = Sketch, UserPrompt = "a ring" }.Serialize(),
        };

        // Applying the entry is allowed because each of its preset ids is known to the panel.
        Assert.True(panel.CanApplyHistoryStyle(entry));
        panel.ApplyHistoryStyle(entry);

        Assert.Equal(("Product/Jewelry", "Interior", "Sketch"), (panel.Presets.SelectedCategory!.Label, panel.Presets.SelectedScene!.Label, panel.Presets.SelectedStyle!.Label));
        Assert.Equal("a ring", panel.UserPrompt);
        // When the style can be applied, the history prompt is the stored user prompt.
        Assert.Equal("a ring", panel.GetHistoryPrompt(entry));
        var unknownStyle = new RenderingMetadata { Prompt = "full prompt", Payload = new RegenerateSnapshot { CategoryPresetId = Product, ScenePresetId = Interior, StylePresetId = Guid.NewGuid() }.Serialize() };
        Assert.False(panel.CanApplyHistoryStyle(unknownStyle));
        // With an unknown style id, the entry cannot be applied, and the history prompt falls back
        // to the full prompt.
        Assert.Equal("full prompt", panel.GetHistoryPrompt(unknownStyle));
    }
}
