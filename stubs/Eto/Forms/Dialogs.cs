// Stand-in for Eto.Forms MessageBox and the common dialogs (open/save file, folder, colour): small modal windows with a text box for the path or colour.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public static class MessageBox
{
    public static DialogResult Show(string text, MessageBoxType type = MessageBoxType.Information) =>
        Show(null, text, type);

    public static DialogResult Show(Control parent, string text, MessageBoxType type = MessageBoxType.Information) =>
        Show(parent, text, null, MessageBoxButtons.OK, type);

    // Closing the window without a button answers No (or Ok when that is the only button).
    public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons,
        MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
    {
        using var dialog = new Dialog<DialogResult> { Title = caption ?? type.ToString(), Padding = 16 };
        // Any choice other than YesNo gives a single OK button. Eto also offers OKCancel and
        // YesNoCancel, which this stub does not show.
        var answers = buttons == MessageBoxButtons.YesNo
            ? new[] { ("Yes", DialogResult.Yes), ("No", DialogResult.No) }
            : new[] { ("OK", DialogResult.Ok) };
        var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { new StackLayoutItem(null, true) } };
        foreach (var (label, answer) in answers)
        {
            var button = new Button { Text = label, Width = 80 };
            button.Click += (_, _) => dialog.Close(answer);
            row.Items.Add(button);
        }
        var message = new Label { Text = text };
        message.Native.MaxWidth = 420;
        dialog.Content = new StackLayout
        {
            Spacing = 16,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { message, row },
        };
        dialog.DefaultButton = (Button)row.Items[1].Control;
        dialog.AbortButton = (Button)row.Items[^1].Control;
        var result = dialog.ShowModal(parent);
        return result != DialogResult.None ? result : answers[^1].Item2;
    }
}

public abstract class CommonDialog : Widget
{
    // A modal window with a text box; OK is accepted only when Accept finds nothing wrong with the text.
    public DialogResult ShowDialog(Control parent)
    {
        using var dialog = new Dialog<bool> { Title = Title, Padding = 12, MinimumSize = new Size(480, 0) };
        var box = new TextBox { Text = InitialText };
        var problem = new Label { TextColor = Colors.Red };
        var ok = new Button { Text = "OK", Width = 80 };
        var cancel = new Button { Text = "Cancel", Width = 80 };
        ok.Click += (_, _) =>
        {
            problem.Text = Accept(box.Text.Trim()) ?? "";
            if (problem.Text.Length == 0)
            {
                dialog.Close(true);
            }
        };
        cancel.Click += (_, _) => dialog.Close(false);
        var layout = new StackLayout
        {
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { new Label { Text = Prompt }, box },
        };
        if (Preview(box) is { } preview)
        {
            layout.Items.Add(preview);
        }
        layout.Items.Add(problem);
        layout.Items.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { new StackLayoutItem(null, true), ok, cancel },
        });
        dialog.Content = layout;
        dialog.DefaultButton = ok;
        dialog.AbortButton = cancel;
        return dialog.ShowModal(parent) ? DialogResult.Ok : DialogResult.Cancel;
    }

    internal abstract string Title { get; }

    internal abstract string Prompt { get; }

    internal abstract string InitialText { get; }

    // Takes the entered text; returns what is wrong with it, or null.
    internal abstract string? Accept(string text);

    internal virtual Control? Preview(TextBox box) => null;
}

public abstract class FileDialog : CommonDialog
{
    public Collection<FileFilter> Filters { get; } = new();

    public string FileName { get; set; }

    public bool CheckFileExists { get; set; }

    internal override string Prompt => Filters.Count == 0
        ? "File path:"
        : $"File path ({string.Join("; ", Filters.Select(f => $"{f.Name}: {string.Join(" ", f.Extensions)}"))}):";

    internal override string InitialText => FileName ?? "";
}

public class OpenFileDialog : FileDialog
{
    private string[] _filenames = [];

    public bool MultiSelect { get; set; }

    public IEnumerable<string> Filenames => _filenames;

    internal override string Title => "Open";

    internal override string Prompt => MultiSelect ? base.Prompt + " several paths separated by ;" : base.Prompt;

    internal override string? Accept(string text)
    {
        var paths = (MultiSelect ? text.Split(';') : [text])
            .Select(p => p.Trim()).Where(p => p.Length > 0).Select(Path.GetFullPath).ToArray();
        if (paths.Length == 0)
        {
            return "Enter a file path.";
        }
        if (CheckFileExists && paths.FirstOrDefault(p => !File.Exists(p)) is { } missing)
        {
            return $"File not found: {missing}";
        }
        _filenames = paths;
        FileName = paths[0];
        return null;
    }
}

public class SaveFileDialog : FileDialog
{
    internal override string Title => "Save";

    // A name without an extension gets the first filter's.
    internal override string? Accept(string text)
    {
        if (text.Length == 0)
        {
            return "Enter a file name.";
        }
        var extension = Filters.FirstOrDefault()?.Extensions.FirstOrDefault();
        FileName = Path.GetFullPath(Path.HasExtension(text) || extension == null ? text : text + extension);
        return null;
    }
}

public class SelectFolderDialog : CommonDialog
{
    public string Directory { get; set; }

    internal override string Title => "Select Folder";

    internal override string Prompt => "Folder path:";

    internal override string InitialText => Directory ?? "";

    internal override string? Accept(string text)
    {
        if (!System.IO.Directory.Exists(text))
        {
            return $"Folder not found: {text}";
        }
        Directory = Path.GetFullPath(text);
        return null;
    }
}

public class ColorDialog : CommonDialog
{
    public Color Color { get; set; } = Colors.White;

    internal override string Title => "Colour";

    internal override string Prompt => "Colour (#RRGGBB):";

    internal override string InitialText => Color.ToHex(false);

    internal override string? Accept(string text)
    {
        if (text.Length == 0 || !Color.TryParse(text, out var color))
        {
            return "Enter a colour as #RRGGBB.";
        }
        Color = color;
        return null;
    }

    // A swatch that follows the typed colour.
    internal override Control? Preview(TextBox box)
    {
        var swatch = new Panel { Height = 28, BackgroundColor = Color };
        box.TextChanged += (_, _) =>
        {
            if (Color.TryParse(box.Text.Trim(), out var color))
            {
                swatch.BackgroundColor = color;
            }
        };
        return swatch;
    }
}

public class FileFilter
{
    public FileFilter(string name, params string[] extensions)
    {
        Name = name;
        Extensions = extensions;
    }

    internal string Name { get; }

    internal string[] Extensions { get; }
}
