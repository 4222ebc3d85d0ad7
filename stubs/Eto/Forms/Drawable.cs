// Stand-in for Eto.Forms.Drawable: Paint draws through an Eto Graphics on a System.Drawing bitmap of the control's size, which the Avalonia control shows.
using System.Runtime.InteropServices;
using Av = Avalonia.Controls;
using AvMedia = Avalonia.Media;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace Eto.Forms;

public class Drawable : Panel
{
    public Drawable()
        : base(new Surface())
    {
        ((Surface)Native).Owner = this;
    }

    public bool CanFocus
    {
        get => Native.Focusable;
        set => Native.Focusable = value;
    }

    public event EventHandler<PaintEventArgs> Paint;

    protected virtual void OnPaint(PaintEventArgs e) => Paint?.Invoke(this, e);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ((Surface)Native).ReleaseFrame();
        }
        base.Dispose(disposing);
    }

    // Paints its background (transparent by default, so it takes the mouse everywhere), then the Paint result.
    private sealed class Surface : Av.Decorator
    {
        public static readonly Avalonia.StyledProperty<AvMedia.IBrush?> BackgroundProperty = Av.Border.BackgroundProperty.AddOwner<Surface>();
        private AvMedia.Imaging.WriteableBitmap? _frame;

        static Surface()
        {
            AffectsRender<Surface>(BackgroundProperty);
        }

        public Surface()
        {
            SetValue(BackgroundProperty, AvMedia.Brushes.Transparent);
        }

        public Drawable? Owner { get; set; }

        public void ReleaseFrame()
        {
            _frame?.Dispose();
            _frame = null;
        }

        // Paints at the screen's pixel density; handlers draw in control units.
        public override void Render(AvMedia.DrawingContext context)
        {
            if (GetValue(BackgroundProperty) is { } background)
            {
                context.FillRectangle(background, new Avalonia.Rect(Bounds.Size));
            }
            var scale = VisualRoot?.RenderScaling ?? 1.0;
            var width = (int)Math.Ceiling(Bounds.Width * scale);
            var height = (int)Math.Ceiling(Bounds.Height * scale);
            if (Owner == null || width <= 0 || height <= 0)
            {
                return;
            }
            using var bitmap = new SD.Bitmap(width, height, SDI.PixelFormat.Format32bppPArgb);
            var native = SD.Graphics.FromImage(bitmap);
            native.ScaleTransform((float)scale, (float)scale);
            using (var graphics = new Drawing.Graphics(native))
            {
                Owner.OnPaint(new PaintEventArgs(graphics));
            }
            if (_frame == null || _frame.PixelSize.Width != width || _frame.PixelSize.Height != height)
            {
                ReleaseFrame();
                _frame = new AvMedia.Imaging.WriteableBitmap(new Avalonia.PixelSize(width, height), new Avalonia.Vector(96 * scale, 96 * scale),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            }
            var data = bitmap.LockBits(new SD.Rectangle(0, 0, width, height), SDI.ImageLockMode.ReadOnly, SDI.PixelFormat.Format32bppPArgb);
            try
            {
                using var target = _frame.Lock();
                var row = new byte[width * 4];
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, target.Address + y * target.RowBytes, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            context.DrawImage(_frame, new Avalonia.Rect(Bounds.Size));
        }
    }
}
