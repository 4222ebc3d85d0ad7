/*
 * Shows the saved presets of a PromptPresetListViewModel as rows, rebuilt from scratch whenever
 * its Presets collection changes, and turns row and footer clicks into view-model calls. The view
 * model answers through events: property changes fill the error label, AlreadyExistsRequested
 * shows a warning, and ApplyRequested closes the dialog with the preset content as its result. The
 * preset list is refreshed once the dialog is shown, and Close or Escape returns null. Dispose
 * unhooks all four handlers and disposes the view model, so the dialog owns it from construction
 * on.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// Saved prompt presets: one row per preset with apply, edit and delete, plus import of
/// .txt files. Applying a preset closes the dialog with its content as the result.
/// </summary>
public sealed class PromptListDialogView : Dialog<string>
{
    /// <summary>
    /// Owned by the dialog: it is disposed in Dispose, so a caller must not reuse it after the
    /// dialog is closed and disposed.
    /// </summary>
    private readonly PromptPresetListViewModel _viewModel;
    /// <summary>
    /// Holds one row per preset, or only the placeholder label when there are none; RebuildRows
    /// replaces its whole contents each time.
    /// </summary>
    private readonly StackLayout _rows;
    private readonly Label _errorLabel;

    public PromptListDialogView(PromptPresetListViewModel viewModel)
    {
        _viewModel = viewModel;
        Title = Localization.Get("PromptListTooltip");
        Resizable = true;
        Padding = new Padding(16);
        MinimumSize = new Size(520, 420);

        _rows = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Padding = new Padding(4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Mirrors the view model's ErrorMessage; a null message shows as empty text.
        _errorLabel = new Label { TextColor = Colors.Red, Wrap = WrapMode.Word };

        var importButton = new Button { Text = Localization.Get("ImportPromptPresets"), Height = 28 };
        importButton.Click += async (_, _) => await ImportAsync();
        var closeButton = new Button { Text = Localization.Get("Close"), Height = 28, Width = 100 };
        // A null result means nothing was applied; Escape gives the same result because this
        // button is also the AbortButton.
        closeButton.Click += (_, _) => Close(null);

        var layout = new DynamicLayout { Spacing = new Size(8, 8) };
        // ExpandContentHeight is false, so rows keep their own height and stack from the top
        // instead of stretching to fill the scroll area.
        layout.Add(new Scrollable
        {
            Content = _rows,
            Border = BorderType.Line,
            ExpandContentWidth = true,
            ExpandContentHeight = false
        }, true, true);
        layout.AddRow(_errorLabel);
        // The empty expanding item between the two buttons keeps Import at the left edge and Close
        // at the right.
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { importButton, new StackLayoutItem(null, expand: true), closeButton }
        });
        Content = layout;
        AbortButton = closeButton;

        // Every handler attached here is detached in Dispose; a handler added here without that
        // would keep firing on a disposed dialog.
        _viewModel.Presets.CollectionChanged += OnPresetsChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.AlreadyExistsRequested += OnAlreadyExistsRequested;
        _viewModel.ApplyRequested += OnApplyRequested;
        // Builds rows from whatever Presets already holds, which shows the placeholder when it is
        // empty; the refresh result arrives later through CollectionChanged.
        RebuildRows();
        Shown += (_, _) => _viewModel.RefreshCommand.Execute(null);
    }

    private void RebuildRows()
    {
        _rows.Items.Clear();
        foreach (var item in _viewModel.Presets)
            _rows.Items.Add(BuildRow(item));
        if (_viewModel.Presets.Count == 0)
            _rows.Items.Add(new Label { Text = Localization.Get("NoPromptPresets"), TextColor = Colors.Gray });
    }

    private Control BuildRow(PromptPresetItemViewModel item)
    {
        var applyButton = new Button { Text = Localization.Get("Apply"), Height = 28, Width = 70 };
        // ApplyCommand is run with a null parameter, so the row's preset reaches it through
        // SelectedPreset, which must be set first.
        applyButton.Click += (_, _) =>
        {
            _viewModel.SelectedPreset = item;
            _viewModel.ApplyCommand.Execute(null);
        };
        var editButton = RoundedButton.CreateIconButton("pencil", Localization.Get("EditPrompt"), 22, 22);
        editButton.Click += async (_, _) => await EditAsync(item);
        var deleteButton = RoundedButton.CreateIconButton("trash", Localization.Get("Delete"), 22, 22);
        deleteButton.Click += async (_, _) => await DeleteAsync(item);

        var text = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            Items =
            {
                new Label { Text = item.NameDisplay, Font = new Font(FontFamilies.Sans, 9, FontStyle.Bold) },
                new Label { Text = item.ContentPreview, TextColor = ThemePalette.SecondaryText(ThemeHelper.IsDarkMode) }
            }
        };
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(text, expand: true), applyButton, editButton, deleteButton }
        };
    }

    /// <summary>
    /// Edits in a fresh EditPromptViewModel seeded from the row, so the row's own values change
    /// only after UpdateAsync.
    /// </summary>
    private async Task EditAsync(PromptPresetItemViewModel item)
    {
        var editViewModel = new EditPromptViewModel();
        editViewModel.Initialize(item.Name, item.Content, isPreset: true);
        string name;
        string content;
        using (var dialog = new EditPromptDialogView(editViewModel))
        {
            // A cancelled edit dialog returns here without calling UpdateAsync.
            if (!dialog.ShowModal(this)) return;
            name = editViewModel.Name;
            content = editViewModel.Content;
        }
        // The values were copied out before the edit dialog was disposed, and the update runs only
        // after it is gone.
        await _viewModel.UpdateAsync(item, name, content);
    }

    private async Task DeleteAsync(PromptPresetItemViewModel item)
    {
        var answer = MessageBox.Show(this, Localization.Get("DeletePromptConfirm"), Localization.Get("Delete"),
            MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
        // Any answer other than Yes leaves the preset untouched.
        if (answer != DialogResult.Yes) return;
        // Same selection handoff as Apply: the delete command acts on SelectedPreset, not on a
        // parameter.
        _viewModel.SelectedPreset = item;
        await _viewModel.DeleteSelectedCommand.ExecuteAsync(null);
    }

    private async Task ImportAsync()
    {
        // Several files can be picked at once, and all chosen paths go to the view model in one
        // ImportAsync call.
        using var dialog = new OpenFileDialog { MultiSelect = true, CheckFileExists = true };
        dialog.Filters.Add(new FileFilter("Text", ".txt"));
        if (dialog.ShowDialog(this) != DialogResult.Ok) return;
        await _viewModel.ImportAsync(dialog.Filenames.ToList());
    }

    private void OnPresetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The rebuild is queued through UiDispatch with the IsDisposed check instead of running
        // inside the collection event.
        UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, RebuildRows);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, () =>
        {
            // Only ErrorMessage changes reach the UI; every other property change is ignored.
            if (e.PropertyName == nameof(PromptPresetListViewModel.ErrorMessage))
                _errorLabel.Text = _viewModel.ErrorMessage ?? "";
        });
    }

    private void OnAlreadyExistsRequested()
    {
        UiDispatch.AsyncInvokeIfAlive(() => IsDisposed,
            () => MessageBox.Show(this, Localization.Get("PromptAlreadyExists"), MessageBoxType.Warning));
    }

    /// <summary>
    /// Runs directly, without UiDispatch, and ends the modal with the preset content as the result.
    /// </summary>
    private void OnApplyRequested(string content) => Close(content);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.Presets.CollectionChanged -= OnPresetsChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.AlreadyExistsRequested -= OnAlreadyExistsRequested;
            _viewModel.ApplyRequested -= OnApplyRequested;
            // Detaching first means nothing the view model raises while it is being disposed
            // reaches this dialog.
            _viewModel.Dispose();
        }
        base.Dispose(disposing);
    }
}
