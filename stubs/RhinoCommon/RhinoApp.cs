// Stand-in for RhinoCommon's RhinoApp: command-line output, the message pump and scripted commands.
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using Rhino.Commands;

namespace Rhino;

public static class RhinoApp
{
    // The host shows command-line output in its window and pumps its UI messages on Wait().
    internal static event Action<string>? LineWritten;
    internal static Action? MessagePump { get; set; }

    public static void WriteLine(string message)
    {
        Console.WriteLine(message);
        LineWritten?.Invoke(message);
    }

    public static void Wait() => MessagePump?.Invoke();

    public static bool RunScript(string script, bool echo)
    {
        script = script.Trim();
        if (script.Length == 0) return false;
        if (echo) WriteLine("Command: " + script);

        var space = script.IndexOf(' ');
        var name = space < 0 ? script : script[..space];
        var arguments = space < 0 ? "" : script[(space + 1)..];
        var englishName = name.TrimStart('-', '_', '!');
        var doc = RhinoDoc.ActiveDoc;

        if (englishName.Equals("ShowZBuffer", StringComparison.OrdinalIgnoreCase))
            return ToggleZBuffer(doc);
        if (englishName.Equals("ViewCaptureToFile", StringComparison.OrdinalIgnoreCase))
            return ViewCaptureToFile(doc, arguments);

        // Apart from ShowZBuffer and ViewCaptureToFile, only commands created through Command's
        // constructor run here, and they get none of the rest of the line. Rhino runs any of its
        // commands and feeds the rest of the script to their prompts.
        var command = Command.Find(englishName);
        if (command == null)
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }
        var mode = name.StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
        return command.RunCommand(doc, mode) == Result.Success;
    }

    private static bool ToggleZBuffer(RhinoDoc? doc)
    {
        var view = doc?.Views.ActiveView;
        if (view == null) return false;
        view.ActiveViewport.ShowZBuffer = !view.ActiveViewport.ShowZBuffer;
        view.Redraw();
        return true;
    }

    // -_ViewCaptureToFile "<path>" _Width=W _Height=H _DrawGrid=_No _DrawWorldAxes=_No _DrawCPlaneAxes=_No _Enter
    private static bool ViewCaptureToFile(RhinoDoc? doc, string arguments)
    {
        var view = doc?.Views.ActiveView;
        var path = Regex.Match(arguments, "\"([^\"]+)\"");
        if (view == null || !path.Success) return false;

        // Only Width, Height, DrawGrid, DrawCPlaneAxes and DrawWorldAxes are read from the
        // options; any other option given on the line has no effect here.
        var options = Regex.Matches(arguments, @"_(\w+)=_?(\w+)")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
        var vp = view.ActiveViewport;
        int Option(string key, int fallback) => options.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
        bool Shown(string key, bool current) => options.TryGetValue(key, out var v) ? !v.Equals("No", StringComparison.OrdinalIgnoreCase) : current;

        var (grid, axes, world) = (vp.ConstructionGridVisible, vp.ConstructionAxesVisible, vp.WorldAxesVisible);
        try
        {
            vp.ConstructionGridVisible = Shown("DrawGrid", grid);
            vp.ConstructionAxesVisible = Shown("DrawCPlaneAxes", axes);
            vp.WorldAxesVisible = Shown("DrawWorldAxes", world);
            using var bitmap = view.CaptureToBitmap(new System.Drawing.Size(Option("Width", vp.Size.Width), Option("Height", vp.Size.Height)));
            bitmap.Save(path.Groups[1].Value, ImageFormat.Png);
            return true;
        }
        catch (Exception ex)
        {
            WriteLine("ViewCaptureToFile failed: " + ex.Message);
            return false;
        }
        finally
        {
            (vp.ConstructionGridVisible, vp.ConstructionAxesVisible, vp.WorldAxesVisible) = (grid, axes, world);
        }
    }
}
