// Stand-in for RhinoCommon's RhinoView: a view window whose captures are drawn by ViewRenderer.
using System.Drawing;

namespace Rhino.Display;

public class ViewEventArgs : EventArgs;

public sealed class RhinoView
{
    internal RhinoView(RhinoViewport viewport)
    {
        ActiveViewport = viewport;
    }

    public RhinoViewport ActiveViewport { get; }

    public static event EventHandler<ViewEventArgs>? Create;
    public static event EventHandler<ViewEventArgs>? Destroy;
    public static event EventHandler<ViewEventArgs>? Rename;

    // The host repaints a view on screen when it is redrawn.
    internal static event Action<RhinoView>? Redrawn;

    public void Redraw() => Redrawn?.Invoke(this);

    public Bitmap CaptureToBitmap() => CaptureToBitmap(ActiveViewport.Size);

    public Bitmap CaptureToBitmap(Size size) => CaptureToBitmap(size, ActiveViewport.DisplayMode);

    public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode) => ViewRenderer.Draw(ActiveViewport, size, mode);

    internal static void RaiseCreate(RhinoView view) => Create?.Invoke(view, new ViewEventArgs());
    internal static void RaiseDestroy(RhinoView view) => Destroy?.Invoke(view, new ViewEventArgs());
    internal static void RaiseRename(RhinoView view) => Rename?.Invoke(view, new ViewEventArgs());
}
