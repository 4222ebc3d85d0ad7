/*
 * Bindable pair of a color hex string and a prompt for one inpaint region. Each setter raises
 * PropertyChanged only when the value actually changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace obviVel.Core.Models;

public sealed class InpaintRegionItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the default equality comparer, so assigning an equal string raises nothing. The
    /// property name comes from the calling setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private string _colorHex = "";
    private string _prompt = "";
    public string ColorHex { get => _colorHex; set => SetField(ref _colorHex, value); }
    public string Prompt { get => _prompt; set => SetField(ref _prompt, value); }
}
