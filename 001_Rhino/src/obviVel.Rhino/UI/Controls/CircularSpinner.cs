/*
 * Draws a 48×48 busy indicator made of a faint full-circle track and a 270-degree accent arc. A
 * UITimer ticking every 0.1 seconds moves the arc's start angle on by 30 degrees, so it makes a
 * full turn every 12 ticks, about 1.2 seconds. The timer starts in the constructor and runs until
 * the control is disposed.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

public class CircularSpinner : Drawable
{
    private const float StrokeWidth = 5f;
    private const float PaddingSize = 6f;
    private static readonly Color AccentColor = Color.FromRgb(0x0078D4);

    private readonly UITimer _timer;
    private float _angle;

    public CircularSpinner()
    {
        Size = new Size(48, 48);
        Paint += OnPaint;

        _timer = new UITimer { Interval = 0.1 };
        _timer.Elapsed += OnTimerElapsed;
        _timer.Start();
    }

    private void OnTimerElapsed(object? sender, EventArgs e)
    {
        // The modulo keeps the angle among 0, 30, … 330.
        _angle = (_angle + 30f) % 360f;
        Invalidate();
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.AntiAlias = true;

        // The stroke width is subtracted so that the half of the stroke outside the circle stays
        // in bounds. For 48×48: 48 − 12 − 5 = 31, so x = y = 8.5; Max(1, …) keeps tiny sizes from
        // going to zero or below.
        float diameter = Math.Max(1f, Math.Min(Size.Width, Size.Height) - (PaddingSize * 2f) - StrokeWidth);
        float x = (Size.Width - diameter) / 2f;
        float y = (Size.Height - diameter) / 2f;
        var rect = new RectangleF(x, y, diameter, diameter);

        using var trackPen = new Pen(GetTrackColor(), StrokeWidth)
        {
            LineCap = PenLineCap.Round,
        };
        using var progressPen = new Pen(AccentColor, StrokeWidth)
        {
            LineCap = PenLineCap.Round,
        };

        graphics.DrawArc(trackPen, rect, 0, 360);
        graphics.DrawArc(progressPen, rect, _angle, 270f);
    }

    private static Color GetTrackColor()
    {
        // The track colour is semi-transparent and is read on every paint, so it follows theme
        // changes.
        return ThemeHelper.IsDarkMode
            ? new Color(1f, 1f, 1f, 0.18f)
            : new Color(0f, 0f, 0f, 0.12f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Paint -= OnPaint;
            // The timer is stopped and unhooked before it is disposed, so no tick can invalidate a
            // disposed control.
            _timer.Stop();
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
