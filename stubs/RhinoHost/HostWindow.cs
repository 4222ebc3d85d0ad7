// Part of the stand-in Rhino program: the main window with the active view, the command line and a docking area for panels.
using Avalonia.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;

namespace RhinoHost;

public sealed class HostWindow : Form
{
    private const string CommandPrompt = "Command:";
    // The view is the first cell of the window's table, inside this padding.
    private const int Margin = 4;
    private readonly Drawable _view = new();
    private readonly TextArea _history = new() { ReadOnly = true, Height = 90 };
    private readonly TextArea _commandBox = new() { Height = 28, Wrap = false };
    private readonly Label _prompt = new() { Text = CommandPrompt, VerticalAlignment = VerticalAlignment.Center };
    private readonly Label _dockCaption = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ImageView _dockIcon = new();
    private readonly Panel _dockContent = new();
    private readonly Panel _dock;
    private DispatcherFrame? _pointFrame;
    private System.Drawing.Point? _pickedPoint;
    private bool _submitting;

    public HostWindow()
    {
        Title = "RhinoHost";
        ClientSize = new Size(1400, 900);
        _dock = new Panel
        {
            Width = 480,
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { _dockIcon, _dockCaption } },
                    new StackLayoutItem(_dockContent, true)
                }
            }
        };
        Content = new TableLayout
        {
            Padding = new Padding(Margin),
            Spacing = new Size(4, 4),
            Rows =
            {
                new TableRow(new TableLayout(new TableRow(new TableCell(_view, true), new TableCell(_dock))) { Spacing = new Size(4, 0) }) { ScaleHeight = true },
                new TableRow(_history),
                new TableRow(new TableLayout(new TableRow(new TableCell(_prompt), new TableCell(_commandBox, true))) { Spacing = new Size(6, 0) })
            }
        };

        _view.Paint += OnViewPaint;
        _view.SizeChanged += (_, _) => ResizeViewports();
        // Picks are read on the window: while a button that started a pick holds the pointer, clicks reach only its ancestors.
        MouseDown += (_, e) => OnWindowMouseDown(new System.Drawing.Point((int)e.Location.X - Margin, (int)e.Location.Y - Margin));
        _commandBox.TextChanged += OnCommandTextChanged;
        _commandBox.KeyDown += (_, e) =>
        {
            if (e.Key == Keys.Escape) AnswerPoint(null);
        };

        RhinoApp.LineWritten += line => Application.Instance.AsyncInvoke(() => AppendHistory(line));
        RhinoApp.MessagePump = () =>
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
        };
        RhinoView.Redrawn += _ => Application.Instance.AsyncInvoke(_view.Invalidate);
        RhinoDoc.ActiveDocumentChanged += (_, _) => OnDocumentChanged();
        GetPoint.PointSource = WaitForPoint;
        Panels.Dock = Dock;
        RhinoEtoApp.MainWindow = this;
        ApplyTheme();
    }

    // Runs a typed command: the host's own, or a Rhino / plug-in command. While a point is
    // being picked, the line answers it instead ("x,y" in view pixels; anything else cancels).
    public void Execute(string line)
    {
        line = line.Trim();
        // A typed answer to a pick is taken as whole view pixels "x,y", whereas Rhino's point
        // prompts read typed text as model coordinates or command options.
        if (_pointFrame != null)
        {
            var parts = line.Split(',');
            AnswerPoint(parts.Length == 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y)
                ? new System.Drawing.Point(x, y)
                : null);
            return;
        }
        if (line.Length == 0) return;

        RhinoApp.WriteLine("Command: " + line);
        var space = line.IndexOf(' ');
        var name = (space < 0 ? line : line[..space]).TrimStart('_', '-', '!');
        var argument = space < 0 ? "" : line[(space + 1)..].Trim();
        // Lines not handled by the window go to RhinoApp.RunScript, so only the commands it knows
        // can run, unlike Rhino's command line, which runs any Rhino command.
        switch (name.ToLowerInvariant())
        {
            case "setactiveviewport":
                SetActiveViewport(argument);
                break;
            case "darkmode":
                HostUtils.RunningInDarkMode = Switch(argument, HostUtils.RunningInDarkMode);
                ApplyTheme();
                break;
            case "safeframe" when RhinoDoc.ActiveDoc is { } doc:
                var settings = doc.RenderSettings;
                settings.SafeFrame.Enabled = Switch(argument, settings.SafeFrame.Enabled);
                doc.RenderSettings = settings;
                break;
            case "open":
                RhinoDoc.OpenFile(argument.Trim('"'));
                break;
            case "exit":
                Close();
                break;
            default:
                RhinoApp.RunScript(line, echo: false);
                break;
        }
    }

    // "On" or "Off"; no argument toggles.
    private static bool Switch(string argument, bool current) =>
        argument.Length == 0 ? !current : argument.Equals("On", StringComparison.OrdinalIgnoreCase);

    private void SetActiveViewport(string name)
    {
        var views = RhinoDoc.ActiveDoc?.Views;
        var view = views?.FirstOrDefault(v => v.ActiveViewport.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (view == null)
        {
            RhinoApp.WriteLine($"No view named \"{name}\".");
            return;
        }
        views!.ActiveView = view;
        _view.Invalidate();
    }

    private void OnDocumentChanged()
    {
        Title = $"RhinoHost - {RhinoDoc.ActiveDoc?.Name ?? "Untitled"}";
        ResizeViewports();
        _view.Invalidate();
    }

    private void ResizeViewports()
    {
        if (_view.Width <= 0 || _view.Height <= 0) return;
        foreach (var view in RhinoDoc.ActiveDoc?.Views ?? Enumerable.Empty<RhinoView>())
            view.ActiveViewport.Size = new System.Drawing.Size(_view.Width, _view.Height);
    }

    // The active view as Rhino draws it, with its title in the corner.
    private void OnViewPaint(object? sender, PaintEventArgs e)
    {
        // Only the active view is drawn here, whereas Rhino's window can show several viewports
        // side by side.
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null || _view.Width <= 0 || _view.Height <= 0) return;
        var viewport = view.ActiveViewport;
        if (viewport.Size.Width != _view.Width || viewport.Size.Height != _view.Height) ResizeViewports();
        using var capture = view.CaptureToBitmap(viewport.Size);
        using var image = ToEto(capture);
        e.Graphics.DrawImage(image, 0, 0, image.Width, image.Height);
        using var font = new Font(FontFamilies.Sans, 9);
        e.Graphics.DrawText(font, Colors.Black, 8, 6, $"{viewport.Name} ({viewport.DisplayMode?.EnglishName})");
    }

    private static Bitmap ToEto(System.Drawing.Image image)
    {
        using var png = new MemoryStream();
        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        png.Position = 0;
        return new Bitmap(png);
    }

    // Enter in the command box ends a line; it runs once the text box has finished its own update.
    private void OnCommandTextChanged(object? sender, EventArgs e)
    {
        if (_submitting || !(_commandBox.Text ?? "").Contains('\n')) return;
        _submitting = true;
        Application.Instance.AsyncInvoke(() =>
        {
            var line = (_commandBox.Text ?? "").Split('\n')[0];
            _commandBox.Text = "";
            _submitting = false;
            Execute(line);
        });
    }

    private void AppendHistory(string line)
    {
        var lines = (_history.Text + line + "\n").Split('\n');
        _history.Text = string.Join('\n', lines.TakeLast(200));
        _history.CaretIndex = _history.Text.Length;
    }

    // GetPoint: runs the UI until the view is clicked, "x,y" is typed, or Esc / any other line cancels.
    private System.Drawing.Point? WaitForPoint(string prompt)
    {
        if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.Invoke(() => WaitForPoint(prompt));
        if (_pointFrame != null) return null;
        _pickedPoint = null;
        _prompt.Text = prompt + " (click the view, or type x,y; Esc cancels):";
        _pointFrame = new DispatcherFrame();
        Dispatcher.UIThread.PushFrame(_pointFrame);
        _pointFrame = null;
        _prompt.Text = CommandPrompt;
        return _pickedPoint;
    }

    private void OnWindowMouseDown(System.Drawing.Point point)
    {
        if (point.X >= 0 && point.Y >= 0 && point.X < _view.Width && point.Y < _view.Height) AnswerPoint(point);
    }

    private void AnswerPoint(System.Drawing.Point? point)
    {
        if (_pointFrame == null) return;
        _pickedPoint = point;
        _pointFrame.Continue = false;
    }

    private void Dock(string caption, System.Drawing.Icon? icon, Control panel)
    {
        _dockCaption.Text = caption;
        if (icon != null)
        {
            using var bitmap = icon.ToBitmap();
            _dockIcon.Image = ToEto(bitmap);
        }
        _dockContent.Content = panel;
    }

    private void ApplyTheme()
    {
        var dark = HostUtils.RunningInDarkMode;
        // The host's native controls follow its theme, as Rhino's do.
        Avalonia.Application.Current!.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        var background = dark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(236, 236, 236);
        var text = dark ? Colors.White : Colors.Black;
        BackgroundColor = background;
        _dock.BackgroundColor = background;
        foreach (var label in new[] { _prompt, _dockCaption }) label.TextColor = text;
        foreach (var box in new[] { _history, _commandBox })
        {
            box.BackgroundColor = dark ? Color.FromArgb(30, 30, 30) : Colors.White;
            box.TextColor = text;
        }
    }
}
