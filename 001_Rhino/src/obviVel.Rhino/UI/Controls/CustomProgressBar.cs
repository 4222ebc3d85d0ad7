/*
 * Draws a thin rounded progress bar, 8 pixels tall by default. In determinate mode it fills a
 * share of the track equal to Value's position between MinValue and MaxValue. Indeterminate mode
 * starts a 0.1-second UITimer that slides a box, 30% of the width, from off the left edge to off
 * the right and then wraps. The timer is created on the first switch to indeterminate, stopped
 * when switching back, and disposed with the control.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

public class CustomProgressBar : Drawable
{
    private int _value;
    private bool _indeterminate;
    private UITimer? _timer;
    private float _animPos;

    public int Value
    {
        get => _value;
        set
        {
            // Value is clamped to the bounds in force when it is set; changing MinValue or
            // MaxValue later does not re-clamp it. Example: 150 becomes 100. In indeterminate mode
            // the value is stored without a repaint.
            _value = Math.Max(MinValue, Math.Min(MaxValue, value));
            if (!Indeterminate)
            {
                Invalidate();
            }
        }
    }

    public int MinValue { get; set; } = 0;

    public int MaxValue { get; set; } = 100;

    public bool Indeterminate
    {
        get => _indeterminate;
        set
        {
            if (_indeterminate != value)
            {
                _indeterminate = value;
                if (_indeterminate)
                {
                    StartAnimation();
                }
                else
                {
                    _timer?.Stop();
                }
                Invalidate();
            }
        }
    }

    private Color? _fillColor;
    public Color FillColor
    {
        get => _fillColor ?? Color.FromRgb(0x87CEFA); // Light sky blue
        set => _fillColor = value;
    }

    private Color? _bgColorTrack;
    public Color BackgroundColorTrack
    {
        // When no colour has been set, the track follows the theme, which is read on each paint.
        get => _bgColorTrack ?? (ThemeHelper.IsDarkMode ? new Color(0.2f, 0.2f, 0.2f) : new Color(0.9f, 0.9f, 0.9f));
        set => _bgColorTrack = value;
    }

    public CustomProgressBar()
    {
        Height = 8;
        Paint += OnPaint;
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object? sender, EventArgs e) => Invalidate();

    private void StartAnimation()
    {
        if (_timer == null)
        {
            _timer = new UITimer { Interval = 0.1 };
            _timer.Elapsed += OnTimerElapsed;
        }
        _timer.Start();
    }

    private void OnTimerElapsed(object? sender, EventArgs e)
    {
        // _animPos runs from -0.5 past 1.5 in steps of 0.05, about 40 ticks or four seconds per
        // sweep.
        _animPos += 0.05f;
        if (_animPos > 1.5f) _animPos = -0.5f;
        Invalidate();
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var rect = new RectangleF(PointF.Empty, Size);

        using (var bgPath = GraphicsPathExtensions.GetRoundRect(rect, 4))
        {
            graphics.FillPath(BackgroundColorTrack, bgPath);
        }

        if (_indeterminate)
        {
            float boxWidth = rect.Width * 0.3f;
            // With box width b = 0.3W, an _animPos of 0 puts the box just left of view and 1 puts
            // it just right. Values outside 0..1 leave it off-screen for a pause. Example: W = 200
            // gives b = 60, and 0.5 gives pos 70.
            float pos = (rect.Width + boxWidth) * _animPos - boxWidth;
            if (pos < rect.Width && pos + boxWidth > 0)
            {
                // The box is clipped to the track: its left edge is held at 0 and its width is cut
                // at the right edge.
                float drawX = Math.Max(0.0f, pos);
                float drawW = Math.Min(rect.Width - drawX, (pos + boxWidth) - drawX);
                
                if (drawW > 0)
                {
                    using (var fillPath = GraphicsPathExtensions.GetRoundRect(new RectangleF(drawX, 0, drawW, rect.Height), 4))
                    {
                        graphics.FillPath(FillColor, fillPath);
                    }
                }
            }
        }
        else
        {
            // Max(1, …) avoids dividing by zero when MaxValue equals MinValue. Example: 25 on a
            // 0..100 range gives 0.25.
            float pct = (float)(Value - MinValue) / Math.Max(1, MaxValue - MinValue);
            if (pct > 0)
            {
                // A 4-pixel minimum keeps a small nonzero value visible with the 4-pixel corner
                // radius.
                float fillW = Math.Max(4.0f, rect.Width * pct);
                using (var fillPath = GraphicsPathExtensions.GetRoundRect(new RectangleF(0, 0, fillW, rect.Height), 4))
                {
                    graphics.FillPath(FillColor, fillPath);
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Paint -= OnPaint;
            SizeChanged -= OnSizeChanged;
            // The timer exists only if Indeterminate was ever set to true.
            if (_timer != null)
            {
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }
        base.Dispose(disposing);
    }
}
