/*
 * Decides whether a bitmap has enough brightness variation to use: it walks whole rows and whole
 * columns at a spaced interval, turns each pixel into a luminance, and returns true as soon as the
 * running spread between darkest and brightest reaches 8 levels.
 */
using System.Collections.Generic;
using System.Drawing;

namespace obviVel.Rhino.Services
{
    internal static class CaptureBitmapDiagnostics
    {
        private const int MinimumLuminanceRange = 8;

        public static bool HasUsableContrast(Bitmap bitmap)
        {
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                return false;

            int min = 255, max = 0;
            // Aims at about 32 sampled lines per axis; e.g. a 640-wide bitmap gives xStep 20,
            // while anything under 64 wide falls back to step 1.
            int xStep = System.Math.Max(1, bitmap.Width / 32);
            int yStep = System.Math.Max(1, bitmap.Height / 32);
            int lastX = bitmap.Width - 1;
            int lastY = bitmap.Height - 1;

            // Whole sampled rows and columns: thin edge lines cross them where they would miss a grid of points.
            foreach (int y in SamplePositions(yStep, lastY))
            foreach (int x in SamplePositions(1, lastX))
                if (Sample(x, y)) return true;
            foreach (int x in SamplePositions(xStep, lastX))
            foreach (int y in SamplePositions(1, lastY))
                if (Sample(x, y)) return true;

            return false;

            bool Sample(int x, int y)
            {
                var pixel = bitmap.GetPixel(x, y);
                // Integer weighted luminance in 0–255; pure white gives (255*299 + 255*587 +
                // 255*114) / 1000 = 255.
                int luminance = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                min = System.Math.Min(min, luminance);
                max = System.Math.Max(max, luminance);
                return max - min >= MinimumLuminanceRange;
            }
        }

        private static IEnumerable<int> SamplePositions(int step, int last)
        {
            // Yields 0, step, 2*step and so on below last, then last itself, so the final row or
            // column is always visited; when last is 0 only 0 is yielded.
            for (int value = 0; value < last; value += step)
                yield return value;
            yield return last;
        }
    }
}
