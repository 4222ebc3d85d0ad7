/*
 * Reads and writes string, integer and bool settings by key; each getter takes a fallback value,
 * and Save is a separate call.
 */
namespace obviVel.Core.Services;

public interface ISettingsService
{
    string GetString(string key, string defaultValue = "");
    int GetInteger(string key, int defaultValue = 0);
    bool GetBool(string key, bool defaultValue = false);
    void SetString(string key, string value);
    void SetInteger(string key, int value);
    void SetBool(string key, bool value);
    void Save();
}
