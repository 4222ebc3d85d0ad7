// Stand-in for Eto.Drawing Font, FontFamily, FontFamilies and Fonts: System.Drawing fonts sized in points.
using SD = System.Drawing;

namespace Eto.Drawing;

public class Font : Widget
{
    private const float DefaultSystemSize = 9f;

    public Font(FontFamily family, float size, FontStyle style = FontStyle.None, FontDecoration decoration = FontDecoration.None)
    {
        Native = new SD.Font(family.Native, size, ToSD(style), SD.GraphicsUnit.Point);
    }

    public Font(string family, float size, FontStyle style = FontStyle.None)
    {
        Native = new SD.Font(family, size, ToSD(style), SD.GraphicsUnit.Point);
    }

    public Font(SystemFont systemFont, float? size = null)
    {
        Native = new SD.Font(SD.FontFamily.GenericSansSerif, size ?? DefaultSystemSize, SD.FontStyle.Regular, SD.GraphicsUnit.Point);
    }

    internal SD.Font Native { get; }

    // Line spacing in pixels at 96 dpi.
    public float LineHeight => Native.GetHeight(96f);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Native.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only Bold carries over; Italic and the decoration argument are dropped in this stub, whereas
    /// Eto draws italic, underlined and struck-out text.
    /// </summary>
    private static SD.FontStyle ToSD(FontStyle style) =>
        style.HasFlag(FontStyle.Bold) ? SD.FontStyle.Bold : SD.FontStyle.Regular;
}

public sealed class FontFamily
{
    internal FontFamily(SD.FontFamily native)
    {
        Native = native;
    }

    internal SD.FontFamily Native { get; }

    public string Name => Native.Name;
}

public static class FontFamilies
{
    private static FontFamily? _sans;

    public static FontFamily Sans => _sans ??= new FontFamily(SD.FontFamily.GenericSansSerif);
}

public static class Fonts
{
    public static IEnumerable<FontFamily> AvailableFontFamilies => SD.FontFamily.Families.Select(f => new FontFamily(f));
}
