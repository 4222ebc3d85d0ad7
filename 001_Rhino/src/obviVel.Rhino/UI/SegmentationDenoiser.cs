using obviVel.Core.Services;

namespace obviVel.Rhino.UI;

/// <summary>
/// Cleans ID-pass segmentations and builds the outlined region overlay: square-window
/// majority/mode filters, dilation and outline composition on row-major pixel arrays.
/// </summary>
internal static class SegmentationDenoiser
{
    /// <summary>Keeps a pixel set when more than half of its (2r+1)² window is set.</summary>
    public static bool[] MajorityFilter(bool[] mask, int width, int height, int radius)
    {
        var sum = Integral(mask, width, height);
        var result = new bool[mask.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var (count, area) = Window(sum, width, height, x, y, radius);
                result[y * width + x] = count * 2 > area;
            }
        }
        return result;
    }

    /// <summary>Sets every pixel within <paramref name="radius"/> (square window) of a set pixel.</summary>
    public static bool[] Dilate(bool[] mask, int width, int height, int radius)
    {
        var sum = Integral(mask, width, height);
        var result = new bool[mask.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
                result[y * width + x] = Window(sum, width, height, x, y, radius).Count > 0;
        }
        return result;
    }

    /// <summary>
    /// Layers the region masks into one overlay: each region's fill, an outline of
    /// <paramref name="coreThickness"/> along its inner border, and a halo of
    /// <paramref name="haloThickness"/> around that outline. Earlier regions win overlaps.
    /// </summary>
    public static OverlayPixel[] ComposeOverlay(bool[][] masks, int width, int height, int coreThickness, int haloThickness)
    {
        var overlay = new OverlayPixel[width * height];
        Array.Fill(overlay, new OverlayPixel(MaskOverlayLayer.Transparent, 0));
        var cores = new bool[masks.Length][];
        var fullWindow = (2 * coreThickness + 1) * (2 * coreThickness + 1);

        for (var t = masks.Length - 1; t >= 0; t--)
        {
            var mask = masks[t];
            var sum = Integral(mask, width, height);
            cores[t] = new bool[mask.Length];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    if (!mask[i])
                        continue;
                    overlay[i] = new OverlayPixel(MaskOverlayLayer.Fill, t);
                    cores[t][i] = Window(sum, width, height, x, y, coreThickness).Count < fullWindow;
                }
            }
        }

        for (var t = masks.Length - 1; t >= 0; t--)
        {
            var halo = Dilate(cores[t], width, height, haloThickness);
            for (var i = 0; i < halo.Length; i++)
            {
                if (halo[i])
                    overlay[i] = new OverlayPixel(MaskOverlayLayer.DarkHalo, t);
            }
        }

        for (var t = masks.Length - 1; t >= 0; t--)
        {
            for (var i = 0; i < cores[t].Length; i++)
            {
                if (cores[t][i])
                    overlay[i] = new OverlayPixel(MaskOverlayLayer.Core, t);
            }
        }

        return overlay;
    }

    /// <summary>Replaces each key with the most frequent key of its window; ties keep the pixel's own key.</summary>
    public static int[] ModeFilter(int[] keys, int width, int height, int radius)
    {
        var result = new int[keys.Length];
        var window = new int[(2 * radius + 1) * (2 * radius + 1)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var n = 0;
                for (var wy = Math.Max(0, y - radius); wy <= Math.Min(height - 1, y + radius); wy++)
                {
                    for (var wx = Math.Max(0, x - radius); wx <= Math.Min(width - 1, x + radius); wx++)
                        window[n++] = keys[wy * width + wx];
                }

                var best = keys[y * width + x];
                var bestCount = Occurrences(window, n, best);
                for (var a = 0; a < n; a++)
                {
                    var count = Occurrences(window, n, window[a]);
                    if (count > bestCount)
                    {
                        best = window[a];
                        bestCount = count;
                    }
                }
                result[y * width + x] = best;
            }
        }
        return result;
    }

    private static int Occurrences(int[] window, int n, int key)
    {
        var count = 0;
        for (var i = 0; i < n; i++)
        {
            if (window[i] == key)
                count++;
        }
        return count;
    }

    /// <summary>Summed-area table of set pixels, (width+1)×(height+1) with a zero first row and column.</summary>
    private static int[] Integral(bool[] mask, int width, int height)
    {
        var stride = width + 1;
        var sum = new int[stride * (height + 1)];
        for (var y = 0; y < height; y++)
        {
            var row = 0;
            for (var x = 0; x < width; x++)
            {
                if (mask[y * width + x])
                    row++;
                sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + row;
            }
        }
        return sum;
    }

    /// <summary>Set pixels and pixel count of the square window around (x, y), clipped to the image.</summary>
    private static (int Count, int Area) Window(int[] sum, int width, int height, int x, int y, int radius)
    {
        var x0 = Math.Max(0, x - radius);
        var y0 = Math.Max(0, y - radius);
        var x1 = Math.Min(width, x + radius + 1);
        var y1 = Math.Min(height, y + radius + 1);
        var stride = width + 1;
        var count = sum[y1 * stride + x1] - sum[y0 * stride + x1] - sum[y1 * stride + x0] + sum[y0 * stride + x0];
        return (count, (x1 - x0) * (y1 - y0));
    }
}
