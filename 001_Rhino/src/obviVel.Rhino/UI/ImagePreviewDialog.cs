using obviVel.Core.Utilities;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;

namespace obviVel.Rhino.UI;

/// <summary>
/// 이미지를 창 크기에 맞춰 비율을 유지하며 미리보기
/// - 클릭 또는 ESC로 닫힘
/// </summary>
public sealed class ImagePreviewDialog : Eto.Forms.Dialog
{
    private const int MaxInitialWidth = 1000;
    private const int MaxInitialHeight = 800;

    /// <summary>
    /// 이미지를 디코드하지 못했을 때의 기본 창 크기
    /// </summary>
    private static readonly Size FallbackClientSize = new Size(400, 300);

    /// <summary>
    /// 표시할 비트맵 (디코드 실패 시 null)
    /// </summary>
    private readonly Bitmap? _bitmap;

    /// <summary>
    /// 이미지를 그리는 캔버스
    /// </summary>
    private readonly Eto.Forms.Drawable _canvas;

    /// <summary>
    /// 이미지를 미리보기
    /// </summary>
    /// <param name="imageBytes">보기 좋은 크기로 표시할 이미지 바이트</param>
    /// <param name="title">제목</param>
    public ImagePreviewDialog(byte[] imageBytes, string title)
    {
        // On decode failure this is null. The dialog still opens at FallbackClientSize and shows
        // only the black canvas.
        _bitmap = TryDecodeBitmap(imageBytes);
        _canvas = new Eto.Forms.Drawable
        {
            BackgroundColor = Colors.Black,
            Cursor = Cursors.Pointer,
        };

        Title = title;
        Resizable = true;
        ClientSize = CalculateInitialClientSize(_bitmap);
        Content = _canvas;

        _canvas.Paint += OnCanvasPaint;
        _canvas.MouseDown += (_, _) => Close();
        // Dialog의 클라이언트 경계 전체에서 KeyDown을 잡고, 드로잉 영역 포커스가 애매할 때도 ESC로 닫히도록 한다.
        KeyDown += OnKeyDown;
        // 창 크기가 바뀌면 다시 그려 항상 전체 이미지를 중앙에 담음.
        SizeChanged += (_, _) => _canvas.Invalidate();
    }

    /// <summary>
    /// System.Drawing으로 디코드해 96dpi로 맞춘 뒤 PNG로 다시 인코딩하여 Eto 비트맵으로 변환.
    /// 실패하면 null.
    /// </summary>
    private static Bitmap? TryDecodeBitmap(byte[] imageBytes)
    {
        try
        {
            using var systemBitmap = new System.Drawing.Bitmap(new MemoryStream(imageBytes));
            // The resolution is normalised before re-encoding, so every decoded image reaches Eto
            // as a 96 dpi PNG.
            systemBitmap.SetResolution(96, 96);
            using var buffer = new MemoryStream();
            systemBitmap.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
            // The bytes are copied out with ToArray, so the Eto bitmap does not depend on buffer,
            // which is disposed on return.
            return new Bitmap(buffer.ToArray());
        }
        catch
        {
            // Any decode failure, including null or corrupt bytes, becomes null instead of an
            // exception.
            return null;
        }
    }

    private static Size CalculateInitialClientSize(Bitmap? bitmap)
    {
        if (bitmap == null) return FallbackClientSize;
        var (width, height) = ImageFitSizeCalculator.Calculate(
            bitmap.Width, bitmap.Height, MaxInitialWidth, MaxInitialHeight);
        // A zero fit result falls back to the default window size.
        if (width == 0 || height == 0) return FallbackClientSize;
        // Min keeps the window no larger than the image itself. For example, if the fit returns
        // 1000x600 for a 400x240 image, the window opens at 400x240.
        return new Size(Math.Min(bitmap.Width, width), Math.Min(bitmap.Height, height));
    }

    private void OnCanvasPaint(object? sender, PaintEventArgs e)
    {
        if (_bitmap == null) return;
        var canvasW = _canvas.Width;
        var canvasH = _canvas.Height;
        var (width, height) = ImageFitSizeCalculator.Calculate(
            _bitmap.Width, _bitmap.Height, canvasW, canvasH);
        // The canvas can have zero size before layout, so painting is skipped.
        if (width == 0 || height == 0) return;
        // The image is centred. For example, an 800x600 canvas with a fitted 800x400 image gives x
        // = 0 and y = 100.
        var x = (canvasW - width) / 2f;
        var y = (canvasH - height) / 2f;
        e.Graphics.ImageInterpolation = ImageInterpolation.High;
        e.Graphics.DrawImage(_bitmap, x, y, width, height);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // A key already handled by a child is left alone. Escape is marked handled so it closes
        // the dialog only once.
        if (e.Handled || e.Key != Keys.Escape) return;
        e.Handled = true;
        Close();
    }

    #region Dispose

    /// <summary>
    /// 디코드한 비트맵을 함께 해제함.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The dialog owns the decoded bitmap. The canvas only draws it.
            _bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }
    #endregion
}
