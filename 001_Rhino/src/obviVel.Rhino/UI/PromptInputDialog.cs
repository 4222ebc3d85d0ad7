/*
 * Shows a modal, fixed-size prompt with one text box and returns what was typed: Add or Enter
 * return the box text, and Close or Escape return null.
 */
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI;

internal static class PromptInputDialog
{
    public static string? Show(Control owner, string title, string label, string? initialText)
    {
        using var dialog = new Dialog<string?>
        {
            Title = title,
            Resizable = false,
            Padding = new Padding(16),
            MinimumSize = new Size(360, 0)
        };

        // A null initial value shows as an empty box.
        var box = new TextBox { Text = initialText ?? "", Height = 24 };

        var addBtn = new Button { Text = Localization.Get("Add"), Height = 28, Width = 80 };
        var cancelBtn = new Button { Text = Localization.Get("Close"), Height = 28, Width = 80 };

        // The text is returned as typed, so callers must tell an empty string apart from null,
        // which means cancel.
        addBtn.Click += (_, _) => dialog.Close(box.Text);
        cancelBtn.Click += (_, _) => dialog.Close(null);

        var layout = new DynamicLayout { Spacing = new Size(5, 8) };
        layout.AddRow(new Label { Text = label });
        layout.AddRow(box);
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Items = { addBtn, cancelBtn }
        });

        dialog.Content = layout;
        // Enter triggers Add and Escape triggers Close.
        dialog.DefaultButton = addBtn;
        dialog.AbortButton = cancelBtn;

        return dialog.ShowModal(owner);
    }
}
