/*
 * Shows a generated result image in an Eto Drawable with fit, 100% and wheel zoom, drag panning,
 * freehand sketching and an inpaint-mask overlay, plus a toolbar of view-mode buttons. The viewer
 * stores no image of its own: each paint and mouse event pulls the current bitmaps, path, size,
 * view mode and picking or sketching flags from the delegates given to its constructor. A click on
 * the ID pass becomes a #RRGGBB string sent out through the callbacks, and the owner passes region
 * colours back to RefreshInpaintOverlay, which rebuilds the mask by classifying, denoising,
 * dilating and outlining ID-pass pixels. Painting, hit-testing and sketching share one zoom and
 * offset, so an image coordinate is always (screen - offset) / zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using obviVel.Core.Services;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// 生成結果画像を表示し、ズーム・パン・スケッチ描画を担当するドローエリア
/// </summary>
public sealed class ResultImageViewerControl : Eto.Forms.Panel
{
    /// <summary>
    /// Pen width in image pixels, because strokes are drawn into the image-sized overlay; on screen
    /// the stroke therefore scales with zoom.
    /// </summary>
    private const float SketchThickness = 4;

    /// <summary>インペイント確認用マスクの不透明度</summary>
    private const float MaskAlpha = 0.65f;
    /// <summary>マージマスクの輪郭線幅(線本体)</summary>
    private const int OutlineCoreThickness = 2;
    /// <summary>マージマスクの輪郭線ハロー幅(白抜き用・上下左右に拡張する)</summary>
    private const int OutlineHaloThickness = 3;

    /// <summary>
    /// The only child control; all painting and mouse input go through it, and its size drives the
    /// fit-mode layout in OnPaintImage.
    /// </summary>
    private readonly Drawable _drawable;
    /// <summary>
    /// Delegates are called on every use rather than cached, so the viewer follows whatever the
    /// owner currently shows; a null display bitmap makes painting, fitting and zoom-100 do
    /// nothing.
    /// </summary>
    private readonly Func<Bitmap?> _currentDisplayBitmapProvider;
    private readonly Func<Bitmap?> _styleBitmapProvider;
    private readonly Func<Bitmap?> _idPassBitmapProvider;
    private readonly Func<string?> _currentPathProvider;
    private readonly Func<(int Width, int Height)> _imageSizeProvider;
    private readonly Func<ViewMode> _currentViewModeProvider;
    private readonly Func<bool> _isPickingModeProvider;
    private readonly Func<bool> _isSketchingModeProvider;
    /// <summary>
    /// Receives the picked #RRGGBB, or an empty string for a miss; _onMaskBuilt receives hits only.
    /// </summary>
    private readonly Action<string> _onPixelPicked;
    private readonly Action<string> _onMaskBuilt;

    /// <summary>
    /// Sketch strokes in image pixel space, created on the first sketch press at the current image
    /// size; ClearSketch only wipes it to transparent.
    /// </summary>
    private Bitmap? _sketchOverlay;
    /// <summary>
    /// Display-only overlay owned by this control, replaced and disposed on each refresh and null
    /// when nothing is selected.
    /// </summary>
    private Bitmap? _maskBitmap;
    private Font? _infoFont;
    private Pen? _sketchPen;
    private Color _sketchColor = Colors.Green;
    /// <summary>
    /// Screen position of the image's top-left corner; _zoom is screen pixels per image pixel.
    /// </summary>
    private PointF _offset;
    /// <summary>
    /// Set by a press that starts panning or sketching and cleared on release; while non-null and
    /// not drawing, mouse move pans.
    /// </summary>
    private PointF? _lastMousePos;
    private bool _isDrawing;
    private PointF _lastDrawPos;
    private float _zoom = 1.0f;
    /// <summary>
    /// While true, OnPaintImage recomputes zoom and offset from the drawable size on each paint, so
    /// resizing keeps the image fitted; panning, wheel zoom and zoom-100 turn it off.
    /// </summary>
    private bool _isFitMode = true;

    /// <summary>フィット表示モードかどうか</summary>
    public bool IsFitMode => _isFitMode;

    /// <summary>スケッチブラシの色</summary>
    public Color SketchColor
    {
        get => _sketchColor;
        set
        {
            // Rebuilding is skipped only when the colour is unchanged and a pen already exists, so
            // setting the same colour before any pen was made still creates one.
            if (_sketchColor.Equals(value) && _sketchPen is not null)
                return;

            _sketchColor = value;
            ResetSketchPen();
        }
    }

    /// <summary>
    /// <paramref name="currentDisplayBitmapProvider"/> は表示中の結果画像のビットマップを返します。
    /// </summary>
    public ResultImageViewerControl(
        Func<Bitmap?> currentDisplayBitmapProvider,
        Func<Bitmap?> styleBitmapProvider,
        Func<Bitmap?> idPassBitmapProvider,
        Func<string?> currentPathProvider,
        Func<(int Width, int Height)> imageSizeProvider,
        Func<ViewMode> currentViewModeProvider,
        Func<bool> isPickingModeProvider,
        Func<bool> isSketchingModeProvider,
        Action<string> onPixelPicked,
        Action<string> onMaskBuilt)
    {
        _currentDisplayBitmapProvider = currentDisplayBitmapProvider;
        _styleBitmapProvider = styleBitmapProvider;
        _idPassBitmapProvider = idPassBitmapProvider;
        _currentPathProvider = currentPathProvider;
        _imageSizeProvider = imageSizeProvider;
        _currentViewModeProvider = currentViewModeProvider;
        _isPickingModeProvider = isPickingModeProvider;
        _isSketchingModeProvider = isSketchingModeProvider;
        _onPixelPicked = onPixelPicked;
        _onMaskBuilt = onMaskBuilt;

        _drawable = new Drawable { CanFocus = true };
        _drawable.Paint += OnPaintImage;
        _drawable.MouseDown += OnImageMouseDown;
        _drawable.MouseMove += OnImageMouseMove;
        _drawable.MouseUp += OnImageMouseUp;
        _drawable.MouseWheel += OnImageMouseWheel;

        Content = _drawable;
        BackgroundColor = new Color(0.392156863f, 0.392156863f, 0.392156863f, 1f);
    }

    /// <summary>ピッキングモードに応じたカーソルを適用します。</summary>
    public void SetPickingCursor(bool isPickingMode)
    {
        _drawable.Cursor = isPickingMode ? Cursors.Crosshair : Cursors.Default;
    }

    /// <summary>表示を再描画します。</summary>
    public void InvalidateImage() => _drawable.Invalidate();

    /// <summary>スケッチオーバーレイを全消去します。</summary>
    public void ClearSketch()
    {
        if (_sketchOverlay is null)
            return;

        using (var g = new Graphics(_sketchOverlay))
        {
            g.Clear(Colors.Transparent);
        }

        InvalidateImage();
    }

    /// <summary>ピッキングで確定したマスクを消去します。全選択(WholeImage)のとき呼び出します。</summary>
    public void ClearMask()
    {
        _maskBitmap?.Dispose();
        _maskBitmap = null;
        InvalidateImage();
    }
    /// <summary>複数リージョンのマージマスクを確認用オーバーレイ(リージョン色・不透明度 0.65・輪郭線あり)に再構築します。
    /// <paramref name="regionColorHexes"/> を空にするとオーバーレイを消去します(全選択モード)。</summary>
    public void RefreshInpaintOverlay(IReadOnlyList<string> regionColorHexes)
    {
        // The old overlay is disposed first; when BuildCombinedMaskBitmap returns null, the
        // overlay simply disappears.
        _maskBitmap?.Dispose();
        _maskBitmap = BuildCombinedMaskBitmap(regionColorHexes, MaskAlpha, drawOutline: true);
        InvalidateImage();
    }

    /// <summary>
    /// マージマスク(リージョン色=不透明、それ以外=透明)を保存用として提供します。<br/>
    /// 境界線は描き込みません。
    /// </summary>
    /// <returns>(元結果 base64, マスク base64)。対象がなければ <see langword="null"/>。</returns>
    public (string ResultBase64, string MaskBase64)? ProvideInpaintBase64(
        Bitmap originalResultBitmap, IReadOnlyList<string> regionColorHexes)
    {
        if (originalResultBitmap is null)
            return null;

        // Uses the same builder as the on-screen overlay, but at alpha 1 and without outline, so
        // the mask holds only region colours over transparency; with no usable colour nothing is
        // exported.
        using var maskBitmap = BuildCombinedMaskBitmap(regionColorHexes, 1f, drawOutline: false);
        if (maskBitmap is null)
            return null;

        using var resultStream = new MemoryStream();
        using var maskStream = new MemoryStream();
        if (_sketchOverlay is null)
        {
            originalResultBitmap.Save(resultStream, ImageFormat.Png);
        }
        else
        {
            // The sketch guides the inpaint: it goes out drawn onto the result.
            using var sketched = new Bitmap(originalResultBitmap.Width, originalResultBitmap.Height, PixelFormat.Format32bppRgba);
            // Both images are stretched to the result's dimensions, so the sketch overlay lines up
            // even if its own size differs.
            using (var g = new Graphics(sketched))
            {
                g.DrawImage(originalResultBitmap, 0, 0, sketched.Width, sketched.Height);
                g.DrawImage(_sketchOverlay, 0, 0, sketched.Width, sketched.Height);
            }
            sketched.Save(resultStream, ImageFormat.Png);
        }
        maskBitmap.Save(maskStream, ImageFormat.Png);

        // ToArray copies the whole stream regardless of position, so no rewind is needed after
        // Save.
        return (Convert.ToBase64String(resultStream.ToArray()),
                Convert.ToBase64String(maskStream.ToArray()));
    }

    /// <summary>表示を画面にフィットさせます。</summary>
    public void FitToScreen()
    {
        var displayBmp = _currentDisplayBitmapProvider();
        var (imgW, imgH) = GetCurrentImageSize();
        if (displayBmp is null || imgW <= 0 || imgH <= 0)
            return;

        // Returns while the control has no size yet, leaving zoom, offset and fit mode unchanged.
        var clientSize = ClientSize;
        if (clientSize.Width <= 0 || clientSize.Height <= 0)
            return;

        // Largest zoom at which the whole image fits, times 0.95 to leave a margin; e.g. a
        // 2000x1000 image in an 800x600 client gives min(0.4, 0.6) * 0.95 = 0.38, drawn 760x380 at
        // offset (20, 110).
        _zoom = Math.Min((float)clientSize.Width / imgW, (float)clientSize.Height / imgH) * 0.95f;
        _offset = new PointF(
            (clientSize.Width - imgW * _zoom) / 2,
            (clientSize.Height - imgH * _zoom) / 2);
        _isFitMode = true;
        InvalidateImage();
    }

    /// <summary>ズームを100%(等倍)にします。</summary>
    public void SetZoom100()
    {
        var displayBmp = _currentDisplayBitmapProvider();
        var (imgW, imgH) = GetCurrentImageSize();
        if (displayBmp is null || imgW <= 0 || imgH <= 0)
            return;

        var clientSize = ClientSize;
        _zoom = 1.0f;
        // Centres the image at one screen pixel per image pixel; an image larger than the client
        // gets a negative offset, so its top-left lies off-screen.
        _offset = new PointF(
            (clientSize.Width - imgW) / 2,
            (clientSize.Height - imgH) / 2);
        _isFitMode = false;
        InvalidateImage();
    }

    /// <summary>
    /// リージョン色(16進 #RRGGBB)の集合を結合マスクに描きます。<br/>
    /// 保存用マスクは alpha = 1, drawOutline = false。<br/>
    /// 確認用オーバーレイは alpha = 0.65 + 境界線ありで呼び出します。
    /// </summary>
    private Bitmap? BuildCombinedMaskBitmap(
        IReadOnlyList<string> colorHexes, float alpha, bool drawOutline)
    {
        var idPass = _idPassBitmapProvider();
        var (imgW, imgH) = GetCurrentImageSize();
        // Null means no mask: there is no ID pass, no image size or no colour, or (below) none of
        // the colours parses.
        if (idPass is null || imgW <= 0 || imgH <= 0 || colorHexes.Count == 0)
            return null;

        var targets = new List<Color>(colorHexes.Count);
        foreach (var hex in colorHexes)
        {
            // Unparsable entries are dropped without notice, so target indices follow the parsed
            // list, not the input list.
            if (TryParseHexColor(hex, out var color))
                targets.Add(color);
        }
        if (targets.Count == 0)
            return null;

        int idW = idPass.Width;
        int idH = idPass.Height;
        // A size mismatch is only logged; the ID pass is still sampled through the scale factors
        // below.
        if (idW != imgW || idH != imgH)
        {
            global::Rhino.RhinoApp.WriteLine(
                $"[ResultDialog] IdPass size mismatch: id={idW}x{idH} result={imgW}x{imgH}");
        }
        // Nearest-neighbour mapping from mask pixel to ID-pass pixel: e.g. a 1024-wide ID pass
        // under a 2048-wide result gives scaleX 0.5, so x 7 reads ID x 3, and the clamps keep
        // float rounding inside the last row and column.
        float scaleX = (float)idW / imgW;
        float scaleY = (float)idH / imgH;

        // 色分類 → ノイズ除去 → 輪郭線、の順で行う。
        var matchedPerTarget = new bool[targets.Count][];
        // One flat row-major array per target, indexed y * imgW + x; memory grows with target
        // count times image area.
        for (int t = 0; t < targets.Count; t++)
            matchedPerTarget[t] = new bool[imgW * imgH];

        using (var data = idPass.Lock())
        {
            for (int y = 0; y < imgH; y++)
            {
                int srcY = Math.Clamp((int)(y * scaleY), 0, idH - 1);
                for (int x = 0; x < imgW; x++)
                {
                    int srcX = Math.Clamp((int)(x * scaleX), 0, idW - 1);
                    var c = data.GetPixel(srcX, srcY);
                    // A pixel goes to the first target that is within 0.02 on every 0–1 channel,
                    // so at this stage no pixel belongs to two targets.
                    for (int t = 0; t < targets.Count; t++)
                    {
                        var target = targets[t];
                        if (Math.Abs(c.R - target.R) < 0.02f &&
                            Math.Abs(c.G - target.G) < 0.02f &&
                            Math.Abs(c.B - target.B) < 0.02f)
                        {
                            matchedPerTarget[t][y * imgW + x] = true;
                            break;
                        }
                    }
                }
            }
        }

        // ノイズ除去のあと膨張させ、マスクを外へ広げて境界の混色部も覆います。
        for (int t = 0; t < targets.Count; t++)
        {
            // Each call's result replaces the target's array, so the outline pass and the fill
            // below see the denoised, widened regions; because targets are widened separately,
            // their regions can now overlap.
            matchedPerTarget[t] = SegmentationDenoiser.MajorityFilter(matchedPerTarget[t], imgW, imgH, 1);
            matchedPerTarget[t] = SegmentationDenoiser.Dilate(matchedPerTarget[t], imgW, imgH, 2);
        }

        // The outline layer map is built only for the on-screen overlay; with null,
        // ResolveMaskPixel falls back to plain per-target fills.
        OverlayPixel[]? overlay = drawOutline
            ? SegmentationDenoiser.ComposeOverlay(
                matchedPerTarget, imgW, imgH, OutlineCoreThickness, OutlineHaloThickness)
            : null;

        // The mask is made at the current image size, not the ID-pass size, so it can be stretched
        // over the displayed bitmap with the same rectangle.
        var mask = new Bitmap(imgW, imgH, PixelFormat.Format32bppRgba);
        using (var data = mask.Lock())
        {
            for (int y = 0; y < imgH; y++)
            {
                for (int x = 0; x < imgW; x++)
                {
                    int idx = y * imgW + x;
                    data.SetPixel(x, y, ResolveMaskPixel(overlay, matchedPerTarget, targets, idx, alpha));
                }
            }
        }

        return mask;
    }

    /// <summary>
    /// 1ピクセルぶんのマスク色を解決します。<br/>
    /// 境界線を組み合わせる場合はレイヤーに従い、そうでない場合は透明背景+対象色で返します。
    /// </summary>
    private static Color ResolveMaskPixel(
        OverlayPixel[]? overlay, bool[][] matchedPerTarget, IReadOnlyList<Color> targets,
        int idx, float alpha)
    {
        // With outlines, the per-pixel layer decides: Core gets the dark shade of the region
        // colour and DarkHalo the light shade, both fully opaque, and any other layer gets the
        // region colour at the requested alpha.
        if (overlay is not null)
        {
            var px = overlay[idx];
            if (px.Layer == MaskOverlayLayer.Transparent)
                return Colors.Transparent;

            var baseColor = targets[px.RegionIndex];
            return px.Layer switch
            {
                MaskOverlayLayer.Core => new Color(
                    OverlayOutlineShade.Dark(baseColor.R),
                    OverlayOutlineShade.Dark(baseColor.G),
                    OverlayOutlineShade.Dark(baseColor.B), 1f),
                MaskOverlayLayer.DarkHalo => new Color(
                    OverlayOutlineShade.Light(baseColor.R),
                    OverlayOutlineShade.Light(baseColor.G),
                    OverlayOutlineShade.Light(baseColor.B), 1f),
                _ => new Color(baseColor.R, baseColor.G, baseColor.B, alpha),
            };
        }

        // Without outlines, the first target whose array covers the pixel wins, so where widened
        // regions overlap, the colour earlier in the list takes the pixel.
        for (int t = 0; t < matchedPerTarget.Length; t++)
        {
            if (!matchedPerTarget[t][idx])
                continue;

            var target = targets[t];
            return new Color(target.R, target.G, target.B, alpha);
        }

        return Colors.Transparent;
    }

    /// <summary>"#RRGGBB"(先頭 '#' 任意)を <see cref="Color"/> にパースします。</summary>
    private static bool TryParseHexColor(string? hex, out Color color)
    {
        color = Colors.Transparent;
        if (string.IsNullOrEmpty(hex))
            return false;

        // Only one leading '#' is stripped; the rest must be exactly six characters.
        string body = hex[0] == '#' ? hex[1..] : hex;
        if (body.Length != 6)
            return false;

        // E.g. "#FF8000" parses to 0xFF8000, which the shifts split into 255, 128 and 0, scaled to
        // 1.0, about 0.502 and 0.0 with full alpha.
        if (!int.TryParse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;

        color = new Color(
            ((rgb >> 16) & 0xFF) / 255f,
            ((rgb >> 8) & 0xFF) / 255f,
            (rgb & 0xFF) / 255f,
            1f);
        return true;
    }

    /// <summary>
    /// 画像サイズを取得します。<br/>
    /// 表示中のビットマップサイズを優先し、無い場合のみ提供元の値を返します。
    /// </summary>
    private (int Width, int Height) GetCurrentImageSize()
    {
        // The displayed bitmap's size takes priority, so the mask, hit-testing and caption follow
        // what is drawn; the provider is the fallback when nothing is displayed.
        if (_currentDisplayBitmapProvider() is { } bmp)
            return (bmp.Width, bmp.Height);

        return _imageSizeProvider();
    }

    private void OnPaintImage(object? sender, PaintEventArgs e)
    {
        var displayBmp = _currentDisplayBitmapProvider();
        var (imgW, imgH) = GetCurrentImageSize();

        if (displayBmp is null || imgW <= 0 || imgH <= 0)
            return;

        var g = e.Graphics;
        g.ImageInterpolation = ImageInterpolation.Default;

        // Fit uses the drawable's current size on each paint, so the image refits after resizes
        // until the user zooms or pans.
        if (_isFitMode)
        {
            float cw = _drawable.Width;
            float ch = _drawable.Height;
            if (cw > 0 && ch > 0)
            {
                _zoom = Math.Min(cw / imgW, ch / imgH) * 0.95f;
                _offset = new PointF((cw - imgW * _zoom) / 2, (ch - imgH * _zoom) / 2);
            }
        }

        float drawW = imgW * _zoom;
        float drawH = imgH * _zoom;
        var styleBmp = _styleBitmapProvider();
        var viewMode = _currentViewModeProvider();

        // Style view letterboxes the style bitmap inside the image rectangle at its own aspect
        // ratio: e.g. 400x400 in a 760x380 rectangle gets scale min(1.9, 0.95) = 0.95 and is drawn
        // 380x380, 190 pixels in from the left; sketch and mask are not shown.
        if (viewMode == ViewMode.Style && styleBmp is not null)
        {
            float styleScale = Math.Min(drawW / styleBmp.Width, drawH / styleBmp.Height);
            g.DrawImage(
                styleBmp,
                _offset.X + (drawW - styleBmp.Width * styleScale) / 2,
                _offset.Y + (drawH - styleBmp.Height * styleScale) / 2,
                styleBmp.Width * styleScale,
                styleBmp.Height * styleScale);
        }
        else
        {
            g.DrawImage(displayBmp, _offset.X, _offset.Y, drawW, drawH);

            // The sketch shows only in Result view and the mask in Result and IdPass views; both
            // use the image's rectangle, so their pixels line up with it.
            if (viewMode == ViewMode.Result && _sketchOverlay is not null)
                g.DrawImage(_sketchOverlay, _offset.X, _offset.Y, drawW, drawH);

            if ((viewMode == ViewMode.Result || viewMode == ViewMode.IdPass) && _maskBitmap is not null)
                g.DrawImage(_maskBitmap, _offset.X, _offset.Y, drawW, drawH);
        }

        // The caption is painted last and in screen coordinates, so it sits above the overlays and
        // does not pan or zoom.
        PaintImageInfo(g);
    }

    /// <summary>画像ファイル名・寸法・フォルダパスの情報を左上に描画します。</summary>
    private void PaintImageInfo(Graphics g)
    {
        // Any exception while measuring or drawing the caption is swallowed, so the image already
        // painted stays on screen.
        try
        {
            var (imgW, imgH) = GetCurrentImageSize();

            // Created once and reused across paints; Dispose releases it.
            _infoFont ??= new Font(FontFamilies.Sans, 8f);

            var path = _currentPathProvider();
            if (string.IsNullOrEmpty(path)) return;

            var fileName = Path.GetFileName(path);
            var dir = Path.GetDirectoryName(path) ?? "";
            var dimStr = $"{imgW}x{imgH}";

            var line1 = fileName + " (" + dimStr + ")";
            var line2 = dir;

            float padding = 4f;
            float marginLeft = 10f;
            float marginTop = 10f;

            // When "name (WxH) - folder" is wider than the drawable minus both margins, it is
            // split into two lines on a box spanning that width; otherwise one line sits on a box
            // sized to the text plus padding.
            float maxWidth = _drawable.Width - marginLeft * 2;
            string fullText = line1 + " - " + line2;
            var fullSize = g.MeasureString(_infoFont, fullText);

            float x = marginLeft;
            float y = marginTop;

            if (fullSize.Width > maxWidth)
            {
                var size1 = g.MeasureString(_infoFont, line1);
                var size2 = g.MeasureString(_infoFont, line2);

                float lineWidth = maxWidth;
                float totalHeight = size1.Height + size2.Height + padding * 2;

                g.FillRectangle(new Color(0f, 0f, 0f, 0.5f), x, y, lineWidth, totalHeight);
                g.DrawText(_infoFont, Colors.White, x + padding, y + padding, line1);
                g.DrawText(_infoFont, Colors.White, x + padding, y + padding + size1.Height, line2);
            }
            else
            {
                float overlayWidth = fullSize.Width + padding * 2;
                float overlayHeight = fullSize.Height + padding * 2;
                g.FillRectangle(new Color(0f, 0f, 0f, 0.5f), x, y, overlayWidth, overlayHeight);
                g.DrawText(_infoFont, Colors.White, x + padding, y + padding, fullText);
            }
        }
        catch { /* ignore */ }
    }

    private void OnImageMouseDown(object? sender, MouseEventArgs e)
    {
        // Only primary and middle presses act; the primary button picks, samples or sketches
        // depending on mode, and any other accepted press starts a pan.
        if (e.Buttons != MouseButtons.Primary && e.Buttons != MouseButtons.Middle)
            return;

        var idPass = _idPassBitmapProvider();
        var (imgW, imgH) = GetCurrentImageSize();

        var viewMode = _currentViewModeProvider();
        bool isPicking = _isPickingModeProvider();

        // Picking takes precedence over the IdPass click and over panning; e.g. a click at (220,
        // 110) with offset (20, 110) and zoom 0.38 maps to image pixel (526, 0).
        if (isPicking && e.Buttons == MouseButtons.Primary)
        {
            int px = (int)((e.Location.X - _offset.X) / _zoom);
            int py = (int)((e.Location.Y - _offset.Y) / _zoom);
            bool inside = px >= 0 && px < imgW && py >= 0 && py < imgH;

            if (idPass is not null && inside)
            {
                // 画素を色コードに変換してマスク構築とピッキング結果の双方へ通知します。
                var colorHex = SampleIdPassHex(px, py, idPass, imgW, imgH);
                // The mask callback runs before the pick callback.
                _onMaskBuilt(colorHex);
                _onPixelPicked(colorHex);
            }
            else
            {
                // 範囲外のクリック、または ID パス未取得のときは空文字を通知します
                _onPixelPicked("");
            }
        }
        else if (viewMode == ViewMode.IdPass && idPass is not null && e.Buttons == MouseButtons.Primary)
        {
            int px = (int)((e.Location.X - _offset.X) / _zoom);
            int py = (int)((e.Location.Y - _offset.Y) / _zoom);
            if (px >= 0 && px < imgW && py >= 0 && py < imgH)
            {
                var colorHex = SampleIdPassHex(px, py, idPass, imgW, imgH);
                _onMaskBuilt(colorHex);
            }
        }
        else
        {
            // Every other accepted press, sketch strokes included, leaves fit mode and records the
            // position; mouse move then draws if _isDrawing is set and pans otherwise.
            _lastMousePos = e.Location;
            _isFitMode = false;

            bool isSketching = _isSketchingModeProvider();
            if (viewMode == ViewMode.Result && isSketching && e.Buttons == MouseButtons.Primary)
            {
                // The overlay is reused after its first creation; the stroke start is stored in
                // image coordinates so strokes stay attached to the image under later zoom or pan.
                _sketchOverlay ??= new Bitmap(imgW, imgH, PixelFormat.Format32bppRgba);
                _isDrawing = true;
                _lastDrawPos = new PointF(
                    (e.Location.X - _offset.X) / _zoom,
                    (e.Location.Y - _offset.Y) / _zoom);
            }
        }
    }

    /// <summary>ID パスビットマップから画素を読み、16進カラーコード(#RRGGBB)を返します。</summary>
    private static string SampleIdPassHex(int x, int y, Bitmap idPassBitmap, int imageWidth, int imageHeight)
    {
        // ID パスのサイズは結果画像と一致するとは限らないため、比率で換算します。
        int idW = idPassBitmap.Width;
        int idH = idPassBitmap.Height;
        // Same nearest-neighbour scaling and clamp as the mask builder, so the picked colour is
        // the one the mask classification reads at that pixel.
        int srcX = Math.Clamp((int)(x * ((float)idW / imageWidth)), 0, idW - 1);
        int srcY = Math.Clamp((int)(y * ((float)idH / imageHeight)), 0, idH - 1);

        using var data = idPassBitmap.Lock();
        var color = data.GetPixel(srcX, srcY);
        // Formats the 0–255 byte channels as uppercase hex pairs, e.g. R 255, G 128, B 0 gives
        // "#FF8000", which TryParseHexColor reads back.
        return $"#{color.Rb:X2}{color.Gb:X2}{color.Bb:X2}";
    }

    private void OnImageMouseMove(object? sender, MouseEventArgs e)
    {
        // Sketching takes priority over panning; each move draws a segment from the previous
        // image-space point to the current one, so a stroke is a polyline whose joins the round
        // caps cover.
        if (_isDrawing && _sketchOverlay is not null)
        {
            var pos = new PointF(
                (e.Location.X - _offset.X) / _zoom,
                (e.Location.Y - _offset.Y) / _zoom);

            using (var g = new Graphics(_sketchOverlay))
            {
                g.DrawLine(GetSketchPen(), _lastDrawPos, pos);
            }

            _lastDrawPos = pos;
            InvalidateImage();
            return;
        }

        if (_lastMousePos.HasValue)
        {
            // Panning moves the offset by the screen-space delta since the last event, whatever
            // the zoom.
            _offset += e.Location - _lastMousePos.Value;
            _lastMousePos = e.Location;
            InvalidateImage();
        }
    }

    private void OnImageMouseUp(object? sender, MouseEventArgs e)
    {
        // Releasing any button ends both panning and sketching.
        _lastMousePos = null;
        _isDrawing = false;
    }

    private void OnImageMouseWheel(object? sender, MouseEventArgs e)
    {
        var oldZoom = _zoom;
        // Each wheel step multiplies zoom by 1.15 inward or 0.85 outward, clamped to 0.01–50; the
        // factors are not inverses, so one step in and one out leaves about 0.98 of the start.
        _zoom *= e.Delta.Height > 0 ? 1.15f : 0.85f;
        _zoom = Math.Max(0.01f, Math.Min(50.0f, _zoom));

        // Keeps the image point under the cursor fixed: e.g. cursor x 400, offset 100 and zoom 1
        // going to 1.15 give offset 400 - 300 * 1.15 = 55, so image x 300 stays under the cursor.
        _offset = new PointF(
            e.Location.X - (e.Location.X - _offset.X) * (_zoom / oldZoom),
            e.Location.Y - (e.Location.Y - _offset.Y) * (_zoom / oldZoom));

        _isFitMode = false;
        InvalidateImage();
    }

    /// <summary>
    /// Created on first use and kept until the colour changes or the control is disposed.
    /// </summary>
    private Pen GetSketchPen() => _sketchPen ??= CreateSketchPen(_sketchColor);

    private void ResetSketchPen()
    {
        // The old pen is disposed before it is replaced.
        _sketchPen?.Dispose();
        _sketchPen = CreateSketchPen(_sketchColor);
    }

    private static Pen CreateSketchPen(Color color)
    {
        return new Pen(color, SketchThickness)
        {
            LineCap = PenLineCap.Round,
        };
    }

    /// <summary>
    /// Releases the bitmaps, font and pen this control created; bitmaps from the providers are not
    /// disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _sketchOverlay?.Dispose();
            _maskBitmap?.Dispose();
            _infoFont?.Dispose();
            _sketchPen?.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// 結果表示モードを切り替えるツールバー(ボタン群を中央に配置)
/// </summary>
public sealed class ResultViewModeToolbar : StackLayout
{
    /// <summary>
    /// One button per view mode, so Update can set selection and availability; a repeated mode in
    /// AddButton overwrites the earlier entry.
    /// </summary>
    private readonly Dictionary<ViewMode, RoundedButton> _buttons = new();

    /// <summary>
    /// <paramref name="onViewModeSelected"/> はボタン押下時に表示モードを受け取るコールバックです。
    /// </summary>
    public ResultViewModeToolbar(Action<ViewMode> onViewModeSelected)
    {
        // Background and border colours are chosen once from the theme at construction; only the
        // selected colour is re-read in Update.
        bool isDark = ThemeHelper.IsDarkMode;
        var bgColor = isDark ? new Color(0.18f, 0.18f, 0.18f) : new Color(0.9607843f, 0.9607843f, 0.9607843f);
        var segmentBg = isDark ? new Color(0.25f, 0.25f, 0.25f) : Colors.White;
        var borderColor = isDark ? new Color(0.3f, 0.3f, 0.3f) : new Color(0.8f, 0.8f, 0.8f);

        Orientation = Orientation.Horizontal;
        Height = 40;
        Padding = 0;
        BackgroundColor = bgColor;
        VerticalContentAlignment = VerticalAlignment.Center;

        var segmentLayout = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Padding = 0,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        AddButton(segmentLayout, ViewMode.Result, Localization.Get("Result"), segmentBg, borderColor, onViewModeSelected);
        AddButton(segmentLayout, ViewMode.Source, Localization.Get("Source"), segmentBg, borderColor, onViewModeSelected);
        AddButton(segmentLayout, ViewMode.Edges, Localization.Get("Edges"), segmentBg, borderColor, onViewModeSelected);
        AddButton(segmentLayout, ViewMode.IdPass, Localization.Get("IDPass"), segmentBg, borderColor, onViewModeSelected);
        AddButton(segmentLayout, ViewMode.Depth, Localization.Get("ZDepth"), segmentBg, borderColor, onViewModeSelected);
        AddButton(segmentLayout, ViewMode.Style, Localization.Get("Style"), segmentBg, borderColor, onViewModeSelected);
        // Expanding empty panels on both sides centre the button segment horizontally.
        Items.Add(new StackLayoutItem(new Panel(), true));
        Items.Add(segmentLayout);
        Items.Add(new StackLayoutItem(new Panel(), true));
    }

    /// <summary>表示中モードに応じてボタンの選択状態・利用可否を更新します。</summary>
    public void Update(ViewMode currentViewMode, Func<ViewMode, bool> isAvailable)
    {
        var selectedColor = ThemePalette.Selected(ThemeHelper.IsDarkMode);
        foreach (var (mode, button) in _buttons)
        {
            // Selection and the selected colour are reapplied on every call, so a theme change
            // reaches the buttons.
            button.IsSelected = currentViewMode == mode;
            button.SelectedColor = selectedColor;

            // 利用不可の表示モードは無効化し、理由は ToolTip で伝えます
            bool available = mode == ViewMode.Result || isAvailable(mode);
            // Result counts as available without consulting the predicate.
            button.Enabled = available;
            button.ToolTip = available ? null : Localization.Get("PassUnavailable");
            button.Invalidate();
        }
    }

    private void AddButton(
        StackLayout segmentLayout, ViewMode mode, string text,
        Color bgColor, Color borderColor, Action<ViewMode> onViewModeSelected)
    {
        var button = new RoundedButton
        {
            Text = text,
            Width = 80,
            Height = 24,
            BackgroundColor = bgColor,
            BorderColor = borderColor,
            Bold = false,
            Radius = 6f,
        };
        // The lambda captures this call's mode, so each button reports its own mode.
        button.Click += (_, _) => onViewModeSelected(mode);
        _buttons[mode] = button;
        segmentLayout.Items.Add(button);
    }
}
