using obviVel.Core.Services;

namespace obviVel.Rhino.Services;

/// <summary>
/// Rhino-host implementation of <see cref="IImageConformService"/>.
/// Conform delegates to <see cref="BitmapConform.ToTarget"/>; PNG re-encode delegates
/// to <see cref="PngProvenanceTagger"/>, which adds the software
/// provenance tags during the encode.
/// </summary>
public sealed class RhinoImageConformService : IImageConformService
{
    /// <summary>
    /// Invalid base64 throws FormatException. Bytes that are not a decodable image make the Bitmap
    /// constructor throw.
    /// </summary>
    public string ConformToTarget(string imageBase64, int targetWidth, int targetHeight)
    {
        byte[] bytes = Convert.FromBase64String(imageBase64);
        using var src = new MemoryStream(bytes);
        // GDI+ needs the source stream open for the bitmap's lifetime. Disposal runs in reverse
        // order, so the bitmap goes before src.
        using var bmp = new System.Drawing.Bitmap(src);
        using var conformed = BitmapConform.ToTarget(bmp, new System.Drawing.Size(targetWidth, targetHeight));
        return EncodePngWithProvenance(conformed);
    }

    public string EnsurePng(string imageBase64)
    {
        // Re-encode even PNG inputs from other providers (Stability, Midjourney)
        // so the provenance tags + 96 DPI standard are applied uniformly.
        byte[] bytes = Convert.FromBase64String(imageBase64);
        using var src = new MemoryStream(bytes);
        using var bmp = new System.Drawing.Bitmap(src);
        return EncodePngWithProvenance(bmp);
    }

    private static string EncodePngWithProvenance(System.Drawing.Bitmap bmp)
    {
        // Changes only the bitmap's DPI metadata; the pixel size stays the same. The caller's
        // bitmap is modified in place.
        bmp.SetResolution(96f, 96f);

        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

        // Tags go onto the encoded PNG bytes, so they must be added after Save.
        byte[] taggedBytes = PngProvenanceTagger.AddAiGeneratedTags(ms.ToArray());
        return Convert.ToBase64String(taggedBytes);
    }
}
