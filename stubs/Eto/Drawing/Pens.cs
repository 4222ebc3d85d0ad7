// Stand-in for Eto.Drawing Pen, Brush, SolidBrush and IGraphicsPath (with the project's GetRoundRect extension).
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace Eto.Drawing;

public sealed class Pen : IDisposable
{
    private PenLineCap _lineCap;

    public Pen(Color color, float thickness = 1f)
    {
        Native = new SD.Pen(color.ToSD(), thickness);
    }

    internal SD.Pen Native { get; }

    public PenLineCap LineCap
    {
        get => _lineCap;
        set
        {
            _lineCap = value;
            // Any cap except Round gives flat line and dash caps in this stub. In Eto,
            // PenLineCap.Square extends the line past its end with a square cap.
            var cap = value == PenLineCap.Round ? SD2.LineCap.Round : SD2.LineCap.Flat;
            Native.SetLineCap(cap, cap, value == PenLineCap.Round ? SD2.DashCap.Round : SD2.DashCap.Flat);
        }
    }

    public void Dispose() => Native.Dispose();
}

public abstract class Brush : IDisposable
{
    internal abstract SD.Brush Native { get; }

    public void Dispose() => Native.Dispose();
}

public sealed class SolidBrush : Brush
{
    private readonly SD.SolidBrush _native;

    public SolidBrush(Color color)
    {
        _native = new SD.SolidBrush(color.ToSD());
    }

    internal override SD.Brush Native => _native;
}

public interface IGraphicsPath : IDisposable
{
}

internal sealed class GraphicsPath : IGraphicsPath
{
    public GraphicsPath(SD2.GraphicsPath native)
    {
        Native = native;
    }

    public SD2.GraphicsPath Native { get; }

    public void Dispose() => Native.Dispose();
}

public static class GraphicsPathExtensions
{
    public static IGraphicsPath GetRoundRect(this RectangleF rectangle, float radius)
    {
        var path = new SD2.GraphicsPath();
        var diameter = Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 0f)
        {
            path.AddRectangle(rectangle.ToSD());
            return new GraphicsPath(path);
        }
        var left = rectangle.X;
        var top = rectangle.Y;
        var right = rectangle.X + rectangle.Width - diameter;
        var bottom = rectangle.Y + rectangle.Height - diameter;
        path.AddArc(left, top, diameter, diameter, 180f, 90f);
        path.AddArc(right, top, diameter, diameter, 270f, 90f);
        path.AddArc(right, bottom, diameter, diameter, 0f, 90f);
        path.AddArc(left, bottom, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return new GraphicsPath(path);
    }
}
