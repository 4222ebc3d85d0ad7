using System;
using System.Drawing;

namespace obviVel.Rhino.Services
{
    public static class BitmapConform
    {
        /// <summary>
        /// Center-crops <paramref name="raw"/> to <paramref name="targetSize"/>'s aspect (cover fit)
        /// and scales it to the exact target dimensions. Avoids stretch distortion when source
        /// and target aspects differ. If source aspect already matches, returns
        /// <paramref name="raw"/> scaled directly.
        /// </summary>
        public static Bitmap ToTarget(Bitmap raw, Size targetSize)
        {
            // The source is cropped around its center to the target aspect, then scaled. For
            // example, 1920x1080 to 1000x1000 gives a 1080-wide crop starting at x=420.
            double targetAspect = (double)targetSize.Width / targetSize.Height;
            double rawAspect = (double)raw.Width / raw.Height;

            double cropW = raw.Width;
            double cropH = raw.Height;
            double cropX = 0;
            double cropY = 0;

            if (rawAspect > targetAspect)
            {
                // Raw is wider than target: crop left/right.
                cropW = raw.Height * targetAspect;
                cropX = (raw.Width - cropW) / 2.0;
            }
            else if (rawAspect < targetAspect)
            {
                // Raw is taller than target: crop top/bottom.
                cropH = raw.Width / targetAspect;
                cropY = (raw.Height - cropH) / 2.0;
            }

            var cropRect = new Rectangle((int)Math.Round(cropX), (int)Math.Round(cropY), (int)Math.Round(cropW), (int)Math.Round(cropH));
            // Rounding can push the rectangle one pixel past the source edge, so it is clipped to
            // the bitmap bounds before Clone.
            cropRect.Intersect(new Rectangle(0, 0, raw.Width, raw.Height));

            using var cropped = raw.Clone(cropRect, raw.PixelFormat);
            // The intermediate crop is disposed, and the caller owns the returned bitmap.
            return new Bitmap(cropped, targetSize);
        }
    }
}
