/*
 * Loads an image file and returns a scaled copy that fits within the given box, along with the
 * source's pixel size. A missing file, an empty image, or any failure while loading or drawing
 * gives a null bitmap and zero sizes instead of throwing.
 */
using obviVel.Core.Utilities;
using Eto.Drawing;

namespace obviVel.Rhino.UI.Controls;

internal static class HistoryThumbnailLoader
{
    public static HistoryThumbnail Load(string path, int maxWidth, int maxHeight)
    {
        if (!File.Exists(path))
            return new(null, 0, 0);

        try
        {
            // FileShare.ReadWrite lets the file open even while another process still holds it
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var original = new Bitmap(stream);

            if (original.Width <= 0 || original.Height <= 0)
                return new(null, 0, 0);

            var (thumbnailWidth, thumbnailHeight) = ImageFitSizeCalculator.Calculate(
                original.Width,
                original.Height,
                maxWidth,
                maxHeight);

            var thumbnail = new Bitmap(thumbnailWidth, thumbnailHeight, PixelFormat.Format32bppRgba);
            using var graphics = new Graphics(thumbnail);
            graphics.ImageInterpolation = ImageInterpolation.High;
            graphics.DrawImage(
                original,
                new RectangleF(0, 0, thumbnailWidth, thumbnailHeight));

            // The caller owns the returned thumbnail; only the source bitmap and the graphics are
            // disposed here.
            return new(thumbnail, original.Width, original.Height);
        }
        catch
        {
            return new(null, 0, 0);
        }
    }
}
