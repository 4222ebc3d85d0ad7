// Stand-in for RhinoCommon's ViewportInfo and ViewInfo: camera snapshots of a viewport or a named view.
using Rhino.Display;

namespace Rhino.DocObjects;

public sealed class ViewportInfo
{
    public ViewportInfo(RhinoViewport rhinoViewport)
    {
        Camera = rhinoViewport.Camera.Clone();
    }

    internal Camera Camera { get; }

    // A new aspect widens or heightens the frustum so that it still holds everything it held.
    public double FrustumAspect
    {
        get => Camera.Aspect;
        set => Camera.SetAspectContaining((float)value);
    }
}

public sealed class ViewInfo
{
    internal ViewInfo(string name, Camera camera)
    {
        Name = name;
        Camera = camera;
    }

    public string Name { get; }

    internal Camera Camera { get; }
}
