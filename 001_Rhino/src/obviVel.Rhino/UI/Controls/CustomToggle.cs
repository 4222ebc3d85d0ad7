/*
 * Hand-painted on/off switch whose only state is one bool that changes through the Checked setter.
 * A primary click routes through that setter as well, so a repaint and CheckedChanged happen once
 * for each real change and never for a redundant assignment.
 */
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// A pill-shaped on/off switch drawn on a Drawable. A primary click flips it;
/// <see cref="CheckedChanged"/> is raised for clicks and for programmatic changes.
/// </summary>
public class CustomToggle : Drawable
{
    private static readonly Color OnColor = Color.FromRgb(0x0078D4);
    private bool _checked;

    public CustomToggle(bool initialChecked)
    {
        _checked = initialChecked;
        // The painted geometry is derived from Size, so the knob and corners scale with it.
        Size = new Size(34, 18);
        Cursor = Cursors.Pointer;
        EnabledChanged += (_, _) => Invalidate();
    }

    public event EventHandler<EventArgs>? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.AntiAlias = true;

        var dark = ThemeHelper.IsDarkMode;
        // The half-pixel inset keeps the anti-aliased edge inside the control's bounds.
        var track = new RectangleF(0.5f, 0.5f, Size.Width - 1f, Size.Height - 1f);
        var trackColor = _checked
            ? OnColor
            : dark ? new Color(0.35f, 0.35f, 0.35f) : new Color(0.75f, 0.75f, 0.75f);
        // Disabled keeps the hue but drops the alpha to 0.4.
        if (!Enabled)
            trackColor = new Color(trackColor.R, trackColor.G, trackColor.B, 0.4f);

        using (var path = track.GetRoundRect(track.Height / 2f))
        {
            g.FillPath(trackColor, path);
        }

        var knob = track.Height - 4f;
        // At 34×18 the track is 33×17 and the knob is 13, so the knob sits at x = 2.5 when off and
        // at 33 − 13 − 1.5 = 18.5 when on.
        var knobX = _checked ? track.Width - knob - 1.5f : 2.5f;
        g.FillEllipse(Enabled ? Colors.White : Colors.LightGrey, knobX, 2.5f, knob, knob);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (Enabled && e.Buttons == MouseButtons.Primary)
            Checked = !Checked;
        base.OnMouseDown(e);
    }
}
