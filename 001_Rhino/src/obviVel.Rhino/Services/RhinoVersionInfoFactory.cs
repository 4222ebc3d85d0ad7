using System.Reflection;
using System.Runtime.InteropServices;
using obviVel.Core.Services;

namespace obviVel.Rhino.Services;

/// <summary>
/// Composition-time factory that builds an <see cref="AssemblyVersionInfo"/> from the
/// loaded plug-in assembly + Rhino host runtime. Lives in the Rhino adapter because
/// it reads the file-system timestamp of the current assembly (a host concern,
/// not a domain one).
/// </summary>
public static class RhinoVersionInfoFactory
{
    public static AssemblyVersionInfo Create(Assembly pluginAssembly, Assembly? rhinoAssembly = null)
    {
        ArgumentNullException.ThrowIfNull(pluginAssembly);

        string version = pluginAssembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // A passed host assembly takes precedence over the loaded RhinoCommon.
        rhinoAssembly ??= ResolveRhinoAssembly();
        // Full four-part version, unlike the plug-in's three-part one.
        string rhinoVersion = rhinoAssembly.GetName().Version?.ToString() ?? "8.0.0.0";
        DateTime buildDate = ResolveBuildDate(pluginAssembly);
        // Any platform other than macOS reports "windows".
        string platform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "windows";

        return new AssemblyVersionInfo(version, rhinoVersion, buildDate, platform);
    }

    /// <summary>
    /// Best-effort build timestamp. Falls back to "now" if the assembly file is not
    /// readable (Mac bundles, in-memory assemblies during tests, etc.).
    /// </summary>
    private static DateTime ResolveBuildDate(Assembly assembly)
    {
        try
        {
            string path = assembly.Location;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Local last-write time of the file, so copying or touching the file changes the
                // reported build date.
                return File.GetLastWriteTime(path);
            }
        }
        catch
        {
            // Best-effort only; never block startup.
        }

        // Local time, the same kind GetLastWriteTime returns.
        return DateTime.Now;
    }

    /// <summary>
    /// Resolve the actual Rhino host assembly so the Rhino version reported in
    /// <c>clientVersion</c> reflects the running Rhino build (not Core's
    /// frozen default).
    /// </summary>
    private static Assembly ResolveRhinoAssembly()
    {
        return typeof(global::Rhino.RhinoApp).Assembly;
    }
}
