// Stand-in for RhinoCommon's Rhino.Render settings: render image size and the safe frame.
using System.Drawing;

namespace Rhino.Render;

public class RenderPropertyChangedEvent : EventArgs;

public sealed class SafeFrame
{
    public bool Enabled { get; set; }
    public bool LiveFrameOn { get; set; } = true;
    public bool ActionFrameOn { get; set; } = true;
    public bool TitleFrameOn { get; set; } = true;
    public bool FieldsOn { get; set; }
    public bool ActionFrameLinked { get; set; } = true;
    public double ActionFrameXScale { get; set; } = 0.9;
    public double ActionFrameYScale { get; set; } = 0.9;

    public static event EventHandler<RenderPropertyChangedEvent>? Changed;

    internal SafeFrame Copy() => (SafeFrame)MemberwiseClone();

    internal bool SameAs(SafeFrame other) =>
        (Enabled, LiveFrameOn, ActionFrameOn, TitleFrameOn, FieldsOn, ActionFrameLinked, ActionFrameXScale, ActionFrameYScale) ==
        (other.Enabled, other.LiveFrameOn, other.ActionFrameOn, other.TitleFrameOn, other.FieldsOn, other.ActionFrameLinked, other.ActionFrameXScale, other.ActionFrameYScale);

    internal static void RaiseChanged(RhinoDoc doc) => Changed?.Invoke(doc, new RenderPropertyChangedEvent());
}

public sealed class RenderSettings
{
    public SafeFrame SafeFrame { get; private set; } = new();
    public Size ImageSize { get; set; } = new(640, 480);
    public bool UseViewportSize { get; set; } = true;

    internal RenderSettings Copy()
    {
        var copy = (RenderSettings)MemberwiseClone();
        copy.SafeFrame = SafeFrame.Copy();
        return copy;
    }
}
