/*
 * Localizer that returns each key unchanged, or uses the key as a current-culture format string
 * for arguments.
 */
namespace obviVel.Core.Services;

public sealed class IdentityLocalizer : ILocalizer
{
    public static IdentityLocalizer Instance { get; } = new();

    public string Get(string key) => key;

    public string Get(string key, params object[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, key, args);
}
