// Stand-in for RhinoCommon's Rhino.PlugIns.PlugIn and its persistent settings file.
namespace Rhino.PlugIns;

/// <summary>
/// Only Success is defined here; RhinoCommon also has ErrorShowDialog and ErrorNoDialog.
/// </summary>
public enum LoadReturnCode
{
    Success = 1
}

public abstract class PlugIn
{
    private PersistentSettings? _settings;

    public PersistentSettings Settings => _settings ??= PersistentSettings.Load(SettingsPath);

    public void SaveSettings() => Settings.Save(SettingsPath);

    // ~/.config/obviVel-rhinohost/<plug-in assembly>.settings.json on Linux.
    internal string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "obviVel-rhinohost",
        GetType().Assembly.GetName().Name + ".settings.json");

    protected internal abstract LoadReturnCode OnLoad(ref string errorMessage);

    protected internal abstract void OnShutdown();
}
