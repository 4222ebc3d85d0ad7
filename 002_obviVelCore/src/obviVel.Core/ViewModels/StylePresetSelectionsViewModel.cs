/*
 * Keeps client-side lists of categories, scenes and styles plus one selected item per kind. The
 * selection feeds a combined prompt string. The constructor fills the lists from a bundled default
 * set, so they are usable before LoadAsync brings in the service's full list. A later
 * PresetsChanged event reloads only the kind that changed. Selection survives reloads through
 * ResolveSelection: keep the current item, else use the persisted preferred id, else take the
 * first item. Only user-driven selection changes are persisted; the loaders and reloads run with
 * persistence suppressed, so they do not overwrite the saved choice with a fallback.
 */
namespace obviVel.Core.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Services;

/// <summary>
/// Lightweight client-side cache of every preset across all kinds plus the current selection. Auto-refreshes on <see cref="IStylePresetService.PresetsChanged"/>.
/// </summary>
public class StylePresetSelectionsViewModel : ViewModelBase
{
    /// <summary>
    /// Settings keys for the saved selected ids. PersistSelectedId also switches on these exact
    /// values to pick which preferred field to update.
    /// </summary>
    private const string SelectedCategorySettingsKey = "StyleSelectedCategoryId";
    private const string SelectedSceneSettingsKey = "StyleSelectedSceneId";
    private const string SelectedStyleSettingsKey = "StyleSelectedStyleId";

    /// <summary>
    /// Shared by every default for both timestamps, so ReplaceCollection orders the defaults purely
    /// by their sort order.
    /// </summary>
    private static readonly DateTimeOffset DefaultPresetTimestamp = new(2026, 5, 9, 0, 2, 0, TimeSpan.Zero);
    /// <summary>
    /// In-memory defaults; the fixed ids let a persisted preferred id match a default item across
    /// restarts.
    /// </summary>
    private static readonly IReadOnlyList<StylePresetItem> DefaultPresets = new[]
    {
        DefaultPreset("11111111-1111-4111-8111-111111111111", StylePresetKind.Category, "Architecture", "Architecture", 0),
        DefaultPreset("22222222-2222-4222-8222-222222222222", StylePresetKind.Category, "Product/Jewelry", "Product/Jewelry", 1),
        DefaultPreset("33333333-3333-4333-8333-333333333333", StylePresetKind.Category, "Vehicle/Car", "Vehicle/Car", 2),
        DefaultPreset("44444444-4444-4444-8444-444444444444", StylePresetKind.Scene, "Exterior", "architectural photography, building exterior, daylight, outdoor surroundings", 0),
        DefaultPreset("55555555-5555-4555-8555-555555555555", StylePresetKind.Scene, "Interior", "interior design photography, indoor lighting, room details, architectural interior", 1),
        DefaultPreset("66666666-6666-4666-8666-666666666666", StylePresetKind.Scene, "Studio", "studio lighting, clean background, product photography, soft shadows, high-end display", 2),
        DefaultPreset("77777777-7777-4777-8777-777777777777", StylePresetKind.Style, "Realism", "photorealistic, cinematic lighting, ultra-resolution, masterpiece", 0),
        DefaultPreset("88888888-8888-4888-8888-888888888888", StylePresetKind.Style, "Watercolor", "watercolor painting, soft edges, artistic, vibrant", 1),
        DefaultPreset("99999999-9999-4999-8999-999999999999", StylePresetKind.Style, "Sketch", "pencil sketch, hand-drawn, architectural drawing, clean lines", 2),
        DefaultPreset("aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa", StylePresetKind.Style, "Ink", "ink wash painting, traditional, high contrast, artistic", 3),
        DefaultPreset("bbbbbbbb-bbbb-4bbb-8bbb-bbbbbbbbbbbb", StylePresetKind.Style, "Oil", "oil painting, thick brushstrokes, textured, masterpiece", 4),
        DefaultPreset("cccccccc-cccc-4ccc-8ccc-cccccccccccc", StylePresetKind.Style, "Clay", "clay model, matte finish, sculptural, detailed", 5)
    };

    public ObservableCollection<StylePresetItem> Categories { get; } = new();
    public ObservableCollection<StylePresetItem> Scenes { get; } = new();
    public ObservableCollection<StylePresetItem> Styles { get; } = new();

    private readonly IStylePresetService _service;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Loaded from settings at construction and changed only by user-driven selections, so they
    /// outlast reloads that fall back to another item.
    /// </summary>
    private Guid? _preferredCategoryId;
    private Guid? _preferredSceneId;
    private Guid? _preferredStyleId;
    /// <summary>
    /// While true, selection setters update the prompts but skip writing to settings and to the
    /// preferred ids.
    /// </summary>
    private bool _suppressSelectionPersistence;

    private StylePresetItem? _selectedCategory;
    private StylePresetItem? _selectedScene;
    private StylePresetItem? _selectedStyle;

    private string _categoryPrompt = "";
    private string _stylePrompt = "";
    private string _scenePrompt = "";
    private string _combinedStylePrompt = "";

    public StylePresetSelectionsViewModel(IStylePresetService service, ISettingsService settings)
    {
        _service = service;
        _settings = settings;
        // Read before ApplyDefaultPresets below, so the first selection can already honour the
        // saved choice.
        _preferredCategoryId = ReadGuidSetting(SelectedCategorySettingsKey);
        _preferredSceneId = ReadGuidSetting(SelectedSceneSettingsKey);
        _preferredStyleId = ReadGuidSetting(SelectedStyleSettingsKey);
        _service.PresetsChanged += OnPresetsChanged;

        ApplyDefaultPresets();
    }

    public override void Dispose()
    {
        _service.PresetsChanged -= OnPresetsChanged;
        base.Dispose();
    }

    public StylePresetItem? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // The prompt is set before the combined prompt is rebuilt, because
            // UpdateCombinedStylePrompt reads CategoryPrompt. Persistence runs last.
            if (SetProperty(ref _selectedCategory, value))
            {
                CategoryPrompt = value?.PromptText ?? "";
                UpdateCombinedStylePrompt();
                PersistSelectedId(SelectedCategorySettingsKey, value);
            }
        }
    }

    public StylePresetItem? SelectedScene
    {
        get => _selectedScene;
        set
        {
            if (SetProperty(ref _selectedScene, value))
            {
                ScenePrompt = value?.PromptText ?? "";
                UpdateCombinedStylePrompt();
                PersistSelectedId(SelectedSceneSettingsKey, value);
            }
        }
    }

    public StylePresetItem? SelectedStyle
    {
        get => _selectedStyle;
        set
        {
            if (SetProperty(ref _selectedStyle, value))
            {
                StylePrompt = value?.PromptText ?? "";
                UpdateCombinedStylePrompt();
                PersistSelectedId(SelectedStyleSettingsKey, value);
            }
        }
    }

    public string CategoryPrompt
    {
        get => _categoryPrompt;
        set => SetProperty(ref _categoryPrompt, value);
    }

    public string StylePrompt
    {
        get => _stylePrompt;
        set => SetProperty(ref _stylePrompt, value);
    }

    public string ScenePrompt
    {
        get => _scenePrompt;
        set => SetProperty(ref _scenePrompt, value);
    }

    public string CombinedStylePrompt
    {
        get => _combinedStylePrompt;
        private set => SetProperty(ref _combinedStylePrompt, value);
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A null kind requests presets of every kind in one call, which are then split into the
        // three lists locally.
        var all = await _service.ListAsync(null, ct).ConfigureAwait(true);

        // A selection reached this way is not saved. For example, if the preferred id is missing
        // and the first item gets picked, the saved id stays as it was.
        WithSelectionPersistenceSuppressed(() =>
        {
            ReplaceCollection(Categories, all.Where(p => p.Kind == StylePresetKind.Category));
            ReplaceCollection(Scenes, all.Where(p => p.Kind == StylePresetKind.Scene));
            ReplaceCollection(Styles, all.Where(p => p.Kind == StylePresetKind.Style));

            // Preserve current selection; default to the first item if nothing is selected.
            SelectedCategory = ResolveSelection(Categories, SelectedCategory, _preferredCategoryId);
            SelectedScene = ResolveSelection(Scenes, SelectedScene, _preferredSceneId);
            SelectedStyle = ResolveSelection(Styles, SelectedStyle, _preferredStyleId);
        });
    }

    /// <summary>Restores the bundled default presets and reselects the preferred (or first) item of each kind. Saved presets stay untouched.</summary>
    public void RestoreDefaultPresets()
    {
        ApplyDefaultPresets();
    }

    private static StylePresetItem DefaultPreset(
        string id,
        StylePresetKind kind,
        string label,
        string promptText,
        int sortOrder)
        => new(
            Guid.Parse(id),
            kind,
            label,
            promptText,
            sortOrder,
            DefaultPresetTimestamp,
            DefaultPresetTimestamp);

    private void ApplyDefaultPresets()
    {
        WithSelectionPersistenceSuppressed(() =>
        {
            // Same split as LoadAsync, but with the current selection passed as null below, so
            // only the preferred id or the first item can be chosen.
            ReplaceCollection(Categories, DefaultPresets.Where(p => p.Kind == StylePresetKind.Category));
            ReplaceCollection(Scenes, DefaultPresets.Where(p => p.Kind == StylePresetKind.Scene));
            ReplaceCollection(Styles, DefaultPresets.Where(p => p.Kind == StylePresetKind.Style));

            SelectedCategory = ResolveSelection(Categories, null, _preferredCategoryId);
            SelectedScene = ResolveSelection(Scenes, null, _preferredSceneId);
            SelectedStyle = ResolveSelection(Styles, null, _preferredStyleId);
        });
    }

    private static void ReplaceCollection(ObservableCollection<StylePresetItem> target, IEnumerable<StylePresetItem> items)
    {
        target.Clear();
        // Sorts by SortOrder, and ties fall back to creation time. For example, sort orders 2, 0,
        // 1 give the order 0, 1, 2.
        foreach (var item in items.OrderBy(p => p.SortOrder).ThenBy(p => p.CreatedAt))
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The returned task is discarded on purpose, and ReloadPresetsSafelyAsync catches every
    /// exception, so nothing is left unobserved.
    /// </summary>
    private void OnPresetsChanged(StylePresetKind kind)
    {
        // Fire-and-forget refresh; errors are swallowed inside.
        _ = ReloadPresetsSafelyAsync(kind);
    }

    private async Task ReloadPresetsSafelyAsync(StylePresetKind kind)
    {
        try
        {
            // Fetches only the changed kind, without a cancellation token. The other two lists and
            // selections stay untouched.
            var presets = await _service.ListAsync(kind).ConfigureAwait(true);
            // Reapply current selections after this kind changes so the user keeps their context.
            switch (kind)
            {
                case StylePresetKind.Category:
                    WithSelectionPersistenceSuppressed(() =>
                    {
                        ReplaceCollection(Categories, presets);
                        SelectedCategory = ResolveSelection(Categories, SelectedCategory, _preferredCategoryId);
                    });
                    break;
                case StylePresetKind.Scene:
                    WithSelectionPersistenceSuppressed(() =>
                    {
                        ReplaceCollection(Scenes, presets);
                        SelectedScene = ResolveSelection(Scenes, SelectedScene, _preferredSceneId);
                    });
                    break;
                case StylePresetKind.Style:
                    WithSelectionPersistenceSuppressed(() =>
                    {
                        ReplaceCollection(Styles, presets);
                        SelectedStyle = ResolveSelection(Styles, SelectedStyle, _preferredStyleId);
                    });
                    break;
            }
        }
        catch (Exception)
        {
            // Non-fatal — the panel just won't pick up the change until the next refresh.
        }
    }

    /// <summary>
    /// Empty prompts are skipped. For example, category "Architecture", no scene and style "Sketch"
    /// give "[CATEGORY]: Architecture, [STYLE]: Sketch", and with nothing selected the result is
    /// "".
    /// </summary>
    private void UpdateCombinedStylePrompt()
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(CategoryPrompt))
        {
            parts.Add($"[CATEGORY]: {CategoryPrompt}");
        }
        if (!string.IsNullOrEmpty(ScenePrompt))
        {
            parts.Add($"[SCENE]: {ScenePrompt}");
        }
        if (!string.IsNullOrEmpty(StylePrompt))
        {
            parts.Add($"[STYLE]: {StylePrompt}");
        }
        CombinedStylePrompt = string.Join(", ", parts);
    }

    /// <summary>
    /// A missing, empty or malformed setting reads as null.
    /// </summary>
    private Guid? ReadGuidSetting(string key)
    {
        var raw = _settings.GetString(key, "");
        return Guid.TryParse(raw, out var id) ? id : null;
    }

    /// <summary>
    /// Matches by Id rather than by reference, so after a reload the newly fetched instance with
    /// the same Id replaces the old one.
    /// </summary>
    private static StylePresetItem? ResolveSelection(
        ObservableCollection<StylePresetItem> source,
        StylePresetItem? current,
        Guid? preferredId)
    {
        if (current is not null)
        {
            var match = source.FirstOrDefault(p => p.Id == current.Id);
            if (match is not null)
            {
                return match;
            }
        }

        // Reached when nothing is selected or the current item vanished. For example, if the
        // selected scene is deleted and the preferred id still exists, the preferred scene is
        // chosen.
        if (preferredId is { } id)
        {
            var preferred = source.FirstOrDefault(p => p.Id == id);
            if (preferred is not null)
            {
                return preferred;
            }
        }

        // Falls back to the first item, or to null when the list is empty.
        return source.FirstOrDefault();
    }

    private void PersistSelectedId(string key, StylePresetItem? selected)
    {
        // Reloads set this flag, so automatic selections neither overwrite the saved id nor change
        // the preferred id.
        if (_suppressSelectionPersistence)
        {
            return;
        }

        var id = selected?.Id;
        switch (key)
        {
            case SelectedCategorySettingsKey:
                _preferredCategoryId = id;
                break;
            case SelectedSceneSettingsKey:
                _preferredSceneId = id;
                break;
            case SelectedStyleSettingsKey:
                _preferredStyleId = id;
                break;
        }

        // A null selection stores an empty string, which ReadGuidSetting later reads back as null.
        _settings.SetString(key, selected?.Id.ToString("D") ?? "");
        _settings.Save();
    }

    private void WithSelectionPersistenceSuppressed(Action action)
    {
        // Saves the previous flag value and restores it in finally, so nested calls and thrown
        // exceptions leave the flag as it was before.
        var wasSuppressed = _suppressSelectionPersistence;
        _suppressSelectionPersistence = true;
        try
        {
            action();
        }
        finally
        {
            _suppressSelectionPersistence = wasSuppressed;
        }
    }
}
