// Stand-in for Eto.Forms Window, Form, Dialog and Dialog<T>: Avalonia windows; ShowModal runs a nested dispatcher loop until the dialog closes.
using System.ComponentModel;
using Avalonia.Threading;
using Eto.Drawing;
using Av = Avalonia.Controls;

namespace Eto.Forms;

public abstract class Window : Panel
{
    internal static readonly List<Window> OpenWindows = [];
    private Av.Window? _centreOn;
    private bool _locationSet;
    private Point _lastLocation;

    // Eto windows size to their content until a size is given.
    internal Window()
        : base(new Av.Window { SizeToContent = Av.SizeToContent.WidthAndHeight })
    {
        // Once shown: centred on its owner, keyboard focus on its first control (also where no window manager activates it).
        NativeWindow.Opened += (_, _) =>
        {
            OpenWindows.Add(this);
            CentreOnOwner();
            Avalonia.Input.KeyboardNavigationHandler.GetNext(NativeWindow, Avalonia.Input.NavigationDirection.Next)?.Focus();
        };
        NativeWindow.Closing += (_, e) => Closing?.Invoke(this, e);
        // Eto still reports where a closed window was (Avalonia forgets it on close).
        NativeWindow.PositionChanged += (_, e) => _lastLocation = new(e.Point.X, e.Point.Y);
        NativeWindow.Closed += (_, _) =>
        {
            OpenWindows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
        };
    }

    internal Av.Window NativeWindow => (Av.Window)Native;

    public string Title
    {
        get => NativeWindow.Title ?? "";
        set => NativeWindow.Title = value;
    }

    public bool Resizable
    {
        get => NativeWindow.CanResize;
        set => NativeWindow.CanResize = value;
    }

    public bool Maximizable
    {
        get => NativeWindow.CanMaximize;
        set => NativeWindow.CanMaximize = value;
    }

    public bool Minimizable
    {
        get => NativeWindow.CanMinimize;
        set => NativeWindow.CanMinimize = value;
    }

    public bool ShowInTaskbar
    {
        get => NativeWindow.ShowInTaskbar;
        set => NativeWindow.ShowInTaskbar = value;
    }

    public Window? Owner { get; set; }

    public Point Location
    {
        get => OpenWindows.Contains(this) ? new(NativeWindow.Position.X, NativeWindow.Position.Y) : _lastLocation;
        set
        {
            _locationSet = true;
            _lastLocation = value;
            NativeWindow.Position = new Avalonia.PixelPoint(value.X, value.Y);
        }
    }

    public Rectangle Bounds => new(Location.X, Location.Y, Width, Height);

    public WindowState WindowState => NativeWindow.WindowState switch
    {
        Av.WindowState.Maximized or Av.WindowState.FullScreen => WindowState.Maximized,
        Av.WindowState.Minimized => WindowState.Minimized,
        _ => WindowState.Normal,
    };

    public event EventHandler<CancelEventArgs> Closing;
    public event EventHandler<EventArgs> Closed;

    // Raises Closing (which may cancel), then Closed.
    public virtual void Close() => NativeWindow.Close();

    internal override void SetNativeContent(Av.Control? child) => NativeWindow.Content = child;

    // Readies the window to show; returns the visible Avalonia window it is shown over (and centred on, unless a location was set).
    internal Av.Window? PrepareShow(Window? owner)
    {
        KeepMinimumSize();
        _centreOn = owner?.NativeWindow is { IsVisible: true } native ? native : null;
        return _centreOn;
    }

    // A window sized to its content is still at least MinimumSize (Avalonia keeps that only for resizable windows).
    private void KeepMinimumSize()
    {
        if (NativeWindow.SizeToContent == Av.SizeToContent.Manual || (MinimumSize.Width <= 0 && MinimumSize.Height <= 0))
        {
            return;
        }
        NativeWindow.Measure(Avalonia.Size.Infinity);
        var content = NativeWindow.DesiredSize;
        if (content.Width < MinimumSize.Width || content.Height < MinimumSize.Height)
        {
            SetNativeSize((int)Math.Ceiling(Math.Max(content.Width, MinimumSize.Width)), (int)Math.Ceiling(Math.Max(content.Height, MinimumSize.Height)));
        }
    }

    private void CentreOnOwner()
    {
        if (_centreOn == null || _locationSet)
        {
            return;
        }
        var width = double.IsNaN(NativeWindow.Width) ? NativeWindow.ClientSize.Width : NativeWindow.Width;
        var height = double.IsNaN(NativeWindow.Height) ? NativeWindow.ClientSize.Height : NativeWindow.Height;
        NativeWindow.Position = new Avalonia.PixelPoint(
            _centreOn.Position.X + (int)(_centreOn.ClientSize.Width - width) / 2,
            _centreOn.Position.Y + (int)(_centreOn.ClientSize.Height - height) / 2);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && OpenWindows.Contains(this))
        {
            NativeWindow.Close();
        }
        base.Dispose(disposing);
    }
}

public class Form : Window
{
    public void Show()
    {
        if (PrepareShow(Owner) is { } owner)
        {
            NativeWindow.Show(owner);
        }
        else
        {
            NativeWindow.Show();
        }
    }
}

public class Dialog : Window
{
    private Button? _defaultButton;
    private Button? _abortButton;

    public Dialog()
    {
        Resizable = false;
        // Escape closes a dialog that has no abort button, as the title bar's close button would: there is none without a window manager.
        NativeWindow.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape && _abortButton == null && OpenWindows.Contains(this)) Close();
        };
    }

    // Enter clicks the default button, Escape the abort button.
    public Button? DefaultButton
    {
        get => _defaultButton;
        set
        {
            _defaultButton = value;
            if (value?.Native is Av.Button button)
            {
                button.IsDefault = true;
            }
        }
    }

    public Button? AbortButton
    {
        get => _abortButton;
        set
        {
            _abortButton = value;
            if (value?.Native is Av.Button button)
            {
                button.IsCancel = true;
            }
        }
    }

    public void ShowModal(Control owner) => RunModal(owner);

    internal void RunModal(Control? owner)
    {
        var frame = new DispatcherFrame();
        EventHandler closed = (_, _) => frame.Continue = false;
        NativeWindow.Closed += closed;
        if (PrepareShow(owner as Window ?? owner?.ParentWindow ?? Owner) is { } ownerWindow)
        {
            _ = NativeWindow.ShowDialog(ownerWindow);
        }
        else
        {
            NativeWindow.Show();
        }
        Dispatcher.UIThread.PushFrame(frame);
        NativeWindow.Closed -= closed;
    }
}

public class Dialog<T> : Dialog
{
    private T _result;

    // The value given to Close(T), else default(T).
    public new T ShowModal(Control owner)
    {
        _result = default;
        RunModal(owner);
        return _result;
    }

    public void Close(T result)
    {
        _result = result;
        Close();
    }
}
