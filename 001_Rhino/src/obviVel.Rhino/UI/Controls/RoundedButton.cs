/*
 * Self-painted button whose property setters store visual state and repaint only when a value
 * really changes. OnPaint picks a background by disabled, selected, pressed and hover state in
 * that priority, then lays out an icon, text or both. Icons are drawn by name through a fixed
 * table of SVG renderers, while a font and border pen are cached and released with the control.
 * Mouse handlers track hover and press and raise Click only when a primary-button press ends
 * inside the bounds. A separate debouncer collapses bursts of UI callbacks into one timer-driven
 * call with the latest action.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace obviVel.Rhino.UI.Controls
{
    /// <summary>
    /// A custom Eto.Drawable-based button that draws a rounded rectangle background.
    /// This provides visual consistency in Rhino 8 by using Eto.Forms.Drawable 
    /// with antialiased Graphics rendering.
    /// </summary>
    public class RoundedButton : Drawable
    {
        #region Backing Fields
        private string _text = string.Empty;
        private string _icon = string.Empty;
        private Color _backgroundColor = Colors.Transparent;
        private Color _borderColor = Colors.Transparent;
        /// <summary>
        /// Null means follow the theme: white in dark mode, black otherwise.
        /// </summary>
        private Color? _textColor;
        private float _radius = 1f;
        private bool _bold = true;
        /// <summary>
        /// Null means follow the theme with a dark or light gray border.
        /// </summary>
        private Color? _actualBorderColor = null;
        private bool _isSelected = false;
        private Color _selectedColor = new Color(1, 1, 1, 0.15f);
        /// <summary>
        /// Becomes true on any assignment to SelectedColor, even of an equal value, and from then
        /// on OnPaint uses _selectedColor for the selected fill instead of the theme tint.
        /// </summary>
        private bool _hasSelectedColorOverride = false;
        private bool _ghost = false;
        private bool _showBackground = true;
        private bool _showBorder = true;
        /// <summary>
        /// Null lets the paint methods derive the icon size from the control's size.
        /// </summary>
        private int? _iconSize;
        private float _iconTextGap = 6f;
        private Color? _leftBadgeColor;
        private Color _leftBadgeIconColor = Colors.White;
        #endregion

        public RoundedButton()
        {
            Cursor = Cursors.Pointer;

            // Default sizing - typically overridden by layout
            Size = new Size(100, 25);
            Height = 25; // Set a default height

            // The disabled look uses different colors, so toggling Enabled must repaint.
            EnabledChanged += (s, e) => Invalidate();
        }

        /// <summary>
        /// Creates an icon-only ghost button with hover feedback. Sized 24×24 by default
        /// to match Rhino 8's panel header button size; override width/height/radius as
        /// needed. Centralizes the Ghost + Bold=false + Radius preset that every panel
        /// with header action buttons currently has to assemble by hand.
        /// </summary>
        public static RoundedButton CreateIconButton(string icon, string toolTip, int width = 24, int height = 24, float radius = 6f, int? diameter = null)
        {
            // With a diameter, width, height and radius all follow it; e.g. diameter 20 gives a
            // 20×20 button with radius 10. diameter / 2f is null when diameter is null, so the ??
            // falls back to radius.
            return new RoundedButton
            {
                Icon = icon,
                ToolTip = toolTip,
                Width = diameter ?? width,
                Height = diameter ?? height,
                Ghost = true,
                Radius = diameter / 2f ?? radius,
                Bold = false
            };
        }

        #region Public Properties

        /// <summary>
        /// Every setter goes through SetVisualField, so assigning the value already held skips
        /// Invalidate.
        /// </summary>
        public string Text
        {
            get => _text;
            set { if (SetVisualField(ref _text, value)) Invalidate(); }
        }

        public string Icon
        {
            get => _icon;
            set { if (SetVisualField(ref _icon, value)) Invalidate(); }
        }

        public Color TextColor
        {
            get => _textColor ?? (ThemeHelper.IsDarkMode ? Colors.White : Colors.Black);
            set { if (SetVisualField(ref _textColor, value)) Invalidate(); }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set { if (SetVisualField(ref _backgroundColor, value)) Invalidate(); }
        }

        public Color BorderColor
        {
            get => _borderColor;
            set { if (SetVisualField(ref _borderColor, value)) Invalidate(); }
        }

        public Color ActualBorderColor
        {
            get => _actualBorderColor ?? (ThemeHelper.IsDarkMode ? new Color(0.3f, 0.3f, 0.3f, 1f) : new Color(0.8f, 0.8f, 0.8f, 1f));
            set { if (SetVisualField(ref _actualBorderColor, value)) Invalidate(); }
        }

        public float Radius
        {
            get => _radius;
            set { if (SetVisualField(ref _radius, value)) Invalidate(); }
        }

        public bool Bold
        {
            get => _bold;
            set
            {
                // The cached font was built from the old Bold value, so it is disposed and
                // dropped; LabelFont rebuilds it on the next paint.
                if (SetVisualField(ref _bold, value))
                {
                    _cachedFont?.Dispose();
                    _cachedFont = null; // Invalidate cache
                    Invalidate();
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (SetVisualField(ref _isSelected, value)) Invalidate(); }
        }

        public Color SelectedColor
        {
            get => _selectedColor;
            set
            {
                _hasSelectedColorOverride = true;
                if (SetVisualField(ref _selectedColor, value)) Invalidate();
            }
        }

        public bool Ghost
        {
            get => _ghost;
            set { if (SetVisualField(ref _ghost, value)) Invalidate(); }
        }

        public bool ShowBackground
        {
            get => _showBackground;
            set { if (SetVisualField(ref _showBackground, value)) Invalidate(); }
        }

        public bool ShowBorder
        {
            get => _showBorder;
            set { if (SetVisualField(ref _showBorder, value)) Invalidate(); }
        }
        public int? IconSize
        {
            get => _iconSize;
            set { if (SetVisualField(ref _iconSize, value)) Invalidate(); }
        }

        public float IconTextGap
        {
            get => _iconTextGap;
            set { if (SetVisualField(ref _iconTextGap, value)) Invalidate(); }
        }

        public Color? LeftBadgeColor
        {
            get => _leftBadgeColor;
            set { if (SetVisualField(ref _leftBadgeColor, value)) Invalidate(); }
        }

        public Color LeftBadgeIconColor
        {
            get => _leftBadgeIconColor;
            set { if (SetVisualField(ref _leftBadgeIconColor, value)) Invalidate(); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised only from OnMouseUp.
        /// </summary>
        public event EventHandler<EventArgs> Click;

        #endregion

        #region Cached Resources
        private Font _cachedFont;
        private Pen _cachedBorderPen;
        private Color _cachedBorderColor = Colors.Transparent;

        private Eto.Drawing.Font LabelFont => _cachedFont ??= new Eto.Drawing.Font(FontFamilies.Sans, 9f, Bold ? FontStyle.Bold : FontStyle.None);

        /// <summary>
        /// Builds a new 1px pen only when the requested color differs from the cached one,
        /// disposing the previous pen first.
        /// </summary>
        private Eto.Drawing.Pen GetBorderPen(Color color)
        {
            if (_cachedBorderPen == null || _cachedBorderColor != color)
            {
                _cachedBorderPen?.Dispose();
                _cachedBorderPen = new Pen(color, 1f);
                _cachedBorderColor = color;
            }
            return _cachedBorderPen;
        }
        #endregion

        #region Bitmap Cache (for SVG icons)
        /// <summary>
        /// Maps Icon names to rasterizers taking a pixel size and tint; a name absent here is drawn
        /// as nothing and OnPaint treats the button as having no icon.
        /// </summary>
        private static readonly Dictionary<string, Func<int, System.Drawing.Color, Bitmap>> IconRenderers =
            new(StringComparer.Ordinal)
            {
                ["eyedropper"] = (s, c) => SvgHelper.GetPickColorIcon(s, c),
                ["zoom-fit"] = (s, c) => SvgHelper.GetZoomExtentsIcon(s, c),
                ["zoom-actual"] = (s, c) => SvgHelper.GetZoomActualIcon(s, c),
                ["pencil"] = (s, c) => SvgHelper.GetPencilIcon(s, c),
                ["palette"] = (s, c) => SvgHelper.GetPaletteIcon(s, c),
                ["gear"] = (s, c) => SvgHelper.GetGearIcon(s, c),
                ["eraser"] = (s, c) => SvgHelper.GetEraserIcon(s, c),
                ["clipboard"] = (s, c) => SvgHelper.GetClipboardIcon(s, c),
                ["save"] = (s, c) => SvgHelper.GetSaveIcon(s, c),
                ["save-as"] = (s, c) => SvgHelper.GetSaveAsIcon(s, c),
                ["plus"] = (s, c) => SvgHelper.GetPlusMathIcon(s, c),
                ["minus"] = (s, c) => SvgHelper.GetMinusMathIcon(s, c),
                ["list-view"] = (s, c) => SvgHelper.GetListViewIcon(s, c),
                ["grid-view"] = (s, c) => SvgHelper.GetGridViewIcon(s, c),
                ["prompt-list"] = (s, c) => SvgHelper.GetPromptListIcon(s, c),
                ["prompt-import"] = (s, c) => SvgHelper.GetPromptImportIcon(s, c),
                ["prompt-add"] = (s, c) => SvgHelper.GetPromptAddIcon(s, c),
                ["trash"] = (s, c) => SvgHelper.GetTrashIcon(s, c),
                ["user"] = (s, c) => SvgHelper.GetUserIcon(s, c),
                ["credit"] = (s, c) => SvgHelper.GetCreditIcon(s, c),
                ["login"] = (s, c) => SvgHelper.GetLoginIcon(s, c),
                ["logout"] = (s, c) => SvgHelper.GetLogoutIcon(s, c),
                ["queue-list"] = (s, c) => SvgHelper.GetQueueListIcon(s, c),
            };

        /// <summary>
        /// Icons drawn at 70% of the icon-only size.
        /// </summary>
        private static readonly HashSet<string> DenseIcons =
            new(StringComparer.Ordinal) { "plus", "minus" };
        #endregion

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;

            // Enable high-quality rendering
            g.AntiAlias = true;
            g.ImageInterpolation = ImageInterpolation.High;

            var isDark = ThemeHelper.IsDarkMode;

            // --- 1. Determine Colors ---
            var bgColor = BackgroundColor;
            // A transparent BorderColor means use the theme border; only ShowBorder false or Ghost
            // turns the border off.
            var borderColor = BorderColor == Colors.Transparent ? ActualBorderColor : BorderColor;
            // Ghost hides the resting background and border, but the state branches below still
            // force a fill, which is what gives ghost buttons hover and press feedback.
            var shouldDrawBackground = ShowBackground && !Ghost;
            var shouldDrawBorder = ShowBorder && !Ghost;

            // State Handling
            if (!Enabled)
            {
                // Disabled wins over selected, pressed and hover, because those branches are
                // else-ifs in that order.
                bgColor = isDark ? new Color(0.2f, 0.2f, 0.2f, 0.5f) : new Color(0.9f, 0.9f, 0.9f, 0.5f);
                shouldDrawBackground = true;
            }
            else if (IsSelected)
            {
                // A translucent white in dark mode or black in light mode unless SelectedColor has
                // been set.
                bgColor = _hasSelectedColorOverride ? SelectedColor : (isDark ? new Color(1f, 1f, 1f, 0.2f) : new Color(0f, 0f, 0f, 0.1f));
                shouldDrawBackground = true;
            }
            else if (isPressed)
            {
                bgColor = isDark ? new Color(1f, 1f, 1f, 0.15f) : new Color(0f, 0f, 0f, 0.15f);
                shouldDrawBackground = true;
            }
            else if (isHovered)
            {
                // Light-mode hover uses a blue tint rather than a gray.
                bgColor = isDark ? new Color(1f, 1f, 1f, 0.1f) : new Color(0.1f, 0.5f, 1f, 0.15f);
                shouldDrawBackground = true;
            }

            // --- 2. Drawing Background & Border Geometry ---
            RectangleF safeRect = new RectangleF(0.5f, 0.5f, (float)Math.Floor(Size.Width - 1f), (float)Math.Floor(Size.Height - 1f));

            // The rect is inset by half a pixel and floored so the 1px antialiased stroke lands on
            // whole pixels; e.g. a 100×25 button gets a 99×24 path at (0.5, 0.5), shared by fill
            // and border.
            var path = safeRect.GetRoundRect(Radius);

            if (shouldDrawBackground && bgColor != Colors.Transparent)
            {
                g.FillPath(bgColor, path);
            }

            if (shouldDrawBorder && borderColor != Colors.Transparent)
            {
                g.DrawPath(GetBorderPen(borderColor), path);
            }

            // --- 3. Text Content ---
            var currentTextColor = Enabled ? TextColor : (isDark ? Colors.DimGray : Colors.Gray);

            // An Icon name missing from IconRenderers counts as no icon, so the button falls
            // through to text-only or stays blank.
            bool hasIcon = !string.IsNullOrEmpty(Icon) && IconRenderers.ContainsKey(Icon);
            bool hasText = !string.IsNullOrEmpty(Text);

            if (hasIcon && hasText)
            {
                PaintIconAndText(g, currentTextColor);
            }
            else if (hasIcon)
            {
                PaintIconOnly(g, currentTextColor);
            }
            else if (hasText)
            {
                // PaintTextOnly picks its own disabled text color, so currentTextColor is not
                // passed.
                PaintTextOnly(g);
            }
        }

        /// <summary>
        /// Draws an icon-only button: a centered icon filling the button minus a small padding.
        /// This is the toolbar / mode-switcher pattern (Save Palette, Text Prompt, User Menu).
        /// </summary>
        private void PaintIconOnly(Graphics g, Color iconTint)
        {
            // Example: a 32×32 button gives 28px, and for plus or minus (int)(28*0.7) = 19; an
            // explicit IconSize overrides both.
            int resolved = Math.Min(Size.Width, Size.Height) - 4;
            if (DenseIcons.Contains(Icon)) resolved = (int)(resolved * 0.7f); // plus/minus save padding
            int iconSize = IconSize ?? resolved;
            float iconX = (Size.Width - iconSize) / 2f;
            float iconY = (Size.Height - iconSize) / 2f;
            DrawIconBitmap(g, Icon, iconX, iconY, iconSize, iconTint);
        }

        /// <summary>
        /// Draws a text-only button centered in its bounds.
        /// </summary>
        private void PaintTextOnly(Graphics g)
        {
            var font = LabelFont;
            var textSize = g.MeasureString(font, Text);
            var textPoint = new PointF(
                (Size.Width - textSize.Width) / 2f,
                (Size.Height - textSize.Height) / 2f
            );
            g.DrawText(font, Enabled ? TextColor : Colors.DarkGray, textPoint.X, textPoint.Y, Text);
        }

        /// <summary>
        /// Draws an icon + text combo, centered as a whole. With a left badge
        /// configured, the icon sits inside a colored circle (the convert /
        /// enrich / definition action pattern); otherwise the icon is a bare
        /// glyph. Text content always keeps a neutral color so it stays
        /// readable against any hover/selected background.
        /// </summary>
        private void PaintIconAndText(Graphics g, Color iconTint)
        {
            // Default sizing: a 16px icon, shrunk to fit short buttons; a badge
            // circle adds a small margin around it.
            int iconSize = IconSize ?? Math.Min(Size.Height - 6, 16);
            // Example: a 30px tall button with no IconSize gets a 16px icon; with a badge the
            // diameter is min(26, 22) = 22, so the badge sets the leading width.
            int badgeDiameter = LeftBadgeColor == null ? 0 : Math.Min(Size.Height - 4, iconSize + 6);
            int leadingSize = LeftBadgeColor == null ? iconSize : badgeDiameter;
            var font = LabelFont;
            var textSize = g.MeasureString(font, Text);

            // Center icon + gap + text as a group within the remaining space.
            float contentWidth = leadingSize + IconTextGap + textSize.Width;
            // Clamped at 0 so content wider than the button starts at the left edge and overflows
            // to the right.
            float contentX = Math.Max(0, (Size.Width - contentWidth) / 2f);
            float leadingX = contentX;
            float leadingY = (Size.Height - leadingSize) / 2f;

            float textX = leadingX + leadingSize + IconTextGap;
            float textY = (Size.Height - textSize.Height) / 2f;

            if (LeftBadgeColor != null)
            {
                g.FillEllipse(LeftBadgeColor.Value, leadingX, leadingY, badgeDiameter, badgeDiameter);
                // Centers the icon in the badge; a 22px badge and 16px icon offset it by 3px each
                // way.
                float iconX = leadingX + (badgeDiameter - iconSize) / 2f;
                float iconY = leadingY + (badgeDiameter - iconSize) / 2f;
                // Badge icons use LeftBadgeIconColor rather than the passed tint, and light grey
                // when disabled.
                DrawIconBitmap(g, Icon, iconX, iconY, iconSize, Enabled ? LeftBadgeIconColor : Colors.LightGrey);
            }
            else
            {
                DrawIconBitmap(g, Icon, leadingX, leadingY, iconSize, iconTint);
            }
            g.DrawText(font, Enabled ? TextColor : Colors.DarkGray, textX, textY, Text);
        }

        /// <summary>Rasterizes the named SVG at the requested size and tint, drawing it at (x, y).</summary>
        private static void DrawIconBitmap(Graphics g, string name, float x, float y, int sizePx, Color color)
        {
            // Icons under 4px are skipped entirely.
            if (sizePx < 4) return;
            if (!IconRenderers.TryGetValue(name, out var renderer)) return;
            // Copies the Eto color's byte channels into a System.Drawing color for the renderers.
            var drawingColor = System.Drawing.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);
            var bmp = renderer(sizePx, drawingColor);
            if (bmp == null) return;
            g.DrawImage(bmp, x, y, sizePx, sizePx);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the cached font and border pen built by LabelFont and GetBorderPen.
                _cachedFont?.Dispose();
                _cachedBorderPen?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion


        #region State Tracking
        /// <summary>
        /// Set by the mouse handlers and read only in OnPaint.
        /// </summary>
        private bool isPressed = false;
        private bool isHovered = false;
        #endregion

        #region Mouse Interactions

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            isHovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            isHovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only a primary-button press on an enabled button arms a click.
            if (Enabled && e.Buttons == MouseButtons.Primary)
            {
                isPressed = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // RoundedButton checks if mouse is inside bounds to confirm click.
            if (Enabled && isPressed)
            {
                // Cleared before the bounds check so a release outside the button still ends the
                // pressed look, just without Click.
                isPressed = false;
                Invalidate();

                // Check if mouse release is within bounds
                if (new RectangleF(PointF.Empty, Size).Contains(e.Location))
                {
                    Click?.Invoke(this, EventArgs.Empty);
                }
            }
            base.OnMouseUp(e);
        }
        #endregion

        /// <summary>
        /// Returns true only on a real change, by the type's default equality, so nullable colors
        /// compare by value and by null.
        /// </summary>
        private static bool SetVisualField<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            return true;
        }

    }
}

namespace obviVel.Rhino.UI.Controls
{
    /// <summary>
    /// Throttles bursts of UI events (a slider dragged tick-by-tick) into a single deferred
    /// <see cref="Eto.Forms.UITimer"/> invocation: each trigger restarts the timer, and only
    /// the latest callback survives — so a long burst coalesces into one call after the
    /// burst ends. Timer created and driven on the UI thread; nothing touches Rhino's
    /// command context.
    /// </summary>
    public sealed class UIDebouncer : IDisposable
    {
        private readonly Eto.Forms.UITimer _timer;
        private Action _pending;

        /// <summary>
        /// intervalSeconds is the quiet period that must follow the last Trigger before the action
        /// runs.
        /// </summary>
        public UIDebouncer(double intervalSeconds)
        {
            _timer = new Eto.Forms.UITimer { Interval = intervalSeconds };
            _timer.Elapsed += OnElapsed;
        }

        /// <summary>
        /// Each call replaces any pending action and restarts the countdown, so only the last
        /// action of a burst runs, one interval after the final Trigger.
        /// </summary>
        public void Trigger(Action action)
        {
            _pending = action;
            _timer.Stop();
            _timer.Start();
        }

        private void OnElapsed(object sender, EventArgs e)
        {
            // Stopping makes the timer fire once per burst instead of repeating; clearing _pending
            // before invoking lets a Trigger made inside the action schedule a fresh run.
            _timer.Stop();
            Action action = _pending;
            _pending = null;
            action?.Invoke();
        }

        public void Dispose()
        {
            // Unhooking first means a pending action is no longer run by this debouncer once it is
            // disposed.
            _timer.Elapsed -= OnElapsed;
            _timer.Dispose();
        }
    }
}
