/*
 * Marks every viewport kind except Active and Named as needing zoom extents.
 */
namespace obviVel.Core.Models;

public static class ViewportKindExtensions
{
    public static bool RequiresZoomExtents(this ViewportKind kind)
    {
        return kind is not (ViewportKind.Active or ViewportKind.Named);
    }
}
