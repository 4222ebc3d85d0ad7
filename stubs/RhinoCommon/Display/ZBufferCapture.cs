// Stand-in for RhinoCommon's ZBufferCapture: per-pixel depth of the viewport's solids at the viewport's size.
using System.Drawing;

namespace Rhino.Display;

public sealed class ZBufferCapture : IDisposable
{
    private readonly RhinoViewport _viewport;
    private DisplayModeDescription _mode;
    private DepthFrame? _frame;
    // The stand-in scene holds only solids: curves, points, text, annotations and lights never write depth,
    // and isocurves and mesh wires are not drawn into the z-buffer; the requests are kept as made.
    private readonly Dictionary<string, bool> _shown = new();

    public ZBufferCapture(RhinoViewport viewport)
    {
        _viewport = viewport;
        _mode = viewport.DisplayMode;
    }

    // A mode that draws no surfaces (wireframe) leaves the z-buffer empty.
    private DepthFrame Frame => _frame ??= _mode.DisplayAttributes.Surface == SurfaceFill.None
        ? new DepthFrame(_viewport.Size.Width, _viewport.Size.Height)
        : ViewRenderer.Rasterize(_viewport.Document.Objects.All, _viewport.Camera, _viewport.Size.Width, _viewport.Size.Height);

    public void SetDisplayMode(Guid modeId)
    {
        _mode = DisplayModeDescription.GetDisplayMode(modeId) ?? _mode;
        _frame = null;
    }

    public void ShowIsocurves(bool on) => _shown["Isocurves"] = on;
    public void ShowMeshWires(bool on) => _shown["MeshWires"] = on;
    public void ShowCurves(bool on) => _shown["Curves"] = on;
    public void ShowPoints(bool on) => _shown["Points"] = on;
    public void ShowText(bool on) => _shown["Text"] = on;
    public void ShowAnnotations(bool on) => _shown["Annotations"] = on;
    public void ShowLights(bool on) => _shown["Lights"] = on;

    public int HitCount() => Frame.HitCount();

    public float MinZ() => Frame.Range().Min;

    public float MaxZ() => Frame.Range().Max;

    // Normalized depth: 0 near, 1 far; the background reads 1.
    public float ZValueAt(int x, int y) => Frame.Normalized(x, y);

    public Bitmap GrayscaleDib() => Frame.ToGrayscale();

    public void Dispose() => _frame = null;
}
