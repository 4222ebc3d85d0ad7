// Stand-in for Eto.Forms Control, Container and Panel: each wraps an Avalonia control (Native) and raises Eto's events from it.
using System.Collections.ObjectModel;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Eto.Drawing;
using Av = Avalonia.Controls;
using AvLayout = Avalonia.Layout;
using AvMedia = Avalonia.Media;

namespace Eto.Forms;

public abstract class Control : Widget
{
    // The Avalonia event an Eto handler marked handled: ancestors skip it as it bubbles on.
    private static RoutedEventArgs? _consumed;
    private Color _backgroundColor = Colors.Transparent;
    private Cursor? _cursor;
    private string? _toolTip;

    internal Control(Av.Control native)
    {
        Native = native;
        // As in Eto, the second press of a double click raises MouseDoubleClick, even when the first one
        // landed on a control that has since been replaced: the click count belongs to the pointer.
        native.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var buttons = ToButtons(e.GetCurrentPoint(native).Properties.PointerUpdateKind);
            if (e.ClickCount == 2 && buttons == MouseButtons.Primary)
                RaiseMouse(e, e.GetPosition(native), buttons, default, a => MouseDoubleClick?.Invoke(this, a));
            RaiseMouse(e, e.GetPosition(native), buttons, default, OnMouseDown);
        }, RoutingStrategies.Bubble, true);
        native.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            RaiseMouse(e, e.GetPosition(native), ToButtons(e.InitialPressMouseButton), default, OnMouseUp),
            RoutingStrategies.Bubble, true);
        native.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (MouseMove != null)
            {
                RaiseMouse(e, e.GetPosition(native), ToButtons(e.GetCurrentPoint(native).Properties), default, a => MouseMove?.Invoke(this, a));
            }
        }, RoutingStrategies.Bubble, true);
        native.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            RaiseMouse(e, e.GetPosition(native), ToButtons(e.GetCurrentPoint(native).Properties), new SizeF((float)e.Delta.X, (float)e.Delta.Y), a => MouseWheel?.Invoke(this, a)),
            RoutingStrategies.Bubble, true);
        native.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (KeyDown == null || ReferenceEquals(e, _consumed))
            {
                return;
            }
            var args = new KeyEventArgs(ToKeys(e.Key), e.KeyModifiers.HasFlag(KeyModifiers.Control), e.KeyModifiers.HasFlag(KeyModifiers.Alt));
            KeyDown(this, args);
            Consume(e, args.Handled);
        }, RoutingStrategies.Bubble, true);
        native.PointerEntered += (_, e) => OnMouseEnter(new MouseEventArgs(MouseButtons.None, ToPointF(e.GetPosition(native)), default));
        native.PointerExited += (_, e) => OnMouseLeave(new MouseEventArgs(MouseButtons.None, ToPointF(e.GetPosition(native)), default));
        native.LostFocus += (_, e) =>
        {
            if (ReferenceEquals(e.Source, native))
            {
                LostFocus?.Invoke(this, EventArgs.Empty);
            }
        };
        native.SizeChanged += (_, _) => SizeChanged?.Invoke(this, EventArgs.Empty);
        native.Loaded += (_, _) =>
        {
            Load?.Invoke(this, EventArgs.Empty);
            Shown?.Invoke(this, EventArgs.Empty);
        };
        native.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsEnabledProperty)
            {
                EnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    internal Av.Control Native { get; }

    // Eto reports the laid-out size, or the requested one (-1 when none) before layout.
    public virtual int Width
    {
        get => Actual(Native.Bounds.Width, Native.Width);
        set => SetNativeSize(value, null);
    }

    public virtual int Height
    {
        get => Actual(Native.Bounds.Height, Native.Height);
        set => SetNativeSize(null, value);
    }

    public virtual Size Size
    {
        get => new(Width, Height);
        set => SetNativeSize(value.Width, value.Height);
    }

    public virtual bool Visible
    {
        get => Native.IsVisible;
        set => Native.IsVisible = value;
    }

    public virtual bool Enabled
    {
        get => Native.IsEnabled;
        set => Native.IsEnabled = value;
    }

    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            _backgroundColor = value;
            var brush = AvConvert.Brush(value);
            switch (Native)
            {
                case Av.Border border:
                    border.Background = brush;
                    break;
                case Av.Primitives.TemplatedControl templated:
                    templated.Background = brush;
                    break;
                case Av.Panel panel:
                    panel.Background = brush;
                    break;
                default:
                    Native.SetValue(Av.Border.BackgroundProperty, brush);
                    break;
            }
        }
    }

    public virtual string ToolTip
    {
        get => _toolTip;
        set
        {
            _toolTip = value;
            Av.ToolTip.SetTip(Native, value);
        }
    }

    public virtual Cursor Cursor
    {
        get => _cursor;
        set
        {
            _cursor = value;
            Native.Cursor = value?.Native;
        }
    }

    public object Tag { get; set; }

    public Container? Parent { get; private set; }

    public Window? ParentWindow
    {
        get
        {
            for (var control = this; control != null; control = control.Parent)
            {
                if (control is Window window)
                {
                    return window;
                }
            }
            var topLevel = Av.TopLevel.GetTopLevel(Native);
            return Window.OpenWindows.FirstOrDefault(w => w.Native == topLevel);
        }
    }

    public bool Loaded => Native.IsLoaded;

    public virtual bool HasFocus => Native.IsFocused;

    public event EventHandler<MouseEventArgs> MouseDown;
    public event EventHandler<MouseEventArgs> MouseUp;
    public event EventHandler<MouseEventArgs> MouseMove;
    public event EventHandler<MouseEventArgs> MouseWheel;
    public event EventHandler<MouseEventArgs> MouseDoubleClick;
    public event EventHandler<MouseEventArgs> MouseEnter;
    public event EventHandler<MouseEventArgs> MouseLeave;
    public event EventHandler<KeyEventArgs> KeyDown;
    public event EventHandler<EventArgs> SizeChanged;
    public event EventHandler<EventArgs> EnabledChanged;
    public event EventHandler<EventArgs> LostFocus;
    public event EventHandler<EventArgs> Load;
    public event EventHandler<EventArgs> Shown;

    public void Invalidate() => Native.InvalidateVisual();

    // As in Eto, a control that is not shown yet takes the focus once it is.
    public virtual void Focus()
    {
        if (Native.IsAttachedToVisualTree())
        {
            Native.Focus();
            return;
        }
        void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            Native.AttachedToVisualTree -= OnAttached;
            Native.Focus();
        }
        Native.AttachedToVisualTree += OnAttached;
    }

    protected virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);

    protected virtual void OnMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);

    protected virtual void OnMouseEnter(MouseEventArgs e) => MouseEnter?.Invoke(this, e);

    protected virtual void OnMouseLeave(MouseEventArgs e) => MouseLeave?.Invoke(this, e);

    internal void SetParent(Container? parent) => Parent = parent;

    // Width/Height of 0 or less mean "no preferred size": the layout decides.
    internal void SetNativeSize(int? width, int? height)
    {
        if (width is { } w)
        {
            Native.Width = w > 0 ? w : double.NaN;
        }
        if (height is { } h)
        {
            Native.Height = h > 0 ? h : double.NaN;
        }
        if (Native is Av.Window window)
        {
            window.SizeToContent = Av.SizeToContent.Manual;
        }
    }

    private static int Actual(double laidOut, double requested) =>
        laidOut > 0 ? (int)Math.Round(laidOut) : double.IsNaN(requested) ? -1 : (int)requested;

    private static PointF ToPointF(Avalonia.Point point) => new((float)point.X, (float)point.Y);

    private void RaiseMouse(RoutedEventArgs e, Avalonia.Point position, MouseButtons buttons, SizeF delta, Action<MouseEventArgs> raise)
    {
        // A press in an open drop-down list bubbles up from the popup's own root, but in Eto it is not the owner's.
        if (ReferenceEquals(e, _consumed) || (e.Source as Avalonia.Visual)?.GetVisualRoot() != Native.GetVisualRoot())
        {
            return;
        }
        var args = new MouseEventArgs(buttons, ToPointF(position), delta);
        raise(args);
        Consume(e, args.Handled);
    }

    private static void Consume(RoutedEventArgs e, bool handled)
    {
        if (handled)
        {
            e.Handled = true;
            _consumed = e;
        }
    }

    private static MouseButtons ToButtons(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.LeftButtonPressed => MouseButtons.Primary,
        PointerUpdateKind.RightButtonPressed => MouseButtons.Alternate,
        PointerUpdateKind.MiddleButtonPressed => MouseButtons.Middle,
        _ => MouseButtons.None,
    };

    private static MouseButtons ToButtons(MouseButton button) => button switch
    {
        MouseButton.Left => MouseButtons.Primary,
        MouseButton.Right => MouseButtons.Alternate,
        MouseButton.Middle => MouseButtons.Middle,
        _ => MouseButtons.None,
    };

    private static MouseButtons ToButtons(PointerPointProperties p) =>
        (p.IsLeftButtonPressed ? MouseButtons.Primary : MouseButtons.None)
        | (p.IsRightButtonPressed ? MouseButtons.Alternate : MouseButtons.None)
        | (p.IsMiddleButtonPressed ? MouseButtons.Middle : MouseButtons.None);

    /// <summary>
    /// Only Z and Escape are mapped in this stub, so any other key reaches KeyDown as Keys.None.
    /// Eto reports every key it knows by its own Keys value.
    /// </summary>
    private static Keys ToKeys(Key key) => key switch
    {
        Key.Z => Keys.Z,
        Key.Escape => Keys.Escape,
        _ => Keys.None,
    };
}

public abstract class Container : Control
{
    private Padding _padding;
    private bool _dirty;

    internal Container(Av.Control native)
        : base(native)
    {
        native.AttachedToVisualTree += (_, _) => EnsureBuilt();
    }

    public Padding Padding
    {
        get => _padding;
        set
        {
            _padding = value;
            var thickness = new Avalonia.Thickness(value.Left, value.Top, value.Right, value.Bottom);
            switch (Native)
            {
                case Av.Decorator decorator:
                    decorator.Padding = thickness;
                    break;
                case Av.Primitives.TemplatedControl templated:
                    templated.Padding = thickness;
                    break;
            }
        }
    }

    // A window's client area is its Avalonia size; a panel's is its size inside the padding.
    public Size ClientSize
    {
        get => Native is Av.Window window
            ? new((int)window.ClientSize.Width, (int)window.ClientSize.Height)
            : new(Math.Max(0, Width - _padding.Left - _padding.Right), Math.Max(0, Height - _padding.Top - _padding.Bottom));
        set
        {
            var window = Native is Av.Window;
            SetNativeSize(value.Width + (window ? 0 : _padding.Left + _padding.Right), value.Height + (window ? 0 : _padding.Top + _padding.Bottom));
        }
    }

    public IEnumerable<Control> Children =>
        LogicalControls.SelectMany(c => c is Container container ? container.Children.Prepend(c) : [c]);

    internal abstract IEnumerable<Control> LogicalControls { get; }

    // Layouts rebuild their Avalonia tree lazily: when shown, when read, or (once shown) on the next dispatcher turn.
    internal void MarkDirty()
    {
        if (_dirty)
        {
            return;
        }
        _dirty = true;
        if (Native.GetVisualRoot() != null)
        {
            Dispatcher.UIThread.Post(EnsureBuilt);
        }
    }

    internal void EnsureBuilt()
    {
        if (!_dirty)
        {
            return;
        }
        _dirty = false;
        Build();
    }

    internal virtual void Build()
    {
    }
}

public static class ContainerExtensions
{
    // An extension property, so that simple-name lookup in project subclasses still finds their `Controls` namespace.
    extension(Container container)
    {
        public IEnumerable<Control> Controls => container.LogicalControls;
    }
}

public class Panel : Container
{
    private Control? _content;
    private Size _minimumSize;

    public Panel()
        : this(new Av.Border { Background = AvMedia.Brushes.Transparent })
    {
    }

    internal Panel(Av.Control native)
        : base(native)
    {
    }

    public Control? Content
    {
        get
        {
            EnsureBuilt();
            return _content;
        }
        set
        {
            if (_content != null && _content.Parent == this)
            {
                _content.SetParent(null);
            }
            _content = value;
            value?.SetParent(this);
            if (value != null)
            {
                AvConvert.Align(AvConvert.Adopt(value.Native), AvLayout.HorizontalAlignment.Stretch, AvLayout.VerticalAlignment.Stretch, true, true);
            }
            SetNativeContent(value?.Native);
        }
    }

    public Size MinimumSize
    {
        get => _minimumSize;
        set
        {
            _minimumSize = value;
            Native.MinWidth = Math.Max(0, value.Width);
            Native.MinHeight = Math.Max(0, value.Height);
        }
    }

    internal override IEnumerable<Control> LogicalControls => Content is { } content ? [content] : [];

    internal virtual void SetNativeContent(Av.Control? child) => ((Av.Decorator)Native).Child = child;
}

/// <summary>
/// Eto's MouseEventArgs also reports which modifier keys are held. This stub keeps only the
/// buttons, the location, the wheel delta and Handled, so a mouse handler cannot check Control or
/// Shift.
/// </summary>
public class MouseEventArgs : EventArgs
{
    internal MouseEventArgs(MouseButtons buttons, PointF location, SizeF delta)
    {
        Buttons = buttons;
        Location = location;
        Delta = delta;
    }

    public MouseButtons Buttons { get; }
    public PointF Location { get; }
    public SizeF Delta { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// Eto's KeyEventArgs also carries Shift, the full modifier set and the typed character. This stub
/// keeps only the key and the Control and Alt flags, so a handler cannot tell whether Shift was
/// held.
/// </summary>
public class KeyEventArgs : EventArgs
{
    internal KeyEventArgs(Keys key, bool control, bool alt)
    {
        Key = key;
        Control = control;
        Alt = alt;
    }

    public Keys Key { get; }
    public bool Control { get; }
    public bool Alt { get; }
    public bool Handled { get; set; }
}

public class PaintEventArgs : EventArgs
{
    internal PaintEventArgs(Graphics graphics)
    {
        Graphics = graphics;
    }

    public Graphics Graphics { get; }
}

internal sealed class ObservedCollection<T>(Action changed) : Collection<T>
{
    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        changed();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        changed();
    }

    protected override void SetItem(int index, T item)
    {
        base.SetItem(index, item);
        changed();
    }

    protected override void ClearItems()
    {
        base.ClearItems();
        changed();
    }
}

internal static class AvConvert
{
    public static AvMedia.IBrush Brush(Color color) =>
        new AvMedia.SolidColorBrush(AvMedia.Color.FromArgb((byte)color.Ab, (byte)color.Rb, (byte)color.Gb, (byte)color.Bb));

    public static AvMedia.Imaging.Bitmap? Bitmap(Image? image)
    {
        if (image == null)
        {
            return null;
        }
        using var stream = new MemoryStream();
        image.Native.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        return new AvMedia.Imaging.Bitmap(stream);
    }

    // Font sizes are in points (as Eto's); Avalonia sizes text in 1/96 inch units.
    public static void ApplyFont(Avalonia.AvaloniaObject target, Font font)
    {
        target.SetValue(Av.Documents.TextElement.FontFamilyProperty, new AvMedia.FontFamily(font.Native.FontFamily.Name));
        target.SetValue(Av.Documents.TextElement.FontSizeProperty, font.Native.SizeInPoints * 96.0 / 72.0);
        target.SetValue(Av.Documents.TextElement.FontWeightProperty, font.Native.Bold ? AvMedia.FontWeight.Bold : AvMedia.FontWeight.Normal);
    }

    // As in Eto, a control fills a scaled cell (or a panel), its given size then being the least it gets;
    // elsewhere it keeps its given size, at the left and centred vertically.
    public static void Align(Av.Control native, AvLayout.HorizontalAlignment horizontal, AvLayout.VerticalAlignment vertical, bool fillWidth, bool fillHeight)
    {
        if (fillWidth && horizontal == AvLayout.HorizontalAlignment.Stretch && !double.IsNaN(native.Width))
        {
            (native.MinWidth, native.Width) = (Math.Max(native.MinWidth, native.Width), double.NaN);
        }
        if (fillHeight && vertical == AvLayout.VerticalAlignment.Stretch && !double.IsNaN(native.Height))
        {
            (native.MinHeight, native.Height) = (Math.Max(native.MinHeight, native.Height), double.NaN);
        }
        native.HorizontalAlignment = horizontal == AvLayout.HorizontalAlignment.Stretch && !double.IsNaN(native.Width)
            ? AvLayout.HorizontalAlignment.Left
            : horizontal;
        native.VerticalAlignment = vertical == AvLayout.VerticalAlignment.Stretch && !double.IsNaN(native.Height)
            ? AvLayout.VerticalAlignment.Center
            : vertical;
    }

    // Takes a control away from its current Avalonia parent so it can be placed elsewhere.
    public static T Adopt<T>(T control)
        where T : Av.Control
    {
        switch (control.Parent)
        {
            case Av.Primitives.HeaderedContentControl headered when headered.Header == control:
                headered.Header = null;
                break;
            case Av.ContentControl content:
                content.Content = null;
                break;
            case Av.Decorator decorator:
                decorator.Child = null;
                break;
            case Av.Panel panel:
                panel.Children.Remove(control);
                break;
        }
        return control;
    }
}
