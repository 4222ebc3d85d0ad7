// Stand-in for Eto.Forms Application, UITimer, Clipboard, Screen and Cursors: the Avalonia dispatcher, timers, clipboard and screens.
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace Eto.Forms;

public class Application : Widget
{
    private readonly CancellationTokenSource _quit = new();

    // Sets up Avalonia (X11 or the platform's backend, Fluent theme) without a lifetime: Run drives the loop.
    public Application()
    {
        Instance = this;
        if (Avalonia.Application.Current == null)
        {
            CreateX11Atoms();
            AppBuilder.Configure<AvaloniaApp>().UsePlatformDetect().SetupWithoutStarting();
        }
    }

    public static Application? Instance { get; private set; }

    public bool IsUIThread => Dispatcher.UIThread.CheckAccess();

    public void Invoke(Action action) => Dispatcher.UIThread.Invoke(action);

    public T Invoke<T>(Func<T> func) => Dispatcher.UIThread.Invoke(func);

    public void AsyncInvoke(Action action) => Dispatcher.UIThread.Post(action);

    // Runs the main loop until Quit, or until the main form closes.
    public void Run(Form? mainForm = null)
    {
        if (mainForm != null)
        {
            mainForm.Closed += (_, _) => Quit();
            mainForm.Show();
        }
        Dispatcher.UIThread.MainLoop(_quit.Token);
    }

    public void Quit()
    {
        _quit.Cancel();
        Dispatcher.UIThread.Post(() => { });
    }

    // Avalonia only looks up the X atoms it uses (CLIPBOARD, WM_DELETE_WINDOW, ...), and a fresh X server such as
    // xvfb-run's has not made them yet: make them first, on a connection kept open so that the server keeps them.
    private static void CreateX11Atoms()
    {
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return;
        }
        var display = XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero)
        {
            return;
        }
        var atoms = typeof(X11PlatformOptions).Assembly.GetType("Avalonia.X11.X11Atoms");
        foreach (var field in atoms?.GetFields().Where(f => f.FieldType == typeof(IntPtr)) ?? [])
        {
            XInternAtom(display, field.Name, false);
        }
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

    private sealed class AvaloniaApp : Avalonia.Application
    {
        public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
    }
}

public class UITimer : Widget
{
    private readonly DispatcherTimer _timer = new();

    public UITimer()
    {
        _timer.Tick += (_, _) => Elapsed?.Invoke(this, EventArgs.Empty);
    }

    // Seconds, as in Eto.
    public double Interval { get; set; } = 1;

    public event EventHandler<EventArgs> Elapsed;

    public void Start()
    {
        _timer.Stop();
        _timer.Interval = TimeSpan.FromSeconds(Interval);
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    protected override void Dispose(bool disposing)
    {
        _timer.Stop();
        base.Dispose(disposing);
    }
}

public class Clipboard
{
    private string _text;
    private Drawing.Image _image;

    public static Clipboard Instance { get; } = new();

    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            _ = Native?.SetTextAsync(value);
        }
    }

    public Drawing.Image Image
    {
        get => _image;
        set
        {
            _image = value;
            var item = new DataTransferItem();
            item.SetBitmap(AvConvert.Bitmap(value)!);
            var data = new DataTransfer();
            data.Add(item);
            _ = Native?.SetDataAsync(data);
        }
    }

    // Avalonia reaches the clipboard through an open window.
    private static IClipboard? Native => Window.OpenWindows.Select(w => w.NativeWindow.Clipboard).FirstOrDefault(c => c != null);
}

public class Screen
{
    private Screen(float scale)
    {
        Scale = scale;
    }

    public static Screen PrimaryScreen =>
        new((float)(Window.OpenWindows.Select(w => w.NativeWindow.Screens.Primary?.Scaling).FirstOrDefault(s => s != null) ?? 1.0));

    public float Scale { get; }
}

public class Cursor
{
    private readonly StandardCursorType _type;
    private Avalonia.Input.Cursor? _native;

    internal Cursor(StandardCursorType type)
    {
        _type = type;
    }

    internal Avalonia.Input.Cursor Native => _native ??= new Avalonia.Input.Cursor(_type);
}

public static class Cursors
{
    public static Cursor Default { get; } = new(StandardCursorType.Arrow);
    public static Cursor Pointer { get; } = new(StandardCursorType.Hand);
    public static Cursor Crosshair { get; } = new(StandardCursorType.Cross);
}
