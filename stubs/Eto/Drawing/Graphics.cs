// Stand-in for Eto.Drawing.Graphics: draws through a System.Drawing.Graphics (on a bitmap or a control's back buffer).
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace Eto.Drawing;

public class Graphics : Widget
{
    // Typographic layout without GDI+'s extra padding, so measured text centres where it is drawn.
    private static readonly SD.StringFormat TextFormat = new(SD.StringFormat.GenericTypographic)
    {
        FormatFlags = SD.StringFormatFlags.MeasureTrailingSpaces | SD.StringFormatFlags.NoWrap,
    };

    private readonly SD.Graphics _native;
    private bool _antiAlias;
    private ImageInterpolation _imageInterpolation;

    public Graphics(Bitmap image)
        : this(SD.Graphics.FromImage(image.Native))
    {
    }

    internal Graphics(SD.Graphics native)
    {
        _native = native;
        AntiAlias = true;
        ImageInterpolation = ImageInterpolation.Default;
    }

    public bool AntiAlias
    {
        get => _antiAlias;
        set
        {
            _antiAlias = value;
            _native.SmoothingMode = value ? SD2.SmoothingMode.AntiAlias : SD2.SmoothingMode.None;
            _native.TextRenderingHint = value ? SD.Text.TextRenderingHint.AntiAlias : SD.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        }
    }

    public ImageInterpolation ImageInterpolation
    {
        get => _imageInterpolation;
        set
        {
            _imageInterpolation = value;
            _native.InterpolationMode = ToSD(value);
        }
    }

    public void Clear(Color color) => _native.Clear(color.ToSD());

    public void DrawArc(Pen pen, RectangleF rectangle, float startAngle, float sweepAngle) =>
        _native.DrawArc(pen.Native, rectangle.ToSD(), startAngle, sweepAngle);

    public void DrawEllipse(Pen pen, float x, float y, float width, float height) =>
        _native.DrawEllipse(pen.Native, x, y, width, height);

    public void FillEllipse(Brush brush, float x, float y, float width, float height) =>
        _native.FillEllipse(brush.Native, x, y, width, height);

    public void FillEllipse(Color color, float x, float y, float width, float height)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        _native.FillEllipse(brush, x, y, width, height);
    }

    public void DrawImage(Image image, RectangleF rectangle) => _native.DrawImage(image.Native, rectangle.ToSD());

    public void DrawImage(Image image, float x, float y, float width, float height) =>
        _native.DrawImage(image.Native, x, y, width, height);

    public void DrawLine(Color color, float startx, float starty, float endx, float endy)
    {
        using var pen = new SD.Pen(color.ToSD());
        _native.DrawLine(pen, startx, starty, endx, endy);
    }

    public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) =>
        _native.DrawLine(pen.Native, startx, starty, endx, endy);

    public void DrawLine(Pen pen, PointF start, PointF end) => _native.DrawLine(pen.Native, start.ToSD(), end.ToSD());

    public void DrawLines(Pen pen, params PointF[] points) =>
        _native.DrawLines(pen.Native, Array.ConvertAll(points, p => p.ToSD()));

    public void DrawPath(Pen pen, IGraphicsPath path) => _native.DrawPath(pen.Native, ((GraphicsPath)path).Native);

    public void FillPath(Color color, IGraphicsPath path)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        _native.FillPath(brush, ((GraphicsPath)path).Native);
    }

    public void DrawRectangle(Pen pen, RectangleF rectangle) =>
        _native.DrawRectangle(pen.Native, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

    public void DrawRectangle(Color color, float x, float y, float width, float height)
    {
        using var pen = new SD.Pen(color.ToSD());
        _native.DrawRectangle(pen, x, y, width, height);
    }

    public void FillRectangle(Color color, RectangleF rectangle) =>
        FillRectangle(color, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

    public void FillRectangle(Color color, float x, float y, float width, float height)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        _native.FillRectangle(brush, x, y, width, height);
    }

    public void DrawText(Font font, Color color, float x, float y, string text)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        _native.DrawString(text, font.Native, brush, x, y, TextFormat);
    }

    public SizeF MeasureString(Font font, string text)
    {
        var size = _native.MeasureString(text, font.Native, SD.PointF.Empty, TextFormat);
        return new SizeF(size.Width, Math.Max(size.Height, font.Native.GetHeight(_native)));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _native.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Any value except High gives bilinear filtering in this stub. In Eto, ImageInterpolation.None
    /// asks for nearest-neighbour sampling instead.
    /// </summary>
    internal static SD2.InterpolationMode ToSD(ImageInterpolation interpolation) =>
        interpolation == ImageInterpolation.High ? SD2.InterpolationMode.HighQualityBicubic : SD2.InterpolationMode.Bilinear;
}
