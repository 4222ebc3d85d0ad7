/*
 * Applies photo-style adjustments in place to a packed 8-bit buffer whose first three bytes per
 * pixel are read as blue, green and red. ApplyAdjustments first computes per-call factors, an
 * optional 256-entry tone-curve table from BuildCurveLut and an optional bloom mask on an
 * 8×8-pixel block grid. It then runs a fixed per-pixel chain: brightness, shadows, temperature and
 * tint, contrast, curve, vibrance, saturation, bloom and vignette, with a clamp at the end.
 * ComputeHistogram reads the buffer separately and leaves it unchanged.
 */
using obviVel.Core.Models;
using System;

namespace obviVel.Core.Services;

public class ImageProcessor : IImageProcessor
{
    /// <summary>
    /// Tone width over which curve edits fade out at each end, so 0 and 1 stay pinned.
    /// </summary>
    private const float CurveEndpointFadeWidth = 0.08f;

    /// <summary>
    /// Only the first three bytes of each pixel are read and written, so a fourth byte is left as
    /// is; stride is bytes per row.
    /// </summary>
    public void ApplyAdjustments(byte[] pixels, int width, int height, int stride, int bpp, ImageProcessingParams p)
    {
        if (!p.HasAnyAdjustment) return;
        
        // Sliders are divided by 100: Brightness 20 adds 0.2 per channel, Contrast 50 gives factor
        // 1.5, and Saturation -100 gives 0, collapsing each pixel to its luma.
        float brightnessOffset = p.Brightness / 100f;
        float contrastFactor = (p.Contrast + 100f) / 100f;
        float saturationFactor = (p.Saturation + 100f) / 100f;
        float temperatureShift = p.Temperature / 100f;
        float tintShift = p.Tint / 100f;
        
        float[]? curveLut = null;
        if (p.CurveEnabled)
        {
            curveLut = BuildCurveLut(p);
        }

        // Width 100 gives 12 block columns; columns 96–99 reuse the last block through the
        // Math.Min below, and images narrower than 8 still get one block.
        int blocksX = Math.Max(1, width / 8);
        int blocksY = Math.Max(1, height / 8);
        float[]? bloomMask = null;
        if (p.BloomIntensity > 0)
        {
            bloomMask = ComputeBloom(pixels, width, height, stride, bpp, blocksX, blocksY, p.BloomIntensity, p.BloomRadius);
        }

        for (int y = 0; y < height; y++)
        {
            int by = Math.Min(blocksY - 1, y / 8);
            for (int x = 0; x < width; x++)
            {
                int i = (y * stride) + (x * bpp);
                // Skips pixels whose three bytes would run past the buffer end.
                if (i + 2 >= pixels.Length) continue;

                float b = pixels[i + 0] / 255f;
                float g = pixels[i + 1] / 255f;
                float r = pixels[i + 2] / 255f;

                r += brightnessOffset; g += brightnessOffset; b += brightnessOffset;
                if (p.BasicToneShadows != 0f)
                {
                    // The lift is weighted by squared darkness: BasicToneShadows 50 at luma 0.2
                    // lifts by 0.5 × 0.4 × 0.64 = 0.128, and white gets none.
                    float luminance = Math.Clamp(0.299f * r + 0.587f * g + 0.114f * b, 0f, 1f);
                    float shadowWeight = (1f - luminance) * (1f - luminance);
                    float shadowLift = (p.BasicToneShadows / 100f) * 0.4f * shadowWeight;
                    r += shadowLift;
                    g += shadowLift;
                    b += shadowLift;
                }
                r += temperatureShift * 0.1f; b -= temperatureShift * 0.1f;
                g += tintShift * 0.1f; 

                // Contrast pivots on 0.5: with factor 1.5, 0.7 becomes 0.8; values may leave 0–1
                // until the final clamp.
                r = ((r - 0.5f) * contrastFactor) + 0.5f;
                g = ((g - 0.5f) * contrastFactor) + 0.5f;
                b = ((b - 0.5f) * contrastFactor) + 0.5f;
                float lum = 0.299f * r + 0.587f * g + 0.114f * b;

                if (curveLut != null)
                {
                    // The curve acts on luma and scales all channels by curve(luma)/luma, keeping
                    // their ratios; luma at or below 0.001 is left unscaled to avoid dividing by
                    // near zero.
                    int lumBin = Math.Clamp((int)(lum * 255f), 0, 255);
                    float curveRatio = lum > 0.001f ? curveLut[lumBin] / lum : 1f;
                    r *= curveRatio;
                    g *= curveRatio;
                    b *= curveRatio;
                    lum *= curveRatio; // vibrance and saturation blend toward the curved tone
                }

                if (p.Vibrance != 0f)
                {
                    float max = Math.Max(r, Math.Max(g, b));
                    float min = Math.Min(r, Math.Min(g, b));
                    float sat = Math.Clamp(max - min, 0f, 1f);
                    // Muted pixels gain more: Vibrance 50 with a max−min spread of 0.2 gives 1 +
                    // 0.8 × 0.5 × 0.6 = 1.24.
                    float vAmt = 1f + ((1f - sat) * (p.Vibrance / 100f) * 0.6f);
                    r = lum + (r - lum) * vAmt;
                    g = lum + (g - lum) * vAmt;
                    b = lum + (b - lum) * vAmt;
                }

                r = lum + (r - lum) * saturationFactor;
                g = lum + (g - lum) * saturationFactor;
                b = lum + (b - lum) * saturationFactor;

                if (bloomMask != null)
                {
                    int bx = Math.Min(blocksX - 1, x / 8);
                    float bVal = bloomMask[(by * blocksX) + bx];
                    r += bVal;
                    g += bVal;
                    b += bVal;
                }

                if (p.VignetteAmount > 0)
                {
                    // Corners lie at squared distance 0.5 from the centre, so VignetteAmount 25
                    // halves them and 50 makes them black.
                    float dxv = (float)x / width - 0.5f;
                    float dyv = (float)y / height - 0.5f;
                    float vignetteFactor = 1f - (dxv * dxv + dyv * dyv) * (p.VignetteAmount * 0.04f);
                    r *= vignetteFactor; g *= vignetteFactor; b *= vignetteFactor;
                }

                // The byte cast truncates, so 0.999 becomes 254.
                pixels[i + 0] = (byte)(Math.Clamp(b, 0f, 1f) * 255f);
                pixels[i + 1] = (byte)(Math.Clamp(g, 0f, 1f) * 255f);
                pixels[i + 2] = (byte)(Math.Clamp(r, 0f, 1f) * 255f);
            }
        }
    }

    public float[] BuildCurveLut(ImageProcessingParams p)
    {
        float[] lut = new float[256];
        for (int i = 0; i < 256; i++)
            lut[i] = CalculateCurve(i / 255f, p);
        return lut;
    }

    /// <summary>
    /// Bins unadjusted pixels by truncated luma with the same weights used elsewhere.
    /// </summary>
    public int[] ComputeHistogram(byte[] pixels, int width, int height, int stride, int bpp)
    {
        int[] hist = new int[256];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * stride) + (x * bpp);
                if (i + 2 < pixels.Length)
                {
                    float b = pixels[i + 0] / 255f;
                    float g = pixels[i + 1] / 255f;
                    float r = pixels[i + 2] / 255f;
                    int lum = Math.Clamp((int)((0.299f * r + 0.587f * g + 0.114f * b) * 255f), 0, 255);
                    hist[lum]++;
                }
            }
        }
        return hist;
    }

    private static float CalculateCurve(float x, ImageProcessingParams p)
    {
        if (x <= 0f) return 0f;
        if (x >= 1f) return 1f;

        // Each slider adds a Gaussian bump of width 0.15 at its centre below; Midtones 50 alone
        // moves tone 0.35 to 0.85.
        float sN = p.Shadows / 100f;
        float mN = p.Midtones / 100f;
        float lN = p.Lights / 100f;
        float wN = p.Whites / 100f;
        float hN = p.Highlights / 100f;

        float offset = 0f;
        offset += sN * GaussianWeight(x, 0.15f, 0.15f);
        offset += mN * GaussianWeight(x, 0.35f, 0.15f);
        offset += lN * GaussianWeight(x, 0.55f, 0.15f);
        offset += wN * GaussianWeight(x, 0.75f, 0.15f);
        offset += hN * GaussianWeight(x, 0.95f, 0.15f);

        float y = x + offset * EndpointFade(x);
        return Math.Clamp(y, 0f, 1f);
    }

    private static float EndpointFade(float x)
    {
        // Equals 1 between 0.08 and 0.92 and falls to 0 at each end; at tone 0.04 it is 0.5.
        float rise = SmoothStep(0f, CurveEndpointFadeWidth, x);
        float fall = SmoothStep(0f, CurveEndpointFadeWidth, 1f - x);
        return rise * fall;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float GaussianWeight(float x, float center, float sigma)
    {
        return MathF.Exp(-((x - center) * (x - center)) / (2f * sigma * sigma));
    }

    /// <summary>
    /// Each 8×8 block glows from its brightest pixel, then the grid is blurred; pixels past the
    /// last whole block are never scanned.
    /// </summary>
    private static float[] ComputeBloom(byte[] pixels, int width, int height, int stride, int bpp, int bw, int bh, float bloomIntensity, float bloomRadius)
    {
        float[] bloomMask = new float[bw * bh];
        for (int by = 0; by < bh; by++)
        {
            int yStart = by * 8;
            int yEnd = Math.Min(yStart + 8, height);
            for (int bx = 0; bx < bw; bx++)
            {
                int xStart = bx * 8;
                int xEnd = Math.Min(xStart + 8, width);
                float maxLum = 0f;
                for (int y = yStart; y < yEnd; y++)
                {
                    int rowOffset = y * stride;
                    for (int x = xStart; x < xEnd; x++)
                    {
                        int i = rowOffset + (x * bpp);
                        if (i + 2 < pixels.Length)
                        {
                            float lumVal = 0.299f * (pixels[i + 2] / 255f) + 0.587f * (pixels[i + 1] / 255f) + 0.114f * (pixels[i + 0] / 255f);
                            if (lumVal > maxLum) maxLum = lumVal;
                        }
                    }
                }
                // Peaks from 0.55 to 1 map to 0 to 1 and are squared: at BloomIntensity 100, a
                // peak of 1.0 gives 1.5 and a peak of 0.775 gives 0.375.
                if (maxLum > 0.55f)
                {
                    float excess = (maxLum - 0.55f) * 2.2222223f;
                    bloomMask[(by * bw) + bx] = excess * excess * bloomIntensity * 0.015f;
                }
            }
        }

        // BloomRadius 12 gives 4 blocks; anything under 9 gives the minimum of 2.
        int radiusBlocks = Math.Max(2, (int)(bloomRadius / 3.0f));
        float[] temp = new float[bw * bh];
        
        // Two rounds of separable box blur, horizontal then vertical; writing to temp and copying
        // back makes each pass read only the previous pass's values.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    float sum = 0f;
                    int count = 0;
                    for (int dx = -radiusBlocks; dx <= radiusBlocks; dx++)
                    {
                        int nx = bx + dx;
                        if (nx >= 0 && nx < bw)
                        {
                            sum += bloomMask[(by * bw) + nx];
                            count++;
                        }
                    }
                    // Only neighbours inside the grid are counted, so edge blocks average fewer
                    // values instead of mixing in zeros.
                    temp[(by * bw) + bx] = sum / count;
                }
            }
            Array.Copy(temp, bloomMask, bw * bh);

            for (int bx = 0; bx < bw; bx++)
            {
                for (int by = 0; by < bh; by++)
                {
                    float sum = 0f;
                    int count = 0;
                    for (int dy = -radiusBlocks; dy <= radiusBlocks; dy++)
                    {
                        int ny = by + dy;
                        if (ny >= 0 && ny < bh)
                        {
                            sum += bloomMask[(ny * bw) + bx];
                            count++;
                        }
                    }
                    temp[(by * bw) + bx] = sum / count;
                }
            }
            Array.Copy(temp, bloomMask, bw * bh);
        }
        return bloomMask;
    }
}
