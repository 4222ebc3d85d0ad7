// Stand-in for the Eto.Drawing enums the project uses (upstream numeric values).
namespace Eto.Drawing;

public enum PixelFormat
{
    Format32bppRgba = 2,
}

public enum ImageFormat
{
    Png = 3,
}

public enum ImageInterpolation
{
    Default = 0,
    High = 4,
}

[Flags]
public enum FontStyle
{
    None = 0,
    Bold = 1,
}

public enum FontDecoration
{
    None = 0,
}

public enum SystemFont
{
    Default = 0,
}

public enum PenLineCap
{
    Round = 2,
}
