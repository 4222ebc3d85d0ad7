/*
 * Runs preset workflows against the shared test backend, each in a new signed-in account. The
 * first covers prompt presets: create, import, list, apply, rename, edit, delete, and the
 * AlreadyExistsRequested event on name clashes. The second checks that the settings dialog loads
 * the account and credit balance and stores the last check time. The third checks that style edits
 * made in settings reach an open panel's preset selections, which may be some time later.
 * AccountSession.Until polls for that instead of expecting it at once.
 */
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

[Collection(BackendCollection.Name)]
public sealed class PresetTests(BackendFixture backend)
{
    [Fact]
    public async Task PromptPresetsAreSavedAppliedEditedDeletedAndImported()
    {
        using var session = await AccountSession.SignedInAsync(backend, backend.NewAccount());
        using var files = new TempFolder();
        using var list = new PromptPresetListViewModel(session.Get<IPromptPresetService>());
        var (conflicts, applied) = (0, "");
        list.AlreadyExistsRequested += () => conflicts++;
        list.ApplyRequested += content => applied = content;

        Assert.True(await list.CreateAsync("Dusk", "golden hour, long shadows")); // the current prompt saved as a preset
        // The duplicate name check ignores case, so "dusk" clashes with "Dusk".
        Assert.False(await list.CreateAsync("dusk", "rain"));
        Assert.Equal(1, conflicts);
        // Content of only whitespace counts as empty.
        Assert.False(await list.CreateAsync("Empty", " "));
        Assert.Equal("Name and content are required", list.ErrorMessage);
        // The import takes the name from the file name without its extension. The trailing newline
        // does not survive, as the content asserted at the end shows.
        Assert.Equal(1, await list.ImportAsync([files.File("Foggy pier.txt", "fog over the pier\n")]));

        await list.RefreshCommand.ExecuteAsync(null); // the dialog opens
        // The imported preset, created later, is listed before Dusk.
        Assert.Equal(["Foggy pier", "Dusk"], list.Presets.Select(p => p.Name));
        list.SelectedPreset = list.Presets[1];
        list.ApplyCommand.Execute(null);
        Assert.Equal("golden hour, long shadows", applied);

        Assert.True(await list.UpdateAsync(list.SelectedPreset, "Dusk light", "golden hour"));
        Assert.Equal(("Dusk light", "golden hour"), (list.Presets[1].Name, list.SelectedPreset.Content));
        // Renaming to a name already taken fails and raises the conflict event again.
        Assert.False(await list.UpdateAsync(list.SelectedPreset, "Foggy pier", "golden hour"));
        Assert.Equal(2, conflicts);

        // This deletes the renamed Dusk preset, leaving only the imported one.
        await list.DeleteSelectedCommand.ExecuteAsync(null);
        await list.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(["fog over the pier"], list.Presets.Select(p => p.Content));
    }

    [Fact]
    public async Task SettingsShowAccountVersionAndLastCheckAfterLoading()
    {
        var email = backend.NewAccount();
        // A known balance is set before sign-in, so the loaded value can be compared with it.
        backend.SetBalance(3m, email);
        using var session = await AccountSession.SignedInAsync(backend, email);
        using var settings = session.SettingsDialog();
        Assert.Null(settings.LastCheckedAt);

        await settings.LoadAsync();

        Assert.Equal((email, 3m), (settings.UserEmail, settings.CreditBalance));
        Assert.Equal((3, 3, 6), (settings.Categories.Items.Count, settings.Scenes.Items.Count, settings.Styles.Items.Count));
        Assert.Equal(backend.BaseUrl + "/credits", settings.GetMoreCreditUrl);
        Assert.InRange(DateTime.Now - settings.LastCheckedAt!.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        using var reopened = session.SettingsDialog();
        // A second dialog in the same session reports the time the first one stored.
        Assert.Equal(settings.LastCheckedAt, reopened.LastCheckedAt);
    }

    [Fact]
    public async Task StylePresetsManagedInSettingsAreFollowedByThePanel()
    {
        using var session = await AccountSession.SignedInAsync(backend, backend.NewAccount());
        using var panel = session.Panel();
        await panel.LoadStylePresetsAsync();
        using var settings = session.SettingsDialog();
        await settings.LoadAsync();
        var styles = settings.Styles;
        var duplicates = 0;
        styles.AlreadyExistsRequested += () => duplicates++;

        var neon = await styles.CreateAsync("Neon", "neon lights, synthwave");
        // Content matching an existing style, ignoring case and trailing whitespace, is a
        // duplicate. CreateAsync returns null for it.
        Assert.Null(await styles.CreateAsync("Copy", "Neon lights, synthwave "));
        Assert.Equal(1, duplicates);
        await AccountSession.Until(() => panel.Presets.Styles.Any(p => p.Id == neon!.Id));
        panel.Presets.SelectedStyle = panel.Presets.Styles.Single(p => p.Id == neon!.Id);

        // A null argument leaves that field as it was, so each call changes only the label or only
        // the prompt.
        Assert.True(await styles.UpdateAsync(neon!, "Neon night", null!)); // the label box
        Assert.True(await styles.UpdateAsync(neon!, null!, "neon lights, rain")); // the edit-prompt dialog, name unchanged
        // This prompt already belongs to another style, so the edit is refused and counted as a
        // duplicate.
        Assert.False(await styles.UpdateAsync(neon!, null!, "clay model, matte finish, sculptural, detailed"));
        Assert.Equal(("Neon night", "neon lights, rain", 2), (neon!.Label, neon.PromptText, duplicates));
        await AccountSession.Until(() => panel.Presets.SelectedStyle!.Label == "Neon night" && panel.Presets.StylePrompt == "neon lights, rain");

        Assert.True(await styles.DeleteAsync(neon));
        await AccountSession.Until(() => panel.Presets.Styles.Count == 6 && panel.Presets.SelectedStyle?.Label == "Realism"); // not mid-refill

        Assert.True(await settings.Scenes.DeleteAsync(settings.Scenes.Items[0]));
        // The reset brings back the scene that was deleted just before.
        await settings.ResetStylePresetsAsync();
        Assert.Equal(["Exterior", "Interior", "Studio"], settings.Scenes.Items.Select(p => p.Label));
        await AccountSession.Until(() => panel.Presets.Scenes.Count == 3);
    }
}
