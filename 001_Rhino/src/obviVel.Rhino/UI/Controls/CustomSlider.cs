/*
 * A labelled numeric slider that keeps one float value between a minimum and a maximum, snapped to
 * Increment and rounded to the decimals the increment needs. Mouse drags on the drawn track, typed
 * text and double-click resets all go through the Value setter, which raises ValueChanged only
 * when the snapped value really changes. Typed text is held as a pending edit that one static
 * field tracks across all sliders, so at most one slider has uncommitted text at a time. Starting
 * to type in another slider, pressing on a track or losing focus commits the pending edit, and
 * Escape drops it.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// Labelled slider: a drawn track dragged with the mouse (double click restores the
/// default) and a text box for typing an exact value. A typed value is applied when the
/// box loses focus or when <see cref="CommitActiveEditor"/> is called; Escape discards it.
/// Each drag, typed value or reset is bracketed by ValueChangeStarted/Completed.
/// </summary>
public class CustomSlider : Panel
{
    /// <summary>
    /// The track is inset by this radius at both ends so the thumb stays fully inside the drawable
    /// at the minimum and the maximum.
    /// </summary>
    private const float ThumbRadius = 6f;
    private static readonly Color AccentColor = Color.FromRgb(0x0078D4);
    /// <summary>
    /// Slider whose box holds typed text not yet applied; it is shared across every instance.
    /// </summary>
    private static CustomSlider? _activeEditor;

    private readonly float _min;
    private readonly float _max;
    private readonly float _default;
    private readonly Drawable _track;
    private readonly TextBox _valueBox;
    private float _value;
    private float _increment = 1f;
    private bool _dragging;
    /// <summary>
    /// Set while code writes the box text, so the resulting TextChanged is not taken for typing.
    /// </summary>
    private bool _updatingText;

    public CustomSlider(string label, float min, float max, float defaultValue)
    {
        _min = min;
        _max = max;
        // The starting value is clamped but not snapped; it is snapped only once something assigns
        // Value.
        _default = Math.Clamp(defaultValue, min, max);
        _value = _default;

        _track = new Drawable { Height = 20, Cursor = Cursors.Pointer };
        _track.Paint += OnTrackPaint;
        _track.MouseDown += OnTrackMouseDown;
        _track.MouseMove += OnTrackMouseMove;
        _track.MouseUp += OnTrackMouseUp;
        _track.MouseDoubleClick += OnTrackMouseDoubleClick;

        _valueBox = new TextBox { Width = 48, Height = 20 };
        _valueBox.TextChanged += OnValueBoxTextChanged;
        _valueBox.KeyDown += OnValueBoxKeyDown;
        _valueBox.LostFocus += (_, _) =>
        {
            // Commits only when this slider holds the pending edit, so tabbing through the box
            // without typing changes nothing.
            if (_activeEditor == this) CommitEdit();
        };
        EnabledChanged += (_, _) =>
        {
            _valueBox.Enabled = Enabled;
            _track.Invalidate();
        };

        var row = new DynamicLayout { Spacing = new Size(5, 0) };
        row.BeginHorizontal();
        row.Add(new Label { Text = label, Width = 80, VerticalAlignment = VerticalAlignment.Center });
        row.Add(_track, true);
        row.Add(_valueBox);
        row.EndHorizontal();
        Content = row;
        UpdateValueText();
    }

    public event EventHandler<EventArgs>? ValueChanged;
    public event EventHandler<EventArgs>? ValueChangeStarted;
    public event EventHandler<EventArgs>? ValueChangeCompleted;

    /// <summary>True while the user has typed into a slider's value box and not yet committed it.</summary>
    public static bool IsActiveEditorEditing => _activeEditor != null;

    /// <summary>Applies the value being typed into a slider's box, if any.</summary>
    public static void CommitActiveEditor() => _activeEditor?.CommitEdit();

    /// <summary>Step that dragged and typed values snap to.</summary>
    public float Increment
    {
        get => _increment;
        set
        {
            // Zero or negative steps become 1, which keeps Snap from dividing by zero; the text is
            // rewritten because Decimals depends on the step.
            _increment = value > 0 ? value : 1f;
            UpdateValueText();
        }
    }

    public float Value
    {
        get => _value;
        set
        {
            // Because snapping comes before the comparison, a drag that stays within one step
            // raises no ValueChanged.
            var snapped = Snap(value);
            if (snapped == _value) return;
            _value = snapped;
            UpdateValueText();
            _track.Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private float Snap(float value)
    {
        // Steps are counted from _min: with min 0 and increment 0.1, an input of 0.63 gives 6.3
        // steps, which rounds to 6 and then 0.6. With min 1 and increment 2, the reachable values
        // are 1, 3, 5 and so on.
        var stepped = MathF.Round((value - _min) / _increment) * _increment + _min;
        return MathF.Round(Math.Clamp(stepped, _min, _max), Decimals);
    }

    /// <summary>
    /// Digits after the point: increment 0.1 gives ceil(1 − 1e-6) = 1, 0.01 gives 2, and 1 or more
    /// gives 0. The small epsilon stops an exact power of ten from gaining an extra digit through
    /// floating-point error.
    /// </summary>
    private int Decimals => Math.Clamp((int)Math.Ceiling(-Math.Log10(_increment) - 1e-6), 0, 6);

    private void UpdateValueText()
    {
        _updatingText = true;
        try
        {
            _valueBox.Text = _value.ToString("F" + Decimals, CultureInfo.InvariantCulture);
        }
        finally
        {
            _updatingText = false;
        }
        // Rewriting the text ends any pending edit of this slider, which is how Escape and
        // CommitEdit both clear it.
        if (_activeEditor == this) _activeEditor = null;
    }

    private void ApplyUserValue(float value)
    {
        // Started and Completed are raised even when the typed value snaps to the current value.
        ValueChangeStarted?.Invoke(this, EventArgs.Empty);
        Value = value;
        ValueChangeCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void CommitEdit()
    {
        // Cleared first so a LostFocus raised during the commit does not commit a second time.
        _activeEditor = null;
        // A comma is read as the decimal point, so "2,5" becomes 2.5; text that does not parse is
        // dropped and the box shows the current value again.
        var text = _valueBox.Text.Trim().Replace(',', '.');
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
            ApplyUserValue(typed);
        UpdateValueText();
    }

    private void OnValueBoxTextChanged(object? sender, EventArgs e)
    {
        if (_updatingText) return;
        // Typing into a second slider first applies the first slider's pending text.
        if (_activeEditor != null && _activeEditor != this)
            _activeEditor.CommitEdit();
        _activeEditor = this;
    }

    private void OnValueBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Keys.Escape || _activeEditor != this) return;
        UpdateValueText();
        e.Handled = true;
    }

    private float ValueAt(float x)
    {
        // For a track 112 wide, the usable width is 100, so x = 56 maps to (56 − 6) / 100 = 0.5 of
        // the range; the floor of 1 avoids dividing by zero on a collapsed track.
        var usable = Math.Max(1f, _track.Width - 2 * ThumbRadius);
        return _min + Math.Clamp((x - ThumbRadius) / usable, 0f, 1f) * (_max - _min);
    }

    private void OnTrackMouseDown(object? sender, MouseEventArgs e)
    {
        if (!Enabled || e.Buttons != MouseButtons.Primary) return;
        // Applies any slider's typed text before the drag can overwrite it.
        CommitActiveEditor();
        _dragging = true;
        ValueChangeStarted?.Invoke(this, EventArgs.Empty);
        Value = ValueAt(e.Location.X);
    }

    private void OnTrackMouseMove(object? sender, MouseEventArgs e)
    {
        if (_dragging) Value = ValueAt(e.Location.X);
    }

    private void OnTrackMouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        // The release position is applied before Completed, so listeners see the final value.
        Value = ValueAt(e.Location.X);
        ValueChangeCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void OnTrackMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (!Enabled) return;
        // The second press of a double click has already started a drag: end it on the default.
        if (!_dragging) ValueChangeStarted?.Invoke(this, EventArgs.Empty);
        _dragging = false;
        Value = _default;
        ValueChangeCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void OnTrackPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        var dark = ThemeHelper.IsDarkMode;
        var width = _track.Width;
        var centerY = _track.Height / 2f;
        var usable = Math.Max(1f, width - 2 * ThumbRadius);
        // The inverse of ValueAt; the 1e-6 floor keeps a range where min equals max from dividing
        // by zero.
        float XOf(float v) => ThumbRadius + (v - _min) / Math.Max(1e-6f, _max - _min) * usable;

        var railColor = dark ? new Color(0.3f, 0.3f, 0.3f) : new Color(0.82f, 0.82f, 0.82f);
        using (var rail = new RectangleF(ThumbRadius, centerY - 2f, usable, 4f).GetRoundRect(2f))
        {
            g.FillPath(railColor, rail);
        }

        // Filled from the neutral point: zero for ranges around zero, the minimum otherwise.
        var origin = XOf(_min < 0 && _max > 0 ? 0f : _min);
        var thumbX = XOf(_value);
        var fillColor = Enabled ? AccentColor : railColor;
        // A fill shorter than half a pixel is skipped, so nothing is drawn at the neutral point.
        if (Math.Abs(thumbX - origin) > 0.5f)
        {
            using var fill = new RectangleF(Math.Min(origin, thumbX), centerY - 2f, Math.Abs(thumbX - origin), 4f).GetRoundRect(2f);
            g.FillPath(fillColor, fill);
        }

        // An accent-coloured disc with a white disc inset 2 px inside it leaves a coloured ring as
        // the thumb.
        g.FillEllipse(Enabled ? fillColor : ThemePalette.SecondaryText(dark),
            thumbX - ThumbRadius, centerY - ThumbRadius, ThumbRadius * 2, ThumbRadius * 2);
        g.FillEllipse(Colors.White, thumbX - ThumbRadius + 2f, centerY - ThumbRadius + 2f, ThumbRadius * 2 - 4f, ThumbRadius * 2 - 4f);
    }

    protected override void Dispose(bool disposing)
    {
        // Clears the static reference so a disposed slider cannot be committed later by another
        // slider.
        if (disposing && _activeEditor == this)
            _activeEditor = null;
        base.Dispose(disposing);
    }
}
