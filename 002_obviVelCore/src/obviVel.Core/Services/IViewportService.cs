/*
 * Lists viewports and display mode names, and gives the active viewport, which may be null.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IViewportService
{
    IReadOnlyList<ViewportDescriptor> GetViewports();
    IReadOnlyList<string> GetDisplayModeNames();
    ViewportDescriptor? GetActiveViewport();
    string GetActiveDisplayModeName();
}
