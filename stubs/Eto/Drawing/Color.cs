// Stand-in for Eto.Drawing.Color and Eto.Drawing.Colors: float RGBA channels, converted to System.Drawing colours.
using System.Globalization;

namespace Eto.Drawing;

public struct Color : IEquatable<Color>
{
    private const float Epsilon = 1f / 256f;

    public Color(float red, float green, float blue, float alpha = 1f)
    {
        R = red;
        G = green;
        B = blue;
        A = alpha;
    }

    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }

    public int Rb { get => ToByte(R); set => R = value / 255f; }
    public int Gb { get => ToByte(G); set => G = value / 255f; }
    public int Bb { get => ToByte(B); set => B = value / 255f; }
    public int Ab { get => ToByte(A); set => A = value / 255f; }

    public static Color FromRgb(int rgb) => FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    public static Color FromArgb(int red, int green, int blue, int alpha = 255) =>
        new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    // Accepts "" (transparent), #RGB, #ARGB, #RRGGBB and #AARRGGBB (alpha first).
    public static bool TryParse(string value, out Color color)
    {
        color = Colors.Transparent;
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return true;
        }
        if (text[0] != '#')
        {
            return false;
        }
        var hex = text[1..];
        if (hex.Length is 3 or 4)
        {
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        }
        if (hex.Length == 6)
        {
            hex = "FF" + hex;
        }
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb))
        {
            return false;
        }
        color = FromArgb((int)(argb >> 16) & 0xFF, (int)(argb >> 8) & 0xFF, (int)argb & 0xFF, (int)(argb >> 24));
        return true;
    }

    public string ToHex(bool includeAlpha = true) =>
        includeAlpha ? $"#{Ab:X2}{Rb:X2}{Gb:X2}{Bb:X2}" : $"#{Rb:X2}{Gb:X2}{Bb:X2}";

    public bool Equals(Color other) =>
        Math.Abs(R - other.R) < Epsilon && Math.Abs(G - other.G) < Epsilon
        && Math.Abs(B - other.B) < Epsilon && Math.Abs(A - other.A) < Epsilon;

    public override bool Equals(object? obj) => obj is Color other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Rb, Gb, Bb, Ab);

    public static bool operator ==(Color color1, Color color2) => color1.Equals(color2);

    public static bool operator !=(Color color1, Color color2) => !color1.Equals(color2);

    public override string ToString() => ToHex();

    internal System.Drawing.Color ToSD() => System.Drawing.Color.FromArgb(Ab, Rb, Gb, Bb);

    internal static Color FromSD(System.Drawing.Color c) => FromArgb(c.R, c.G, c.B, c.A);

    private static int ToByte(float value) => (int)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
}

public static class Colors
{
    public static Color White => Color.FromRgb(0xFFFFFF);
    public static Color Black => Color.FromRgb(0x000000);
    public static Color Transparent => new(0f, 0f, 0f, 0f);
    public static Color Gray => Color.FromRgb(0x808080);
    public static Color DimGray => Color.FromRgb(0x696969);
    public static Color DarkGray => Color.FromRgb(0xA9A9A9);
    public static Color LightGrey => Color.FromRgb(0xD3D3D3);
    public static Color Red => Color.FromRgb(0xFF0000);
    public static Color Green => Color.FromRgb(0x008000);
    public static Color Silver => Color.FromRgb(0xC0C0C0);
}
