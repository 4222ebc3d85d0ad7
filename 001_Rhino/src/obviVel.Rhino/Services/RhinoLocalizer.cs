/*
 * Forwards ILocalizer lookups to the static Localization class, and formatted lookups to its
 * Format method.
 */
using obviVel.Core.Services;

namespace obviVel.Rhino.Services;

public sealed class RhinoLocalizer : ILocalizer
{
    public string Get(string key) => Localization.Get(key);
    public string Get(string key, params object[] args) => Localization.Format(key, args);
}
