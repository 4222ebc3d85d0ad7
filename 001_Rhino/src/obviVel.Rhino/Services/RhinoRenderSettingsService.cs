/*
 * Reads and writes the active Rhino document's safe-frame flag and render image size. It also
 * relays Rhino's global SafeFrame.Changed event as SafeFrameEnabledChanged, carrying the current
 * enabled state. With no active document, getters return false or (0, 0) and setters do nothing.
 * Setters take RenderSettings, change it, assign it back, and skip the write when nothing would
 * change. The subscription made in the constructor is removed only by Dispose.
 */
using obviVel.Core.Services;
using RhinoRender = Rhino.Render;

namespace obviVel.Rhino.Services;

/// <summary>
/// Rhino-only adapter around the document render settings' safe frame.
/// Lives in the host assembly so Core stays free of <c>RhinoObject</c> references.
/// </summary>
public class RhinoRenderSettingsService : IRhinoRenderSettingsService, IDisposable
{
    public RhinoRenderSettingsService()
    {
        RhinoRender.SafeFrame.Changed += OnSafeFrameChanged;
    }

    public event EventHandler<bool>? SafeFrameEnabledChanged;

    public void Dispose()
    {
        RhinoRender.SafeFrame.Changed -= OnSafeFrameChanged;
    }

    public bool GetSafeFrameEnabled()
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        return doc is not null && doc.RenderSettings.SafeFrame.Enabled;
    }

    public void SetSafeFrameEnabled(bool enabled)
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        if (doc is null) return;

        var settings = doc.RenderSettings;
        if (settings.SafeFrame.Enabled == enabled) return;

        settings.SafeFrame.Enabled = enabled;
        // Turning the frame on also turns on the live frame and a linked action frame at 95% in X
        // and Y; turning it off leaves those values as they were.
        if (enabled)
        {
            settings.SafeFrame.LiveFrameOn = true;
            settings.SafeFrame.ActionFrameOn = true;
            settings.SafeFrame.ActionFrameLinked = true;
            settings.SafeFrame.ActionFrameXScale = 0.95;
            settings.SafeFrame.ActionFrameYScale = 0.95;
        }
        // Assigning the settings back is what applies the changes to the document.
        doc.RenderSettings = settings;
    }

    public (int Width, int Height) GetImageSize()
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        if (doc is null) return (0, 0);
        var size = doc.RenderSettings.ImageSize;
        return (size.Width, size.Height);
    }

    public void SetImageSize(int width, int height)
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        if (doc is null) return;
        var settings = doc.RenderSettings;
        // If the viewport size was in use, this still writes, to switch to a fixed size even when
        // the dimensions already match.
        if (settings.UseViewportSize == false && settings.ImageSize.Width == width && settings.ImageSize.Height == height)
            return;
        settings.UseViewportSize = false;
        settings.ImageSize = new System.Drawing.Size(width, height);
        doc.RenderSettings = settings;
    }

    private void OnSafeFrameChanged(object? sender, RhinoRender.RenderPropertyChangedEvent e)
    {
        // The event data is ignored and the state is read again from the active document, so
        // subscribers get false when none is open.
        SafeFrameEnabledChanged?.Invoke(this, GetSafeFrameEnabled());
    }
}
