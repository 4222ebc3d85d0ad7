/*
 * Checks that StylePresetSelectionsViewModel saves the chosen style under one settings key and
 * restores it in a new instance, and how it joins category, scene and style prompts into one. The
 * first test gives it an empty preset service, so only the built-in defaults are in play. The
 * second loads presets through LoadAsync to check sort order, the fallback when the saved id is
 * missing, and that the saved choice is kept.
 */
using obviVel.Core.Models;
using obviVel.Core.ViewModels;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class StylePresetSelectionTests
{
    /// <summary>
    /// The selected style's id is stored under this key as a "D"-format GUID string.
    /// </summary>
    private const string StyleKey = "StyleSelectedStyleId";

    /// <summary>
    /// Each preset gets a new id, and its prompt is the lower-cased label plus " prompt", e.g.
    /// "Clay" gives "clay prompt".
    /// </summary>
    private static StylePresetItem Preset(StylePresetKind kind, string label, int order = 0)
        => new(Guid.NewGuid(), kind, label, label.ToLowerInvariant() + " prompt", order, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    [Fact]
    public void PickedPresetIsSavedAndRestoredInTheNextSession()
    {
        var settings = new MemorySettings();
        var first = new StylePresetSelectionsViewModel(new FixedStylePresets(), settings);
        Assert.Equal(("Architecture", "Exterior", "Realism"), (first.SelectedCategory!.Label, first.SelectedScene!.Label, first.SelectedStyle!.Label));
        Assert.Empty(settings.Values); // defaults are not a user choice

        first.SelectedStyle = first.Styles.Single(s => s.Label == "Sketch");
        Assert.Equal(first.SelectedStyle.Id.ToString("D"), settings.Values[StyleKey]);

        var next = new StylePresetSelectionsViewModel(new FixedStylePresets(), settings);
        Assert.Equal("Sketch", next.SelectedStyle!.Label);
        // The parts are tagged by kind and joined with ", ".
        Assert.Equal(
            "[CATEGORY]: Architecture, [SCENE]: architectural photography, building exterior, daylight, outdoor surroundings, "
            + "[STYLE]: pencil sketch, hand-drawn, architectural drawing, clean lines",
            next.CombinedStylePrompt);
    }

    [Fact]
    public async Task LoadingServerPresetsKeepsTheSavedChoice()
    {
        var settings = new MemorySettings();
        var clay = Preset(StylePresetKind.Style, "Clay", 2);
        var server = new FixedStylePresets(Preset(StylePresetKind.Category, "Car"), Preset(StylePresetKind.Style, "Oil", 1), Preset(StylePresetKind.Style, "Ink", 0), clay);
        // The choice is saved before the view model is built, so loading can find it.
        settings.SetString(StyleKey, clay.Id.ToString("D"));
        var vm = new StylePresetSelectionsViewModel(server, settings);

        await vm.LoadAsync();

        Assert.Equal(["Ink", "Oil", "Clay"], vm.Styles.Select(s => s.Label)); // by sort order
        // The scene is null because the loaded list has no scene presets.
        Assert.Equal(("Car", "Clay", null), (vm.SelectedCategory!.Label, vm.SelectedStyle!.Label, vm.SelectedScene));
        // A kind with no selection is left out of the combined prompt.
        Assert.Equal("[CATEGORY]: car prompt, [STYLE]: clay prompt", vm.CombinedStylePrompt);

        // a server list without the saved preset falls back to its first item, but the choice stays saved
        var vm2 = new StylePresetSelectionsViewModel(new FixedStylePresets(Preset(StylePresetKind.Style, "Oil")), settings);
        await vm2.LoadAsync();
        Assert.Equal("Oil", vm2.SelectedStyle!.Label);
        Assert.Equal(clay.Id.ToString("D"), settings.Values[StyleKey]);

        vm2.RestoreDefaultPresets(); // signed out: bundled defaults
        // Six is the number of bundled default styles.
        Assert.Equal(6, vm2.Styles.Count);
    }
}
