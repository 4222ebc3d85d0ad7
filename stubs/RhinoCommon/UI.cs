// Stand-in for RhinoCommon's Rhino.UI: SVG rasterizing, the main window and docked panels.
using System.Drawing;
using System.Drawing.Imaging;
using Rhino.PlugIns;
using Svg;

namespace Rhino.UI;

public static class DrawingUtilities
{
    // Renders the SVG scaled to fit a transparent bitmap of the given size.
    public static Bitmap BitmapFromSvg(string svg, int width, int height)
    {
        var document = SvgDocument.FromSvg<SvgDocument>(svg);
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        document.Draw(graphics, new SizeF(width, height));
        return bitmap;
    }
}

public static class RhinoEtoApp
{
    public static Eto.Forms.Window MainWindow { get; internal set; }
}

public static class Panels
{
    private static readonly Dictionary<Guid, (Type Type, string Caption, Icon? Icon)> _registered = new();
    private static readonly Dictionary<Guid, Eto.Forms.Control> _created = new();

    // Set by the host: shows a panel in its docking area.
    internal static Action<string, Icon?, Eto.Forms.Control>? Dock { get; set; }

    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
    {
        _registered[panelType.GUID] = (panelType, caption, icon);
    }

    // Creates the panel the first time, then docks it.
    public static void OpenPanel(Guid panelId)
    {
        if (!_registered.TryGetValue(panelId, out var panel))
        {
            RhinoApp.WriteLine($"No panel is registered with id {panelId}.");
            return;
        }
        if (!_created.TryGetValue(panelId, out var control))
            _created[panelId] = control = (Eto.Forms.Control)Activator.CreateInstance(panel.Type)!;
        if (Dock == null)
            RhinoApp.WriteLine($"{panel.Caption}: this host has no docking area.");
        else
            Dock(panel.Caption, panel.Icon, control);
    }
}
