/*
 * Adapts the plug-in's own settings store to ISettingsService, with each getter returning the
 * given default for a missing key. Setters and getters forward one-to-one. Save is the only member
 * that calls SaveSettings.
 */
using obviVel.Core.Services;
using Rhino.PlugIns;

namespace obviVel.Rhino.Services;

public class RhinoSettingsService : ISettingsService
{
    private readonly PlugIn _plugin;

    public RhinoSettingsService(PlugIn plugin)
    {
        _plugin = plugin;
    }

    public string GetString(string key, string defaultValue = "")
    {
        return _plugin.Settings.GetString(key, defaultValue);
    }

    public int GetInteger(string key, int defaultValue = 0)
    {
        return _plugin.Settings.GetInteger(key, defaultValue);
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        return _plugin.Settings.GetBool(key, defaultValue);
    }

    public void SetString(string key, string value)
    {
        _plugin.Settings.SetString(key, value);
    }

    public void SetInteger(string key, int value)
    {
        _plugin.Settings.SetInteger(key, value);
    }

    public void SetBool(string key, bool value)
    {
        _plugin.Settings.SetBool(key, value);
    }

    /// <summary>
    /// Writes the plug-in's settings through PlugIn.SaveSettings.
    /// </summary>
    public void Save()
    {
        _plugin.SaveSettings();
    }
}
