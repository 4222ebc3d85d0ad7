namespace obviVel.Core.ViewModels;

using System;

/// <summary>
/// Polls Rhino's dark/light mode and raises <see cref="Changed"/> when it flips.
/// No Eto timer; call <see cref="CheckChanged"/> from a throttled path (paint or panel reactivate).
/// </summary>
public sealed class ThemeModeWatcher
{
    private readonly Func<bool> _readDarkMode;
    private bool _lastDarkMode;

    public ThemeModeWatcher(Func<bool> readDarkMode)
    {
        _readDarkMode = readDarkMode ?? throw new ArgumentNullException(nameof(readDarkMode));
        // Reads the starting mode here, so the first CheckChanged fires only on a real flip.
        _lastDarkMode = _readDarkMode();
    }

    public event Action<bool>? Changed;

    /// <summary>Re-reads dark mode; fires <see cref="Changed"/> and returns true on a flip.</summary>
    public bool CheckChanged()
    {
        var darkMode = _readDarkMode();
        if (darkMode == _lastDarkMode)
        {
            return false;
        }
        // Stored before raising, so a handler that calls CheckChanged sees no flip and does not
        // fire again.
        _lastDarkMode = darkMode;
        Changed?.Invoke(darkMode);
        return true;
    }
}
