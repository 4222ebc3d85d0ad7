namespace obviVel.Core.ViewModels;

using System;
using obviVel.Core.Models;

/// <summary>UI-bound representation of a single <see cref="StylePresetItem"/>; <see cref="Id"/> and kind are immutable from the UI.</summary>
public class StylePresetItemViewModel : ViewModelBase
{
    private string _label;
    private string _promptText;

    /// <summary>
    /// Copies the model's values once; later edits to the model are not seen here, and edits here
    /// go back only through the section's UpdateAsync.
    /// </summary>
    public StylePresetItemViewModel(StylePresetItem item)
    {
        Id = item.Id;
        Kind = item.Kind;
        _label = item.Label;
        _promptText = item.PromptText;
    }

    public Guid Id { get; }
    public StylePresetKind Kind { get; }

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    public string PromptText
    {
        get => _promptText;
        set => SetProperty(ref _promptText, value);
    }
}
