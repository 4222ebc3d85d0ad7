/*
 * Turns a depth lookup into a 24-bit grayscale bitmap in which minZ maps to white and maxZ to
 * black, while non-finite or out-of-range depths stay black. Pixels are composed in a managed
 * buffer and copied into the locked bitmap in one block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace obviVel.Rhino.Services
{
    internal static class DepthBitmapRasterizer
    {
        public static Bitmap FromZValues(
            int width,
            int height,
            float minZ,
            float maxZ,
            Func<int, int, float> zValueAt)
        {
            if (width <= 0)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0)
                throw new ArgumentOutOfRangeException(nameof(height));
            // Rejects ranges of a millionth or less, including maxZ below minZ, so the later
            // division by depthRange stays meaningful.
            if (maxZ - minZ <= 0.000001f)
                throw new ArgumentException("Depth range must be non-zero.", nameof(maxZ));

            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            float depthRange = maxZ - minZ;

            var rect = new Rectangle(0, 0, width, height);
            var bitmapData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            try
            {
                int stride = bitmapData.Stride;
                // Stride may be larger than width*3 because rows are padded; the buffer follows
                // that layout so one Marshal.Copy fills the whole image.
                var bytes = new byte[stride * height];

                for (int pixelY = 0; pixelY < height; pixelY++)
                {
                    int row = pixelY * stride;
                    for (int pixelX = 0; pixelX < width; pixelX++)
                    {
                        float z = zValueAt(pixelX, pixelY);
                        int gray = 0;

                        if (float.IsFinite(z) && z >= minZ && z <= maxZ)
                        {
                            float normalized = Math.Clamp((z - minZ) / depthRange, 0f, 1f);
                            // Nearer is brighter; e.g. minZ 0, maxZ 10 and z 2.5 give normalized
                            // 0.25 and gray round(0.75*255) = 191.
                            gray = (int)MathF.Round((1f - normalized) * 255f);
                        }

                        int index = row + pixelX * 3;
                        // The same value goes into all three channels, so the channel order of the
                        // 24bpp layout does not matter.
                        bytes[index] = (byte)gray;
                        bytes[index + 1] = (byte)gray;
                        bytes[index + 2] = (byte)gray;
                    }
                }

                Marshal.Copy(bytes, 0, bitmapData.Scan0, bytes.Length);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }
    }
}
