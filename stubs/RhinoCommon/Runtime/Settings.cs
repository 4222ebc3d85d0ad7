// Stand-in for RhinoCommon's application settings: HostUtils, AppearanceSettings and ModelAidSettings, set by the host.
namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningInDarkMode { get; set; }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        // Windows LCID of the interface language; 1033 is English (United States).
        public static int LanguageIdentifier { get; set; } = 1033;
    }

    public static class ModelAidSettings
    {
        public static bool AutoGumballEnabled { get; set; } = true;
    }
}
