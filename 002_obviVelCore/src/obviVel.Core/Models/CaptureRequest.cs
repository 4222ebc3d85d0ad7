/*
 * Input for one capture: an optional viewport and display mode, a required target size, and flags
 * for the edge, depth and ID passes.
 */
namespace obviVel.Core.Models;

public class CaptureRequest
{
    public ViewportDescriptor? Viewport { get; init; }
    public string? SourceDisplayModeName { get; init; }
    public required int TargetWidth { get; init; }
    public required int TargetHeight { get; init; }
    public bool CaptureEdges { get; init; }
    public bool CaptureDepth { get; init; }
    public bool CaptureIdPass { get; init; }
}
