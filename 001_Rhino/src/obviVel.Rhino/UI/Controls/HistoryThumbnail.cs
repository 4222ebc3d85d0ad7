using Eto.Drawing;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// A scaled-down history image and the pixel size of the render it was made from.
/// <see cref="Bitmap"/> is null when the file could not be read.
/// </summary>
internal sealed record HistoryThumbnail(Bitmap? Bitmap, int OriginalWidth, int OriginalHeight) : IDisposable
{
    /// <summary>
    /// The null check covers thumbnails whose file could not be read.
    /// </summary>
    public void Dispose() => Bitmap?.Dispose();
}
