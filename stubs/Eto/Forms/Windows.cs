// Stand-in for Eto.Forms Window, Form, Dialog and Dialog<T>: Avalonia windows; ShowModal runs a nested dispatcher loop until the dialog closes.
using System.ComponentModel;
using Avalonia.Threading;
using Eto.Drawing;
using Av = Avalonia.Controls;

namespace Eto.Forms;

public abstract class Window : Panel
{
    internal static readonly List<Window> OpenWindows = [];

    // Eto windows size to their content until a size is given.
    internal Window()
        : base(new Av.Window { SizeToContent = Av.SizeToContent.WidthAndHeight })
    {
        // Keyboard input follows the newly shown window, also where no window manager activates it.
        NativeWindow.Opened += (_, _) =>
        {
            OpenWindows.Add(this);
            NativeWindow.Focus();
            RaiseShown();
        };
        NativeWindow.Closing += (_, e) => Closing?.Invoke(this, e);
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
        get => new(NativeWindow.Position.X, NativeWindow.Position.Y);
        set
        {
            NativeWindow.WindowStartupLocation = Av.WindowStartupLocation.Manual;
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

    // The visible Avalonia window this one is shown over, centred on it unless a location was set.
    internal Av.Window? ShownOwner(Window? owner)
    {
        var native = owner?.NativeWindow;
        if (native is not { IsVisible: true })
        {
            return null;
        }
        if (NativeWindow.WindowStartupLocation != Av.WindowStartupLocation.Manual)
        {
            NativeWindow.WindowStartupLocation = Av.WindowStartupLocation.CenterOwner;
        }
        return native;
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
        if (ShownOwner(Owner) is { } owner)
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
        if (ShownOwner(owner as Window ?? owner?.ParentWindow ?? Owner) is { } ownerWindow)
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
