using System;
using obviVel.Core.Models;
using obviVel.Core.Utilities;

namespace obviVel.Core.ViewModels;

// Row in the preset list. Holds the editable name and content of a preset;
// ToModel below turns it back into a model.
public class PromptPresetItemViewModel : ViewModelBase
{
    private string _name;
    private string _content;

    public PromptPresetItemViewModel(PromptPreset preset)
    {
        Id = preset.Id;
        _name = preset.Name;
        _content = preset.Content;
    }

    /// <summary>
    /// Fixed from the source preset; ToModel reuses it, so the model refers back to the same stored
    /// preset.
    /// </summary>
    public Guid Id { get; }

    public string Name
    {
        get => _name;
        set
        {
            // NameDisplay is computed from _name, so its change is raised here too, and only when
            // the name actually changed.
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(NameDisplay));
            }
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            // ContentPreview is computed from _content and is refreshed only on a real change.
            if (SetProperty(ref _content, value))
            {
                OnPropertyChanged(nameof(ContentPreview));
            }
        }
    }

    /// <summary>
    /// Raw name with no placeholder; an empty name shows as empty.
    /// </summary>
    public string NameDisplay => _name;

    /// <summary>
    /// Single-line ~80-char truncation of <see cref="Content"/> for the
    /// list-row snippet.
    /// </summary>
    public string ContentPreview => TextPreview.SingleLine(_content);

    // CreatedAt/UpdatedAt are not tracked here, so MinValue is passed for both.
    public PromptPreset ToModel() => new(Id, _name, _content, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
}
