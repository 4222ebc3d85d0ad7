/*
 * Builds the collapsible Output panel for render quality, aspect ratio, safe frame, save folder
 * and file name, and keeps each control in two-way sync with view-model state. Control events
 * write user edits into MainPanelViewModel or its Output and Viewport sections. Three ViewBinder
 * instances carry model changes back into the controls. Each event handler returns early while its
 * binder is applying a change, so a value the binder writes into a control is not echoed back into
 * the model. The binders are created after the controls and wiring, and are disposed with the
 * panel.
 */
using Eto.Drawing;
using Eto.Forms;
using obviVel.Core;
using obviVel.Core.Models;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using System;
using System.Linq;

namespace obviVel.Rhino.UI.Sections;

/// <summary>
/// Expander for export settings — quality, aspect ratio, safe frame, save folder and file name.
/// </summary>
internal sealed class OutputExpanderControl : Panel
{
    /// <summary>
    /// The Output and Viewport sections are read once from the main view model and cached here.
    /// </summary>
    private readonly MainPanelViewModel _viewModel;
    private readonly OutputSectionViewModel _output;
    private readonly ViewportSectionViewModel _viewport;
    /// <summary>
    /// There is one binder per source object, and each handler checks the IsApplying flag of the
    /// binder that owns its property.
    /// </summary>
    private readonly ViewBinder _mainBinder;
    private readonly ViewBinder _outputBinder;
    private readonly ViewBinder _viewportBinder;

    private readonly DropDown _qualityDropDown;
    private readonly DropDown _aspectRatioDropDown;
    private readonly CustomToggle _safeFrameToggle;
    private readonly Label _saveFolderLabel;
    private readonly TextBox _fileNameTextBox;
    private readonly RoundedButton _folderBtn;
    private readonly RoundedButton _openBtn;

    public OutputExpanderControl(MainPanelViewModel viewModel, Font subHeaderFont)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(subHeaderFont);

        _viewModel = viewModel;
        _output = viewModel.Output;
        _viewport = viewModel.Viewport;
        _qualityDropDown = new DropDown();
        // This runs before _mainBinder exists and before events are wired, so filling the list and
        // picking the index cannot write back into the view model.
        ApplyAvailableQualities();
        // The item order is cast directly to and from the AspectRatio enum, so index 1 ("16:9")
        // means (AspectRatio)1 and the list must follow the enum order.
        _aspectRatioDropDown = new DropDown
        {
            DataStore = new[]
            {
                "1:1",
                "16:9",
                "9:16",
                "4:3",
                "3:4"
            },
            SelectedIndex = (int)_output.SelectedAspectRatio
        };
        _safeFrameToggle = new CustomToggle(_viewport.UseSafeFrame);
        _saveFolderLabel = new Label
        {
            Text = _output.SaveFolder,
            Wrap = WrapMode.Character,
            TextColor = ThemePalette.SecondaryText(ThemeHelper.IsDarkMode),
            Font = new Font(SystemFont.Default, 7)
        };
        // With no active document the name falls back to "Untitled", and "house.3dm" becomes
        // "house". The suffix check is case-sensitive, so "House.3DM" keeps its extension.
        var rhinoDoc = global::Rhino.RhinoDoc.ActiveDoc;
        var fileName = rhinoDoc?.Name ?? "Untitled";
        if (fileName.EndsWith(".3dm"))
            fileName = fileName[..^4]; // Remove ".3dm" extension
        // The name shown is the one the render uses.
        if (string.IsNullOrEmpty(_output.FileName))
            _output.FileName = fileName;
        _fileNameTextBox = new TextBox
        {
            Width = 0,
            Text = _output.FileName
        };

        var layout = new DynamicLayout
        {
            Spacing = new Size(2, 2),
            Padding = new Padding(2)
        };

        // Quality
        var qualityRow = new DynamicLayout { Spacing = new Size(5, 0) };
        qualityRow.BeginHorizontal();
        qualityRow.Add(new Label
        {
            Text = Localization.Get("Quality") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        qualityRow.Add(_qualityDropDown, true);
        qualityRow.EndHorizontal();
        layout.AddRow(qualityRow);

        // Aspect Ratio
        var aspectRatioRow = new DynamicLayout { Spacing = new Size(5, 0) };
        aspectRatioRow.BeginHorizontal();
        aspectRatioRow.Add(new Label
        {
            Text = Localization.Get("AspectRatio") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        aspectRatioRow.Add(_aspectRatioDropDown, true);
        aspectRatioRow.EndHorizontal();
        layout.AddRow(aspectRatioRow);

        // Safe Frame
        var safeFrameRow = new DynamicLayout { Spacing = new Size(5, 0) };
        safeFrameRow.BeginHorizontal();
        safeFrameRow.Add(new Label
        {
            Text = Localization.Get("SafeFrame") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        safeFrameRow.Add(_safeFrameToggle);
        // A null, scaled cell fills the rest of the row so the toggle stays left-aligned.
        safeFrameRow.Add(null, true);
        safeFrameRow.EndHorizontal();
        layout.AddRow(safeFrameRow);

        // Save folder
        _folderBtn = new RoundedButton
        {
            Bold = false,
            Text = Localization.Get("ChangeFolder"),
            Width = 90,
            Height = 25,
            Radius = 6f
        };
        _folderBtn.Click += OnChangeFolderClicked;
        _openBtn = new RoundedButton
        {
            Bold = false,
            Text = Localization.Get("OpenFolder"),
            Width = 80,
            Height = 25,
            Radius = 6f
        };
        _openBtn.Click += OnOpenFolderClicked;

        var saveFolderRow = new DynamicLayout { Spacing = new Size(5, 0) };
        saveFolderRow.BeginHorizontal();
        saveFolderRow.Add(new Label
        {
            Text = Localization.Get("SaveFolder"),
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The scaled spacer pushes both buttons to the right edge of the row.
        saveFolderRow.Add(null, true);
        saveFolderRow.Add(_openBtn);
        saveFolderRow.Add(_folderBtn);
        saveFolderRow.EndHorizontal();
        layout.AddRow(saveFolderRow);
        layout.AddRow(_saveFolderLabel);

        // File Name
        var fileNameRow = new DynamicLayout { Spacing = new Size(5, 0) };
        fileNameRow.BeginHorizontal();
        fileNameRow.Add(new Label
        {
            Text = Localization.Get("FileName"),
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        fileNameRow.Add(_fileNameTextBox, true);
        fileNameRow.EndHorizontal();
        layout.AddRow(fileNameRow);

        Content = new Expander
        {
            Header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(2),
                Items =
                {
                    new Label
                    {
                        Text = Localization.Get("Output"),
                        Font = subHeaderFont,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            },
            Content = layout,
            Expanded = true
        };

        // Events are wired only after every control holds its initial value, so construction does
        // not fire handlers that write into the models.
        WireControlEvents();

        // A change to the label list rebuilds the dropdown items and then reselects the current
        // quality.
        _mainBinder = new ViewBinder(_viewModel);
        _mainBinder
            .Bind(() => _viewModel.SelectedQuality, _ => UpdateQualitySelectedIndex())
            .Bind(() => _viewModel.AvailableQualityLabels, _ => ApplyAvailableQualities());
        _outputBinder = new ViewBinder(_output);
        _outputBinder
            .Bind(() => _output.SaveFolder, v => _saveFolderLabel.Text = v)
            .Bind(() => _output.FileName, v => { if (_fileNameTextBox.Text != v) _fileNameTextBox.Text = v; })
            .Bind(() => _output.SelectedAspectRatio, v => _aspectRatioDropDown.SelectedIndex = (int)v);
        _viewportBinder = new ViewBinder(_viewport);
        _viewportBinder
            .Bind(() => _viewport.UseSafeFrame, v => _safeFrameToggle.Checked = v);

        // The constructor applies the current theme once; later theme changes must call ApplyTheme
        // again.
        ApplyTheme(ThemeHelper.IsDarkMode);
    }

    /// <summary>
    /// Updates all stateful sub-controls to match the supplied theme palette.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.PanelBackground(dark);
        _saveFolderLabel.TextColor = ThemePalette.SecondaryText(dark);
        _fileNameTextBox.BackgroundColor = ThemePalette.InputBackground(dark);
        _fileNameTextBox.TextColor = ThemePalette.PrimaryText(dark);

        ApplyButtonTheme(_folderBtn, dark);
        ApplyButtonTheme(_openBtn, dark);

        // The toggle and the visual tree are invalidated so custom-drawn controls repaint with the
        // new palette.
        _safeFrameToggle.Invalidate();
        ThemeHelper.InvalidateVisualTree(Content);
    }

    private static void ApplyButtonTheme(RoundedButton button, bool dark)
    {
        button.BackgroundColor = ThemePalette.ButtonBackground(dark);
        button.BorderColor = ThemePalette.ButtonBorder(dark);
        button.TextColor = ThemePalette.PrimaryText(dark);
        button.Invalidate();
    }

    /// <summary>
    /// Subscribes to control value-changed events and pushes values into the bound shell state.
    /// </summary>
    private void WireControlEvents()
    {
        // Quality dropdown – index-based then map to enum value
        _qualityDropDown.SelectedIndexChanged += (_, _) =>
        {
            // Index changes made by UpdateQualitySelectedIndex during a binder update are ignored
            // here.
            if (_mainBinder.IsApplying) return;
            var idx = _qualityDropDown.SelectedIndex;
            // An index of -1 (no selection) or one past the quality list is ignored and leaves
            // SelectedQuality unchanged.
            if (idx >= 0 && idx < _viewModel.AvailableQualities.Count)
                _viewModel.SelectedQuality = _viewModel.AvailableQualities[idx];
        };

        _aspectRatioDropDown.SelectedIndexChanged += (_, _) =>
        {
            if (_outputBinder.IsApplying) return;
            // A cleared selection (-1) is skipped rather than cast into the enum.
            if (_aspectRatioDropDown.SelectedIndex >= 0)
                _output.SelectedAspectRatio = (AspectRatio)_aspectRatioDropDown.SelectedIndex;
        };

        _safeFrameToggle.CheckedChanged += (_, _) =>
        {
            // This skip covers binder updates only; every user click on the toggle is written to
            // the viewport model.
            if (_viewportBinder.IsApplying) return;
            _viewport.UseSafeFrame = _safeFrameToggle.Checked;
        };

        _fileNameTextBox.TextChanged += (_, _) =>
        {
            if (_outputBinder.IsApplying) return;
            // The model receives every keystroke, including an empty string when the box is
            // cleared.
            _output.FileName = _fileNameTextBox.Text;
        };
    }

    private void ApplyAvailableQualities()
    {
        // Labels are copied into a list, and position i in it is taken to match
        // AvailableQualities[i], which the index-based handlers depend on.
        _qualityDropDown.DataStore = _viewModel.AvailableQualityLabels.ToList();
        UpdateQualitySelectedIndex();
    }

    private void UpdateQualitySelectedIndex()
    {
        // If SelectedQuality is not in the list, no index is set and the dropdown keeps whatever
        // selection it had.
        for (var i = 0; i < _viewModel.AvailableQualities.Count; i++)
        {
            if (_viewModel.AvailableQualities[i] == _viewModel.SelectedQuality)
            {
                _qualityDropDown.SelectedIndex = i;
                break;
            }
        }
    }

    private void OnChangeFolderClicked(object? sender, EventArgs e)
    {
        // The dialog opens at the current folder and is disposed after use. Cancelling leaves
        // SaveFolder unchanged.
        using var dialog = new SelectFolderDialog { Directory = _output.SaveFolder };
        if (dialog.ShowDialog(this) == DialogResult.Ok)
            _output.SaveFolder = dialog.Directory;
    }

    private void OnOpenFolderClicked(object? sender, EventArgs e)
    {
        try
        {
            var folder = _output.SaveFolder;
            // A blank or whitespace folder does nothing. CreateDirectory makes a missing folder so
            // the shell open has a target, and it has no effect on one that already exists.
            if (string.IsNullOrWhiteSpace(folder)) return;
            System.IO.Directory.CreateDirectory(folder);
            // With UseShellExecute set, the folder path is handed to the operating system shell,
            // which opens it in the file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, from folder creation or process start, is shown to the user with its
            // message instead of propagating.
            MessageBox.Show(string.Format(Localization.Get("FolderOpenError"), ex.Message), MessageBoxType.Information);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Binders are released only on the explicit dispose path, which stops further model
        // updates from reaching these controls.
        if (disposing)
        {
            _mainBinder.Dispose();
            _outputBinder.Dispose();
            _viewportBinder.Dispose();
        }

        base.Dispose(disposing);
    }
}
