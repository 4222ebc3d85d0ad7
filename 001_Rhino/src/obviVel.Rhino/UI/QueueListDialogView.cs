/*
 * Shows a view model's queue items either as a checkbox grid or as scrollable thumbnail cards, and
 * lets the user select, edit pending items, delete them, or request generation for them. The
 * constructor subscribes to view-model, collection and per-item change events, builds the layout,
 * and starts a refresh whose results arrive through those events. Every handler hops onto the UI
 * thread with Application.Instance.Invoke, then re-syncs the buttons, the tri-state select-all
 * box, the grid rows and the image cards. Decoded thumbnails are shared by the grid and the cards
 * through a per-item cache. The dialog returns true only from the generate button, which first
 * stores the selected pending ids in RequestedBatchIds.
 */
using Eto.Drawing;
using Eto.Forms;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;

namespace obviVel.Rhino.UI;

public class QueueListDialogView : Dialog<bool>
{
    /// <summary>
    /// Number of cards per row in image mode, passed to QueueListImageGridLayout.BuildRows.
    /// </summary>
    private const int ImageGridColumns = 4;
    /// <summary>
    /// Card width also sizes the card's checkbox and the card stack, so the thumbnail and its label
    /// line up.
    /// </summary>
    private const int ImageCardWidth = 160;
    private const int ImageCardHeight = 120;

    private readonly QueueListViewModel _viewModel;
    private readonly GridView _grid;
    private readonly Panel _viewHost;
    private readonly Scrollable _imageGridScroll;
    private readonly DynamicLayout _imageGridLayout;
    private readonly CheckBox _selectAllBox;
    private readonly Controls.RoundedButton _btnListView;
    private readonly Controls.RoundedButton _btnImageView;
    private readonly Button _deleteBtn;
    private readonly Controls.RoundedButton _generateBtn;
    private readonly Button _closeBtn;
    private readonly Label _errorLabel;
    /// <summary>
    /// Decoded bitmaps keyed by item Id, so repeated grid binding calls and card rebuilds do not
    /// decode the same bytes again; an entry is removed and disposed when its item leaves the
    /// collection or its ThumbnailBytes change, and all remaining entries are disposed in Dispose.
    /// </summary>
    private readonly Dictionary<Guid, Bitmap> _thumbCache = new();
    /// <summary>
    /// Set while code writes the select-all checkbox, so OnSelectAllCheckedChanged ignores that
    /// change instead of treating it as a user click that selects or clears every item.
    /// </summary>
    private bool _syncingSelectAllBox;

    private static readonly Color GeneratePrimaryColor = Color.FromRgb(0x0078D4);

    private static readonly Color ViewModeActiveColor = Color.FromArgb(59, 130, 246, 255);

    /// <summary>
    /// Stays empty unless the generate button fills it from SelectedPendingIds just before
    /// Close(true).
    /// </summary>
    public IReadOnlyList<Guid> RequestedBatchIds { get; private set; } = Array.Empty<Guid>();

    public QueueListDialogView(QueueListViewModel viewModel)
    {
        _viewModel = viewModel;
        // These subscriptions are removed again in Dispose.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.Items.CollectionChanged += OnItemsCollectionChanged;

        Title = Localization.Get("QueueListTooltip");
        Resizable = true;
        Padding = new Padding(16);
        MinimumSize = new Size(900, 480);

        _grid = BuildGrid();
        _imageGridLayout = new DynamicLayout
        {
            Spacing = new Size(12, 12),
            Padding = new Padding(8)
        };
        _imageGridScroll = new Scrollable
        {
            Content = _imageGridLayout,
            Border = BorderType.None
        };
        _viewHost = new Panel { Content = _grid };

        // Starts checked, but SyncSelectAllCheckbox corrects it once item events arrive; an empty
        // list, for example, sets it to unchecked.
        _selectAllBox = new CheckBox { Text = "Select All", Checked = true };
        _selectAllBox.CheckedChanged += OnSelectAllCheckedChanged;

        _btnListView = Controls.RoundedButton.CreateIconButton("list-view", "List view", 32, 26, 6f);
        _btnImageView = Controls.RoundedButton.CreateIconButton("grid-view", "Image view", 32, 26, 6f);
        _btnListView.Click += (_, _) => _viewModel.ViewMode = QueueListViewMode.List;
        _btnImageView.Click += (_, _) => _viewModel.ViewMode = QueueListViewMode.Images;
        // Styles both buttons from the initial ViewMode, because OnViewModelPropertyChanged
        // restyles them only when ViewMode changes.
        UpdateViewModeButtons();

        _deleteBtn = new Button { Text = Localization.Get("Delete"), Height = 28, Width = 100 };
        _deleteBtn.Click += async (_, _) => await _viewModel.DeleteSelectedCommand.ExecuteAsync(null);

        _generateBtn = new Controls.RoundedButton
        {
            Icon = "plus",
            Text = BuildGenerateLabel(),
            Height = 28,
            Width = 220,
            BackgroundColor = GeneratePrimaryColor,
            TextColor = Colors.White,
            Radius = 6,
            IconSize = 12,
            IconTextGap = 6
        };
        _generateBtn.Click += (_, _) =>
        {
            // Repeats the enable conditions of UpdateButtons, so a click while busy or with no
            // pending item selected leaves the dialog open and RequestedBatchIds unchanged.
            if (_viewModel.IsBusy || !_viewModel.HasSelectedPending)
                return;
            RequestedBatchIds = _viewModel.SelectedPendingIds;
            Close(true);
        };

        _closeBtn = new Button { Text = Localization.Get("Close"), Height = 28, Width = 100 };
        _closeBtn.Click += (_, _) => Close(false);

        _errorLabel = new Label { TextColor = Colors.Red, Visible = false, Wrap = WrapMode.Word };

        var selectAllRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { _selectAllBox, new StackLayoutItem(null, true), _btnListView, _btnImageView }
        };

        var bottom = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { _deleteBtn, new StackLayoutItem(null, true), _generateBtn, _closeBtn }
        };

        var layout = new DynamicLayout { Spacing = new Size(5, 8) };
        layout.AddRow(selectAllRow);
        // The host fills the free space; changing its Content is how UpdateViewHost switches
        // between the grid and the image scroll view.
        layout.Add(_viewHost, xscale: true, yscale: true);
        layout.AddRow(_errorLabel);
        layout.AddRow(bottom);

        Content = layout;
        // Escape triggers the close button, which OnClosing still blocks while the view model is
        // busy.
        AbortButton = _closeBtn;

        Closing += OnClosing;
        UpdateButtons();
        // Fire-and-forget refresh; its results reach the view through the Items collection and
        // property change handlers.
        _ = _viewModel.RefreshCommand.ExecuteAsync(null);
    }

    private GridView BuildGrid()
    {
        var grid = new GridView
        {
            ShowHeader = true,
            AllowMultipleSelection = true,
            GridLines = GridLines.Horizontal,
            DataStore = _viewModel.Items
        };
        // Rows are tall enough to show the thumbnail column as a small image.
        grid.RowHeight = 64;

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "",
            DataCell = new CheckBoxCell
            {
                Binding = Binding.Delegate<QueueListItemViewModel, bool?>(
                    item => item.IsSelected,
                    (item, value) => item.IsSelected = value == true)
            },
            Editable = true,
            Width = 32,
            Resizable = false,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Image",
            DataCell = new ImageViewCell
            {
                Binding = Binding.Delegate<QueueListItemViewModel, Image>(GetThumbnail, (_, _) => { })
            },
            Width = 80,
            Editable = false,
            Resizable = false,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Name",
            DataCell = new TextBoxCell { Binding = Binding.Property<QueueListItemViewModel, string>(i => i.NameDisplay) },
            Editable = false,
            Width = 140,
            Resizable = true,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = Localization.Get("Prompt"),
            DataCell = new TextBoxCell { Binding = Binding.Property<QueueListItemViewModel, string>(i => i.PromptPreview) },
            Editable = false,
            Width = 260,
            Resizable = true,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = Localization.Get("Viewport"),
            DataCell = new TextBoxCell { Binding = Binding.Property<QueueListItemViewModel, string>(i => i.Viewport) },
            Editable = false,
            Width = 100,
            Resizable = true,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = Localization.Get("Quality"),
            DataCell = new TextBoxCell { Binding = Binding.Property<QueueListItemViewModel, string>(i => i.QualityDisplay) },
            Editable = false,
            Width = 80,
            Resizable = true,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = Localization.Get("Model"),
            DataCell = new TextBoxCell { Binding = Binding.Property<QueueListItemViewModel, string>(i => i.ModelDisplay) },
            Editable = false,
            Width = 140,
            Resizable = true,
            AutoSize = false
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Credits",
            DataCell = new TextBoxCell
            {
                Binding = Binding.Delegate<QueueListItemViewModel, string>(
                    i => i.CreditsEstimated.HasValue ? i.CreditsEstimated.Value.FormatCredits() : "",
                    (_, _) => { })
            },
            Editable = false,
            Width = 70,
            Resizable = true,
            AutoSize = false
        });

        grid.CellDoubleClick += OnCellDoubleClick;
        // Checkbox edits are reported through CellEdited so the select-all box and totals follow
        // them.
        grid.CellEdited += OnCellEdited;

        return grid;
    }

    private Bitmap? GetThumbnail(QueueListItemViewModel item)
    {
        // Items without thumbnail bytes get no image and no cache entry.
        if (item.ThumbnailBytes == null)
            return null;
        if (_thumbCache.TryGetValue(item.Id, out var bmp))
            return bmp;
        // Decoding failures return null without caching anything, so the decode is tried again on
        // the next call.
        try
        {
            using var ms = new MemoryStream(item.ThumbnailBytes);
            var bitmap = new Bitmap(ms);
            _thumbCache[item.Id] = bitmap;
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private void OpenThumbnailPreview(QueueListItemViewModel item)
    {
        var preview = item.TryBuildThumbnailPreview();
        if (preview == null)
            return;
        // Opens the preview only when the thumbnail bytes decode into a bitmap.
        if (GetThumbnail(item) == null)
            return;

        using var dialog = new ImagePreviewDialog(preview.ImageBytes, preview.Title);
        dialog.ShowModal(this);
    }

    private void OnCellDoubleClick(object? sender, GridCellMouseEventArgs e)
    {
        if (e.Item is not QueueListItemViewModel item)
            return;

        // Columns are identified by header text, so these comparisons must use the same literal or
        // localized strings as BuildGrid.
        var column = e.GridColumn?.HeaderText ?? "";

        if (column == "Image")
        {
            OpenThumbnailPreview(item);
            return;
        }

        // The image preview works for every item, but editing is limited to pending items.
        if (!item.IsPending)
            return;

        if (column == "Name")
        {
            var name = PromptInputDialog.Show(this, "Edit Name", "Name", item.Name ?? "");
            if (name == null) return;
            // The update is not awaited; the grid refreshes when the item raises property changes.
            _ = _viewModel.UpdateAsync(item, name: name);
        }
        else if (column == Localization.Get("Prompt"))
        {
            var prompt = PromptInputDialog.Show(this, "Edit Prompt", Localization.Get("Prompt"), item.UserPrompt);
            if (prompt == null) return;
            _ = _viewModel.UpdateAsync(item, prompt: prompt);
        }
        else if (column == Localization.Get("Quality"))
        {
            // Offered qualities depend on the item's current model, and each pairs a display label
            // with its value.
            var available = _viewModel.Catalog.GetAvailableQueueQualities(item.Model)
                .Select(q => (QueueQuality.ToDisplayLabel(q), q)).ToArray();
            var quality = ChoicePicker.PickWithLabels(this, "Quality", available, item.Quality);
            if (quality == null) return;
            _ = _viewModel.UpdateAsync(item, quality: quality);
        }
        else if (column == Localization.Get("Model"))
        {
            var available = _viewModel.Catalog.AvailableModels
                .Select(m => (m.DisplayName, m.Id)).ToArray();
            var selected = ChoicePicker.PickWithLabels(this, "Model", available, item.Model);
            if (selected == null) return;
            _ = _viewModel.UpdateAsync(item, model: selected);
        }
    }

    private void OnCellEdited(object? sender, GridViewCellEventArgs e)
    {
        // The check cell's binding has already written IsSelected, so this only tells the view
        // model and refreshes the select-all box and the rows.
        _viewModel.NotifySelectionChanged();
        SyncSelectAllCheckbox();
        ReloadGridRows();
    }

    private void OnSelectAllCheckedChanged(object? sender, EventArgs e)
    {
        if (_syncingSelectAllBox)
            return;

        // An indeterminate (null) state counts as false here, so it clears the selection.
        _viewModel.SelectAll(_selectAllBox.Checked == true);
        ReloadGridRows();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property changes may be raised off the UI thread by the async commands, so all control
        // updates are marshalled onto it.
        Application.Instance.Invoke(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(QueueListViewModel.HasSelectedPending):
                case nameof(QueueListViewModel.SelectedCreditsTotal):
                    UpdateButtons();
                    SyncSelectAllCheckbox();
                    ReloadGridRows();
                    // Cards are rebuilt only when visible; UpdateViewHost rebuilds them on a
                    // switch to image mode, so hidden cards never show stale data.
                    if (_viewModel.ViewMode == QueueListViewMode.Images)
                        RebuildImageGrid();
                    break;
                case nameof(QueueListViewModel.IsBusy):
                    UpdateButtons();
                    break;
                case nameof(QueueListViewModel.ErrorMessage):
                    _errorLabel.Text = _viewModel.ErrorMessage ?? "";
                    _errorLabel.Visible = !string.IsNullOrEmpty(_viewModel.ErrorMessage);
                    break;
                case nameof(QueueListViewModel.ViewMode):
                    UpdateViewModeButtons();
                    UpdateViewHost();
                    break;
            }
        });
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Application.Instance.Invoke(() =>
        {
            UpdateButtons();
            SyncSelectAllCheckbox();
            // Handlers are moved to the new items before the cards are rebuilt from the current
            // collection.
            AttachItemHandlers(e);
            RebuildImageGrid();
        });
    }

    private void AttachItemHandlers(NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (QueueListItemViewModel item in e.OldItems)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                // Removed items' bitmaps are disposed so the cache holds only items still in the
                // list.
                if (_thumbCache.Remove(item.Id, out var thumb))
                    thumb.Dispose();
            }
        }

        if (e.NewItems != null)
        {
            foreach (QueueListItemViewModel item in e.NewItems)
                item.PropertyChanged += OnItemPropertyChanged;
        }
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not QueueListItemViewModel item)
            return;
        // Only properties the item view model marks as visible in a row cause a reload.
        if (!QueueListItemViewModel.ShouldReloadGridRowForProperty(e.PropertyName))
            return;
        Application.Instance.Invoke(() =>
        {
            // New thumbnail bytes invalidate the cached bitmap, so the next GetThumbnail call
            // decodes the new bytes.
            if (e.PropertyName == nameof(QueueListItemViewModel.ThumbnailBytes) &&
                _thumbCache.Remove(item.Id, out var thumb))
            {
                thumb.Dispose();
            }
            ReloadGridRows();
            if (_viewModel.ViewMode == QueueListViewMode.Images)
                RebuildImageGrid();
        });
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Prevents closing during a busy operation, whether from the close button, Escape or the
        // window frame.
        if (_viewModel.IsBusy)
            e.Cancel = true;
    }

    private void UpdateButtons()
    {
        _deleteBtn.Enabled = _viewModel.HasSelectedPending && !_viewModel.IsBusy;
        _generateBtn.Enabled = _viewModel.HasSelectedPending && !_viewModel.IsBusy;
        _closeBtn.Enabled = !_viewModel.IsBusy;
        // The label is rebuilt on each call so it shows the current selected credit total.
        _generateBtn.Text = BuildGenerateLabel();
    }

    private void SyncSelectAllCheckbox()
    {
        // An empty list shows unchecked rather than checked.
        if (_viewModel.Items.Count == 0)
        {
            SetSelectAllChecked(false);
            return;
        }

        var allSelected = _viewModel.Items.All(i => i.IsSelected);
        var noneSelected = _viewModel.Items.All(i => !i.IsSelected);

        // Tri-state result: with three items and one selected, neither All test holds, so the box
        // becomes null (indeterminate).
        SetSelectAllChecked(allSelected ? true : (noneSelected ? false : null));
    }

    private void SetSelectAllChecked(bool? value)
    {
        // Returning early on an equal value avoids raising CheckedChanged needlessly.
        if (_selectAllBox.Checked == value)
            return;

        // The try/finally clears the guard even if a CheckedChanged handler throws, so later user
        // clicks still work.
        _syncingSelectAllBox = true;
        try
        {
            _selectAllBox.Checked = value;
        }
        finally
        {
            _syncingSelectAllBox = false;
        }
    }

    private void ReloadGridRows()
    {
        if (_viewModel.Items.Count == 0)
            return;
        // The range is inclusive, covering rows 0 to Count-1; the empty check above avoids the
        // range (0, -1).
        _grid.ReloadData(new Range<int>(0, _viewModel.Items.Count - 1));
    }

    private void UpdateViewModeButtons()
    {
        ApplyViewModeButtonStyle(_btnListView, _viewModel.ViewMode == QueueListViewMode.List);
        ApplyViewModeButtonStyle(_btnImageView, _viewModel.ViewMode == QueueListViewMode.Images);
    }

    private static void ApplyViewModeButtonStyle(Controls.RoundedButton button, bool isActive)
    {
        var isDarkTheme = ThemeHelper.IsDarkMode;
        // The inactive border color is chosen to stay visible on both dark and light themes.
        var borderColor = isDarkTheme
            ? new Color(0.34f, 0.34f, 0.34f, 1f)
            : new Color(0.78f, 0.78f, 0.78f, 1f);

        // Every style property is set on each call, so a button switching from active to inactive
        // loses all active colors.
        button.Enabled = true;
        button.Ghost = false;
        button.ShowBackground = true;
        button.ShowBorder = true;
        button.IsSelected = isActive;
        button.SelectedColor = ViewModeActiveColor;
        button.BackgroundColor = isActive ? ViewModeActiveColor : Colors.Transparent;
        button.BorderColor = isActive ? ViewModeActiveColor : borderColor;
        button.TextColor = isActive ? Colors.White : (isDarkTheme ? Colors.White : Colors.Black);
        // Forces the custom-drawn button to repaint with the new colors.
        button.Invalidate();
    }

    private void UpdateViewHost()
    {
        if (_viewModel.ViewMode == QueueListViewMode.List)
        {
            _viewHost.Content = _grid;
            return;
        }

        RebuildImageGrid();
        _viewHost.Content = _imageGridScroll;
    }

    private void RebuildImageGrid()
    {
        // Everything is rebuilt from scratch on each call, and Create must run after the rows are
        // added to lay them out.
        _imageGridLayout.Clear();

        foreach (var rowItems in QueueListImageGridLayout.BuildRows(_viewModel.Items, ImageGridColumns))
            _imageGridLayout.AddRow(BuildCardRow(rowItems));

        // A trailing empty row takes the leftover height, so the card rows stay packed at the top.
        _imageGridLayout.AddRow(null);
        _imageGridLayout.Create();
    }

    private Control BuildCardRow(IReadOnlyList<QueueListItemViewModel> items)
    {
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        foreach (var item in items)
            row.Items.Add(BuildCard(item));

        // A stretching spacer keeps a short last row, such as 2 of 4 cards, left-aligned.
        row.Items.Add(new StackLayoutItem(null, true));
        return row;
    }

    private Control BuildCard(QueueListItemViewModel item)
    {
        var imageView = new ImageView
        {
            Image = GetThumbnail(item),
            Size = new Size(ImageCardWidth, ImageCardHeight)
        };
        imageView.MouseDown += (_, e) =>
        {
            if (e.Buttons == MouseButtons.Primary)
                OpenThumbnailPreview(item);
        };

        var check = new CheckBox
        {
            Text = item.NameDisplay,
            Checked = item.IsSelected,
            Width = ImageCardWidth
        };
        // The card checkbox writes straight to the item, the same state the grid's check column
        // binds to.
        check.CheckedChanged += (_, _) => item.IsSelected = check.Checked == true;

        var card = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Width = ImageCardWidth,
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        card.Items.Add(imageView);
        card.Items.Add(check);
        return card;
    }

    private string BuildGenerateLabel()
    {
        // For example, a total of 12 credits yields the localized generate text followed by "(12
        // Credits)" in the format FormatCredits produces.
        var credits = _viewModel.SelectedCreditsTotal.FormatCredits();
        return Localization.Get("GenerateImage") + " (" + credits + " Credits)";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes from everything hooked in the constructor and AttachItemHandlers, then
            // disposes the cached bitmaps and the view model, which this dialog disposes as its
            // owner.
            Closing -= OnClosing;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Items.CollectionChanged -= OnItemsCollectionChanged;
            foreach (var item in _viewModel.Items)
                item.PropertyChanged -= OnItemPropertyChanged;
            foreach (var bmp in _thumbCache.Values)
                bmp.Dispose();
            _thumbCache.Clear();
            _viewModel.Dispose();
        }
        base.Dispose(disposing);
    }
}
