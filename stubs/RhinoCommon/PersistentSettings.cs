// Stand-in for RhinoCommon's PersistentSettings: typed plug-in preferences kept in a JSON file.
using System.Globalization;
using System.Text.Json;

namespace Rhino;

public class PersistentSettings
{
    private readonly Dictionary<string, string> _values;

    private PersistentSettings(Dictionary<string, string> values)
    {
        _values = values;
    }

    internal static PersistentSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return new PersistentSettings(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            RhinoApp.WriteLine($"Plug-in settings could not be read from {path}: {ex.Message}");
        }
        return new PersistentSettings(new Dictionary<string, string>());
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        lock (_values)
            File.WriteAllText(path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
    }

    public string GetString(string key, string defaultValue)
    {
        lock (_values) return _values.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public int GetInteger(string key, int defaultValue) =>
        int.TryParse(GetString(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public bool GetBool(string key, bool defaultValue) =>
        bool.TryParse(GetString(key, ""), out var value) ? value : defaultValue;

    public void SetString(string key, string value)
    {
        lock (_values) _values[key] = value;
    }

    public void SetInteger(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    public void SetBool(string key, bool value) => SetString(key, value ? "true" : "false");
}
