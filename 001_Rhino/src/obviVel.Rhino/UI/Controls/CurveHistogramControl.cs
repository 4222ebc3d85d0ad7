/*
 * Draws a 256-bin histogram over a grid. When curve editing is on and buffers are ready, it also
 * draws a tone curve from a 256-entry lookup table, with draggable points at
 * CurvePointMetrics.Positions. The owner pushes new data through UpdateData. Dragging a point
 * never edits the table directly. Instead, vertical movement becomes a new slider value for that
 * point, CurvePointChanged is raised, and the table is rebuilt from the parameters the provider
 * returns. The owner must therefore apply the value in its handler for the curve to follow. Each
 * drag is wrapped in CurvePointChangeStarted and CurvePointChangeCompleted.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using obviVel.Core.Models;
using obviVel.Core.Services;

namespace obviVel.Rhino.UI.Controls;

public sealed class CurveHistogramControl : Drawable
{
    private const float CurvePointHitRadius = 8f;
    private static readonly Color CurveColor = new(93f / 255f, 169f / 255f, 225f / 255f, 1f);

    private readonly IImageProcessor _imageProcessor;
    private readonly Func<ImageProcessingParams> _processingParamsProvider;
    private readonly Color _histogramBackgroundColor;

    /// <summary>
    /// Painting reads indices 0–255 of both arrays, so arrays passed to UpdateData need at least
    /// 256 entries.
    /// </summary>
    private int[] _histogramData = new int[256];
    private float[] _curveLut = new float[256];
    private bool _buffersReady;
    private bool _curveEnabled;
    /// <summary>
    /// Index into CurvePointMetrics.Positions of the point last grabbed; that point is drawn
    /// larger. It stays set after mouse-up and is cleared only by disabling the curve or by
    /// ResetState.
    /// </summary>
    private int? _selectedCurvePointIndex;
    private bool _isDraggingCurvePoint;

    // Cached pens (recreated only when theme changes)
    private Eto.Drawing.Pen? _gridPen;
    private Eto.Drawing.Pen? _curvePen;
    private SolidBrush? _curvePointBrush;
    private Eto.Drawing.Pen? _curvePointBorderPen;
    /// <summary>
    /// The theme the cached pens were built for.
    /// </summary>
    private bool _cachedDarkMode;

    public event EventHandler<CurvePointChangedEventArgs>? CurvePointChanged;

    public event EventHandler<EventArgs>? CurvePointChangeStarted;

    public event EventHandler<EventArgs>? CurvePointChangeCompleted;

    public CurveHistogramControl(
        IImageProcessor imageProcessor,
        Func<ImageProcessingParams> processingParamsProvider,
        Color histogramBackgroundColor)
    {
        _imageProcessor = imageProcessor;
        _processingParamsProvider = processingParamsProvider;
        _histogramBackgroundColor = histogramBackgroundColor;

        Height = 100;
        BackgroundColor = histogramBackgroundColor;

        Paint += OnPaintHistogram;
        MouseDown += OnMouseDownHistogram;
        MouseMove += OnMouseMoveHistogram;
        MouseUp += OnMouseUpHistogram;
    }

    /// <summary>
    /// Turning the curve off drops the selection and any drag in progress and restores the default
    /// cursor.
    /// </summary>
    public bool CurveEnabled
    {
        get => _curveEnabled;
        set
        {
            if (_curveEnabled == value)
            {
                return;
            }

            _curveEnabled = value;
            if (!_curveEnabled)
            {
                _selectedCurvePointIndex = null;
                _isDraggingCurvePoint = false;
                Cursor = Cursors.Default;
            }

            Invalidate();
        }
    }

    public bool BuffersReady
    {
        get => _buffersReady;
        set
        {
            if (_buffersReady == value)
            {
                return;
            }

            _buffersReady = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The arrays are stored as given, not copied, and one repaint is requested.
    /// </summary>
    public void UpdateData(int[] histogramData, float[] curveLut, bool buffersReady)
    {
        _histogramData = histogramData;
        _curveLut = curveLut;
        _buffersReady = buffersReady;
        Invalidate();
    }

    /// <summary>
    /// Returns to an empty histogram and a flat zero lookup table without raising any event.
    /// </summary>
    public void ResetState()
    {
        _histogramData = new int[256];
        _curveLut = new float[256];
        _buffersReady = false;
        _selectedCurvePointIndex = null;
        _isDraggingCurvePoint = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    private void OnPaintHistogram(object? sender, PaintEventArgs e)
    {
        var gfx = e.Graphics;
        bool isDark = ThemeHelper.IsDarkMode;
        EnsurePens(isDark);

        gfx.Clear(_histogramBackgroundColor);

        // maxCount starts at 1, so an all-zero histogram draws zero-height bars instead of
        // dividing by zero.
        int maxCount = 1;
        foreach (var count in _histogramData)
        {
            if (count > maxCount)
            {
                maxCount = count;
            }
        }

        float width = Width;
        float height = Height;

        // Draws five vertical lines at sixths of the width and three horizontal lines at quarters
        // of the height.
        for (int i = 1; i < 6; i++)
        {
            float x = (i / 6f) * width;
            gfx.DrawLine(_gridPen!, x, 0, x, height);
        }

        for (int i = 1; i < 4; i++)
        {
            float y = (i / 4f) * height;
            gfx.DrawLine(_gridPen!, 0, y, width, y);
        }

        Color histogramColor = isDark
            ? new Color(0.7f, 0.7f, 0.7f, 0.4f)
            : new Color(0.1f, 0.1f, 0.1f, 0.3f);

        for (int i = 0; i < 256; i++)
        {
            // Example: count 500 with a maximum of 1000 and a height of 100 gives a 50-pixel bar.
            // Bin 0 sits on the left edge and bin 255 on the right.
            float barHeight = (_histogramData[i] / (float)maxCount) * height;
            float x = (i / 255f) * width;
            gfx.DrawLine(histogramColor, x, height, x, height - barHeight);
        }

        if (!_buffersReady || !_curveEnabled)
        {
            return;
        }

        var points = new PointF[256];
        for (int i = 0; i < 256; i++)
        {
            float normX = i / 255f;
            // Table values are clamped to 0..1 and y is flipped, so 1 maps to the top edge.
            float normY = Math.Max(0f, Math.Min(1f, _curveLut[i]));
            points[i] = new PointF(normX * width, height - (normY * height));
        }

        gfx.DrawLines(_curvePen!, points);

        var positions = CurvePointMetrics.Positions;
        for (int i = 0; i < positions.Count; i++)
        {
            float position = positions[i];
            // The 0..1 position becomes a table index by truncation; for example, 0.25 × 255 =
            // 63.75 becomes 63.
            int lutIndex = Math.Clamp((int)(position * 255f), 0, 255);
            float value = Math.Max(0f, Math.Min(1f, _curveLut[lutIndex]));
            float px = position * width;
            float py = height - (value * height);
            float radius = _selectedCurvePointIndex == i ? 5f : 3.5f;

            gfx.FillEllipse(_curvePointBrush!, px - radius, py - radius, radius * 2f, radius * 2f);
            gfx.DrawEllipse(_curvePointBorderPen!, px - radius, py - radius, radius * 2f, radius * 2f);
        }
    }

    private void EnsurePens(bool dark)
    {
        // Pens are rebuilt only on the first paint or after the dark/light theme changes.
        if (_gridPen is not null && _cachedDarkMode == dark)
        {
            return;
        }

        DisposePens();

        _cachedDarkMode = dark;
        Color gridColor = dark
            ? new Color(1f, 1f, 1f, 0.08f)
            : new Color(0f, 0f, 0f, 0.08f);

        _gridPen = new Eto.Drawing.Pen(gridColor, 0.5f);
        _curvePen = new Eto.Drawing.Pen(CurveColor, 1.5f);
        _curvePointBrush = new SolidBrush(CurveColor);
        _curvePointBorderPen = new Eto.Drawing.Pen(dark ? Colors.Silver : Colors.White, 1.5f);
    }

    private void DisposePens()
    {
        _gridPen?.Dispose();
        _curvePen?.Dispose();
        _curvePointBrush?.Dispose();
        _curvePointBorderPen?.Dispose();
        _gridPen = null;
        _curvePen = null;
        _curvePointBrush = null;
        _curvePointBorderPen = null;
    }

    private void OnMouseDownHistogram(object? sender, MouseEventArgs e)
    {
        if (e.Buttons != MouseButtons.Primary || !_curveEnabled)
        {
            return;
        }

        // Runs on every primary click while the curve is on, even one that hits no point.
        CustomSlider.CommitActiveEditor();

        int? hitIndex = HitTestCurvePoint(e.Location);
        if (!hitIndex.HasValue)
        {
            return;
        }

        _selectedCurvePointIndex = hitIndex.Value;
        _isDraggingCurvePoint = true;
        CurvePointChangeStarted?.Invoke(this, EventArgs.Empty);
        // The value is applied at once on press, so the point jumps to the cursor's height before
        // any movement.
        UpdateCurvePointFromMouse(hitIndex.Value, e.Location);
        Invalidate();
    }

    private void OnMouseMoveHistogram(object? sender, MouseEventArgs e)
    {
        if (!_curveEnabled)
        {
            Cursor = Cursors.Default;
            return;
        }

        if (_isDraggingCurvePoint && _selectedCurvePointIndex.HasValue)
        {
            // The button is still held, so the drag continues.
            if (e.Buttons == MouseButtons.Primary)
            {
                UpdateCurvePointFromMouse(_selectedCurvePointIndex.Value, e.Location);
            }
            else
            {
                // Mouse button released outside the control (no MouseUp delivered) — finalize drag.
                CurvePointChangeCompleted?.Invoke(this, EventArgs.Empty);
                _isDraggingCurvePoint = false;
            }
            return;
        }

        // When no drag is active, the cursor changes to a pointer over a point as hover feedback.
        Cursor = HitTestCurvePoint(e.Location).HasValue
            ? Cursors.Pointer
            : Cursors.Default;
    }

    private void OnMouseUpHistogram(object? sender, MouseEventArgs e)
    {
        // Completed is raised only when a drag was active; the repaint happens either way.
        if (_isDraggingCurvePoint)
        {
            CurvePointChangeCompleted?.Invoke(this, EventArgs.Empty);
        }
        _isDraggingCurvePoint = false;
        Invalidate();
    }

    /// <summary>
    /// Returns the first point, in Positions order, whose centre lies within 8 pixels of the
    /// location, or null when the curve is hidden or the control has no size.
    /// </summary>
    private int? HitTestCurvePoint(PointF location)
    {
        if (!_buffersReady || !_curveEnabled)
        {
            return null;
        }

        float width = Width;
        float height = Height;
        if (width <= 0f || height <= 0f)
        {
            return null;
        }

        var positions = CurvePointMetrics.Positions;
        for (int i = 0; i < positions.Count; i++)
        {
            float position = positions[i];
            int lutIndex = Math.Clamp((int)(position * 255f), 0, 255);
            float value = Math.Max(0f, Math.Min(1f, _curveLut[lutIndex]));

            float px = position * width;
            float py = height - (value * height);

            float dx = location.X - px;
            float dy = location.Y - py;
            if ((dx * dx) + (dy * dy) <= CurvePointHitRadius * CurvePointHitRadius)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// The slider value changes by the difference between the cursor's height and the curve's
    /// current height at that point, with the full control height equal to 100 units. Example:
    /// height 100, mouse y 30 gives 0.7; a table value of 0.5 and a slider of 10 give 10 + 0.2 ×
    /// 100 = 30.
    /// </summary>
    private void UpdateCurvePointFromMouse(int pointIndex, PointF location)
    {
        float height = Math.Max(1f, Height);
        float newValue01 = Math.Clamp(1f - (location.Y / height), 0f, 1f);

        var curvePositions = CurvePointMetrics.Positions;
        int lutIndex = Math.Clamp((int)(curvePositions[pointIndex] * 255f), 0, 255);

        ImageProcessingParams parameters = _processingParamsProvider();
        float currentValue01 = Math.Clamp(_curveLut[lutIndex], 0f, 1f);
        float currentSlider = GetCurvePointValue(parameters, pointIndex);
        float nextSlider = currentSlider + ((newValue01 - currentValue01) * 100f);
        float clampedSlider = ClampCurveSliderValue(nextSlider);

        CurvePointChanged?.Invoke(this, new CurvePointChangedEventArgs(pointIndex, clampedSlider));
        // The provider is queried again after the event so the rebuilt table reflects whatever the
        // handler applied.
        _curveLut = _imageProcessor.BuildCurveLut(_processingParamsProvider());
        Invalidate();
    }

    /// <summary>
    /// Indices outside 0–4 read as 0, so a drag on such a point starts from slider value 0.
    /// </summary>
    private static float GetCurvePointValue(ImageProcessingParams parameters, int pointIndex)
    {
        return pointIndex switch
        {
            0 => parameters.Shadows,
            1 => parameters.Midtones,
            2 => parameters.Lights,
            3 => parameters.Whites,
            4 => parameters.Highlights,
            _ => 0f,
        };
    }

    /// <summary>
    /// Example: 123.46 becomes 100 and 12.34 becomes 12.3.
    /// </summary>
    private static float ClampCurveSliderValue(float value)
        => (float)Math.Round(Math.Clamp(value, -100f, 100f), 1);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Paint -= OnPaintHistogram;
            MouseDown -= OnMouseDownHistogram;
            MouseMove -= OnMouseMoveHistogram;
            MouseUp -= OnMouseUpHistogram;
            DisposePens();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// As raised by CurveHistogramControl, Value has already been clamped to -100..100 and rounded to
/// one decimal.
/// </summary>
public sealed class CurvePointChangedEventArgs : EventArgs
{
    public CurvePointChangedEventArgs(int pointIndex, float value)
    {
        PointIndex = pointIndex;
        Value = value;
    }

    public int PointIndex { get; }

    public float Value { get; }
}
