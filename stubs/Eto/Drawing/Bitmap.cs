// Stand-in for Eto.Drawing.Image, Bitmap and BitmapData: 32-bit BGRA System.Drawing bitmaps (straight alpha).
using System.Runtime.InteropServices;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace Eto.Drawing;

public abstract class Image : Widget
{
    private protected Image(SD.Bitmap native)
    {
        Native = native;
    }

    internal SD.Bitmap Native { get; }

    public int Width => Native.Width;
    public int Height => Native.Height;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Native.Dispose();
        }
        base.Dispose(disposing);
    }
}

public class Bitmap : Image
{
    public Bitmap(Stream stream)
        : base(Decode(stream))
    {
    }

    public Bitmap(byte[] bytes)
        : base(Decode(new MemoryStream(bytes)))
    {
    }

    public Bitmap(string fileName)
        : base(DecodeFile(fileName))
    {
    }

    /// <summary>
    /// The pixel format argument is ignored and every bitmap is 32-bit ARGB, unlike Eto, which
    /// creates the requested format, for example 24-bit RGB.
    /// </summary>
    public Bitmap(int width, int height, PixelFormat pixelFormat)
        : base(new SD.Bitmap(width, height, SDI.PixelFormat.Format32bppArgb))
    {
    }

    public Bitmap(Image image)
        : base(CopyPixels(image.Native))
    {
    }

    public BitmapData Lock() => new(Native);

    /// <summary>
    /// The format argument is ignored and PNG is always written, unlike Eto, which writes the
    /// requested format such as JPEG.
    /// </summary>
    public void Save(Stream stream, ImageFormat format) => Native.Save(stream, SDI.ImageFormat.Png);

    // GDI+ reads streams lazily; copying the pixels out lets the caller close the stream at once.
    private static SD.Bitmap Decode(Stream stream)
    {
        using var decoded = new SD.Bitmap(stream);
        return CopyPixels(decoded);
    }

    private static SD.Bitmap DecodeFile(string fileName)
    {
        using var stream = File.OpenRead(fileName);
        return Decode(stream);
    }

    private static SD.Bitmap CopyPixels(SD.Bitmap source)
    {
        var rect = new SD.Rectangle(0, 0, source.Width, source.Height);
        var copy = new SD.Bitmap(source.Width, source.Height, SDI.PixelFormat.Format32bppArgb);
        var from = source.LockBits(rect, SDI.ImageLockMode.ReadOnly, SDI.PixelFormat.Format32bppArgb);
        var to = copy.LockBits(rect, SDI.ImageLockMode.WriteOnly, SDI.PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[source.Width * 4];
            for (var y = 0; y < source.Height; y++)
            {
                Marshal.Copy(from.Scan0 + y * from.Stride, row, 0, row.Length);
                Marshal.Copy(row, 0, to.Scan0 + y * to.Stride, row.Length);
            }
        }
        finally
        {
            source.UnlockBits(from);
            copy.UnlockBits(to);
        }
        return copy;
    }
}

// Pixels stay locked (BGRA, 4 bytes each) until Dispose, which writes them back into the bitmap.
public sealed class BitmapData : IDisposable
{
    private readonly SD.Bitmap _bitmap;
    private SDI.BitmapData? _data;

    internal BitmapData(SD.Bitmap bitmap)
    {
        _bitmap = bitmap;
        _data = bitmap.LockBits(new SD.Rectangle(0, 0, bitmap.Width, bitmap.Height), SDI.ImageLockMode.ReadWrite, SDI.PixelFormat.Format32bppArgb);
    }

    public IntPtr Data => _data!.Scan0;
    public int ScanWidth => _data!.Stride;
    public int BytesPerPixel => 4;

    public Color GetPixel(int x, int y) =>
        Color.FromSD(SD.Color.FromArgb(Marshal.ReadInt32(Data, y * ScanWidth + x * BytesPerPixel)));

    public void SetPixel(int x, int y, Color color) =>
        Marshal.WriteInt32(Data, y * ScanWidth + x * BytesPerPixel, color.ToSD().ToArgb());

    public void Dispose()
    {
        if (_data != null)
        {
            _bitmap.UnlockBits(_data);
            _data = null;
        }
    }
}
