// Stands in for the obviVel backend's image models: result PNGs computed from the request's own images with System.Drawing.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace obviVel.Backend;

public static class ResultImages
{
    // The source recoloured in a tint taken from the prompt, with the edge map drawn in, at the output size.
    public static byte[] Render(string? sourceBase64, string? edgesBase64, string prompt, Dims size)
    {
        var tint = Tint(prompt);
        var px = sourceBase64 is null ? Blank(size) : Pixels(Decode(sourceBase64), size, InterpolationMode.HighQualityBicubic);
        var edges = edgesBase64 is null ? null : Pixels(Decode(edgesBase64), size, InterpolationMode.Bilinear);
        for (var i = 0; i < px.Length; i += 4)
        {
            var keep = edges is null ? 255 : Luma(edges, i);
            Recolour(px, i, tint, keep);
        }
        return Png(px, size);
    }

    public static byte[] Upscale(string imageBase64, int scale)
    {
        using var image = Decode(imageBase64);
        var size = new Dims(image.Width * scale, image.Height * scale);
        return Png(Pixels(image, size, InterpolationMode.HighQualityBicubic), size);
    }

    // Recolours each region of the mask (pixels exactly of the region's colour) in a tint taken from its prompt.
    public static byte[] Inpaint(string imageBase64, string maskBase64, IReadOnlyList<(string ColorHex, string Prompt)> regions)
    {
        using var image = Decode(imageBase64);
        var size = new Dims(image.Width, image.Height);
        var px = Pixels(image, size, InterpolationMode.HighQualityBicubic);
        var mask = Pixels(Decode(maskBase64), size, InterpolationMode.NearestNeighbor);
        var tints = new Dictionary<int, Color>();
        foreach (var region in regions)
            tints[ColorTranslator.FromHtml(region.ColorHex).ToArgb() & 0xFFFFFF] = Tint(region.Prompt);
        for (var i = 0; i < px.Length; i += 4)
        {
            if (tints.TryGetValue(mask[i] | mask[i + 1] << 8 | mask[i + 2] << 16, out var tint))
                Recolour(px, i, tint, 255);
        }
        return Png(px, size);
    }

    // A short description of the references' palette: count, brightness, warmth and mean colour.
    public static string DescribeStyle(IReadOnlyList<string> referencesBase64)
    {
        long r = 0, g = 0, b = 0, n = 0;
        foreach (var reference in referencesBase64)
        {
            var px = Pixels(Decode(reference), new Dims(16, 16), InterpolationMode.HighQualityBilinear);
            for (var i = 0; i < px.Length; i += 4, n++)
                (b, g, r) = (b + px[i], g + px[i + 1], r + px[i + 2]);
        }
        var mean = Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
        var light = mean.GetBrightness() switch { > 0.65f => "bright", < 0.35f => "dark", _ => "balanced" };
        var warmth = mean.R >= mean.B ? "warm" : "cool";
        return $"{light}, {warmth} palette around #{mean.R:X2}{mean.G:X2}{mean.B:X2}, taken from {referencesBase64.Count} reference image(s)";
    }

    private static Bitmap Decode(string base64)
    {
        try
        {
            return new Bitmap(new MemoryStream(Convert.FromBase64String(base64)));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            throw new ApiError(422, "Image data is not a base64 PNG or JPEG");
        }
    }

    private static byte[] Pixels(Bitmap image, Dims size, InterpolationMode mode)
    {
        using (image)
        using (var target = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(target))
            {
                g.InterpolationMode = mode;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, size.Width, size.Height));
            }
            var data = target.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new byte[size.Width * size.Height * 4];
            for (var y = 0; y < size.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, px, y * size.Width * 4, size.Width * 4);
            target.UnlockBits(data);
            return px;
        }
    }

    private static byte[] Png(byte[] px, Dims size)
    {
        using var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (var y = 0; y < size.Height; y++)
            Marshal.Copy(px, y * size.Width * 4, data.Scan0 + y * data.Stride, size.Width * 4);
        bitmap.UnlockBits(data);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static byte[] Blank(Dims size) => Enumerable.Repeat((byte)200, size.Width * size.Height * 4).ToArray();

    private static int Luma(byte[] px, int i) => (px[i] * 29 + px[i + 1] * 150 + px[i + 2] * 77) >> 8;

    // BGRA pixel := its luma times the tint, darkened by keep/255 (the edge map), fully opaque.
    private static void Recolour(byte[] px, int i, Color tint, int keep)
    {
        var luma = Luma(px, i) * keep / 255;
        px[i] = (byte)(luma * tint.B / 255);
        px[i + 1] = (byte)(luma * tint.G / 255);
        px[i + 2] = (byte)(luma * tint.R / 255);
        px[i + 3] = 255;
    }

    private static Color Tint(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Color.FromArgb(128 + hash[0] / 2, 128 + hash[1] / 2, 128 + hash[2] / 2);
    }
}
