using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface ICaptureService
{
    /// <summary>
    /// Captures viewport with optional geometry layer (edges, depth, idPass).
    /// </summary>
    CapturedImages Capture(CaptureRequest request);

    /// <summary>
    /// Returns the ID color for the given viewport as a string.
    /// </summary>
    string PickIdColor(ViewportDescriptor viewport);
}
