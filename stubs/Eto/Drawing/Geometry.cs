// Stand-in for the Eto.Drawing geometry structs (Size, SizeF, Point, PointF, Rectangle, RectangleF, Padding).
namespace Eto.Drawing;

public struct Size
{
    public static readonly Size Empty;

    public Size(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; set; }
    public int Height { get; set; }
}

public struct SizeF
{
    public SizeF(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; set; }
    public float Height { get; set; }

    public static implicit operator SizeF(Size size) => new(size.Width, size.Height);
}

public struct Point
{
    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int X { get; set; }
    public int Y { get; set; }
}

public struct PointF
{
    public static readonly PointF Empty;

    public PointF(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float X { get; set; }
    public float Y { get; set; }

    public static PointF operator +(PointF point1, PointF point2) => new(point1.X + point2.X, point1.Y + point2.Y);

    public static PointF operator -(PointF point1, PointF point2) => new(point1.X - point2.X, point1.Y - point2.Y);

    /// <summary>
    /// Converts to System.Drawing for the stub's drawing classes. Eto's own PointF struct has no
    /// such member; Eto keeps its System.Drawing conversions as extension methods in its WinForms
    /// platform assembly.
    /// </summary>
    internal System.Drawing.PointF ToSD() => new(X, Y);
}

public struct Rectangle
{
    public Rectangle(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public struct RectangleF
{
    public RectangleF(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public RectangleF(PointF location, SizeF size)
        : this(location.X, location.Y, size.Width, size.Height)
    {
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }

    public bool Contains(PointF point) =>
        point.X >= X && point.Y >= Y && point.X < X + Width && point.Y < Y + Height;

    internal System.Drawing.RectangleF ToSD() => new(X, Y, Width, Height);
}

public struct Padding
{
    public static readonly Padding Empty;

    public Padding(int all)
        : this(all, all, all, all)
    {
    }

    public Padding(int horizontal, int vertical)
        : this(horizontal, vertical, horizontal, vertical)
    {
    }

    public Padding(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }

    public static implicit operator Padding(int all) => new(all);
}
