// Part of the stand-in Rhino program: loads a plug-in assembly the way Rhino does.
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost;

public static class PlugInLoader
{
    // Creates the assembly's PlugIn subclass, calls its load, then creates its commands.
    public static PlugIn Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
        var plugInType = types.Single(t => t.IsSubclassOf(typeof(PlugIn)));
        var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
        var errorMessage = "";
        if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            throw new InvalidOperationException($"{plugInType.Name} did not load: {errorMessage}");
        foreach (var commandType in types.Where(t => t.IsSubclassOf(typeof(Command))))
            Activator.CreateInstance(commandType);
        return plugIn;
    }

    public static void Shutdown(PlugIn plugIn)
    {
        plugIn.OnShutdown();
        plugIn.SaveSettings();
    }
}
