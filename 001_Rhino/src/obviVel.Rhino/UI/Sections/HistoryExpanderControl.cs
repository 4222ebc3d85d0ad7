/*
 * Shows the view model's History collection inside an expander, as either a ListBox of file names
 * or a gallery, chosen by HistoryViewMode (0 gives the list, any other value the gallery). Two
 * header buttons set the mode, and a binder reacts by swapping the container content, updating the
 * button highlights and rebuilding both views. Collection changes are marshalled to the UI thread
 * and trigger the same Refresh. Both views open entries through OpenResultDialog and share menu
 * actions from CreateContextMenuShell; the list resolves its entry from the selected index when a
 * menu item is clicked.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using obviVel.Core.Models;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.UI.Sections;

/// <summary>Recent renders list/grid with list vs gallery view toggle.</summary>
internal sealed class HistoryExpanderControl : Panel
{
    private readonly IServiceProvider _services;
    private readonly MainPanelViewModel _viewModel;
    private readonly ViewBinder _binder;

    private readonly ListBox _historyListBox;
    private readonly HistoryGalleryControl _historyGallery;
    private readonly Panel _historyContainer;
    private readonly RoundedButton _btnListView;
    private readonly RoundedButton _btnGridView;

    /// <summary>
    /// Set only while a result dialog is being created and shown, so a nested open request during
    /// that call returns without doing anything.
    /// </summary>
    private bool _isOpeningHistory;

    public HistoryExpanderControl(
        IServiceProvider services,
        MainPanelViewModel viewModel,
        Font subHeaderFont
    )
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(subHeaderFont);

        _services = services;
        _viewModel = viewModel;

        // Both views are kept alive and refreshed together; only one sits in the container at a
        // time.
        _historyListBox = new ListBox { Height = 130, Width = 0 };
        // The gallery receives a getter rather than the collection itself, so each rebuild reads
        // the current History, plus callbacks for opening an entry and building its menu.
        _historyGallery = new HistoryGalleryControl(
            () => _viewModel.History,
            OpenResultDialog,
            BuildHistoryContextMenu
        );
        _historyContainer = new Panel { Height = 130 };

        // Mode 0 picks the list; any other value, for example 1 or 2, picks the gallery.
        _historyContainer.Content =
            _viewModel.HistoryViewMode == 0 ? _historyListBox : _historyGallery.ScrollableView;

        _btnListView = RoundedButton.CreateIconButton(
            "list-view",
            "List View",
            diameter: 28
        );
        _btnGridView = RoundedButton.CreateIconButton(
            "grid-view",
            "Grid View",
            diameter: 28
        );

        _btnListView.IsSelected = _viewModel.HistoryViewMode == 0;
        _btnGridView.IsSelected = _viewModel.HistoryViewMode == 1;

        var inner = new DynamicLayout
        {
            Spacing = new Size(2, 2),
            Padding = new Padding(2, 2)
        };
        inner.AddRow(_historyContainer);

        var historyHeader = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Items =
            {
                new StackLayoutItem(
                    new Label
                    {
                        Text = Localization.Get("History"),
                        Font = subHeaderFont,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                ),
                new StackLayoutItem(null, true),
                _btnListView,
                _btnGridView
            }
        };

        // The view buttons sit inside the Expander header, and marking their mouse events handled
        // keeps the presses from propagating to that header.
        _btnListView.MouseDown += StopMouseBubble;
        _btnListView.MouseUp += StopMouseBubble;
        _btnGridView.MouseDown += StopMouseBubble;
        _btnGridView.MouseUp += StopMouseBubble;

        Content = new Expander
        {
            Header = historyHeader,
            Content = inner,
            Expanded = true
        };

        // The list index maps directly onto History because Refresh projects History in order.
        _historyListBox.MouseDoubleClick += OnHistoryDoubleClick;
        _historyListBox.ContextMenu = BuildListBoxContextMenu();

        _btnListView.Click += (_, _) => _viewModel.HistoryViewMode = 0;
        _btnGridView.Click += (_, _) => _viewModel.HistoryViewMode = 1;

        // Removed in Dispose so the collection no longer calls into a dead control.
        _viewModel.History.CollectionChanged += OnHistoryCollectionChanged;

        _binder = new ViewBinder(_viewModel);
        // Whenever HistoryViewMode changes, ApplyViewMode receives the new value.
        _binder.Bind(() => _viewModel.HistoryViewMode, ApplyViewMode);
        Refresh();
        ApplyTheme(ThemeHelper.IsDarkMode);
    }

    public void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.PanelBackground(dark);
        _historyContainer.BackgroundColor = ThemePalette.InputBackground(dark);
        _historyListBox.BackgroundColor = ThemePalette.InputBackground(dark);
        _historyListBox.TextColor = ThemePalette.PrimaryText(dark);

        _btnListView.SelectedColor = ThemePalette.Selected(dark);
        _btnGridView.SelectedColor = ThemePalette.Selected(dark);

        _historyGallery.ApplyTheme(dark);
        _btnListView.Invalidate();
        _btnGridView.Invalidate();

        ThemeHelper.InvalidateVisualTree(Content);
    }

    /// <summary>Opens the result dialog for a history entry (also used from gallery clicks).</summary>
    public void OpenResultDialog(RenderingMetadata metadata)
    {
        // A request is dropped silently while another open is in progress or when the render file
        // no longer exists on disk.
        if (_isOpeningHistory)
            return;
        if (!File.Exists(metadata.RenderPath))
            return;

        _isOpeningHistory = true;
        try
        {
            // ActivatorUtilities supplies the metadata as an extra constructor argument and
            // resolves the rest from the container; Show is non-modal, so the flag clears as soon
            // as the window appears.
            ActivatorUtilities
                .CreateInstance<ResultDialogView>(_services, metadata)
                .Show();
        }
        finally
        {
            // The finally block resets the flag even if dialog creation throws, so later opens are
            // not blocked.
            _isOpeningHistory = false;
        }
    }

    /// <summary>
    /// Only the first item's file is checked: for [a, b] where only b is missing, the dialog still
    /// opens on a and loads both.
    /// </summary>
    public void OpenBatchResultDialog(System.Collections.Generic.IReadOnlyList<RenderingMetadata> items)
    {
        if (_isOpeningHistory)
            return;
        if (items.Count == 0)
            return;
        if (!File.Exists(items[0].RenderPath))
            return;

        _isOpeningHistory = true;
        try
        {
            var dialog = ActivatorUtilities.CreateInstance<ResultDialogView>(
                _services,
                items[0]
            );
            dialog.LoadBatch(items, 0);
            dialog.Show();
        }
        finally
        {
            _isOpeningHistory = false;
        }
    }

    /// <summary>
    /// Also rebuilds both views, so the newly shown one reflects the current History.
    /// </summary>
    private void ApplyViewMode(int mode)
    {
        _historyContainer.Content =
            mode == 0 ? _historyListBox : _historyGallery.ScrollableView;
        _btnListView.IsSelected = mode == 0;
        _btnGridView.IsSelected = mode == 1;
        _btnListView.Invalidate();
        _btnGridView.Invalidate();
        Refresh();
    }

    /// <summary>
    /// The collection may change off the UI thread, and Invoke marshals the refresh onto it; the
    /// disposed check covers a control that closed before the call ran.
    /// </summary>
    private void OnHistoryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Application.Instance.Invoke(
            () =>
            {
                if (IsDisposed)
                    return;
                Refresh();
            }
        );
    }

    private void Refresh()
    {
        if (IsDisposed)
            return;

        // Only file names are shown; entries whose paths share a name look identical in the list
        // but still map to distinct indices.
        _historyListBox.DataStore = _viewModel
            .History.Select(h => Path.GetFileName(h.RenderPath))
            .ToArray();
        _historyGallery.Rebuild();
    }

    private void OnHistoryDoubleClick(object? sender, MouseEventArgs e)
    {
        var index = _historyListBox.SelectedIndex;
        // Rejects "no selection" (-1) and an index left stale by a collection change since the
        // last Refresh.
        if (index < 0 || index >= _viewModel.History.Count)
            return;

        OpenResultDialog(_viewModel.History[index]);
    }

    /// <summary>
    /// Enabled states are computed once, when the gallery asks for a menu for this specific entry.
    /// </summary>
    private ContextMenu? BuildHistoryContextMenu(RenderingMetadata meta)
    {
        var (menu, applyItem, copyItem) = CreateContextMenuShell(() => meta);
        applyItem.Enabled = _viewModel.CanApplyHistoryStyle(meta);
        copyItem.Enabled = _viewModel.CanCopyHistoryPrompt(meta);
        return menu;
    }

    /// <summary>
    /// The list menu is built once and reused, so it resolves the entry at click time and
    /// recomputes enabled states on each opening from the current selection.
    /// </summary>
    private ContextMenu BuildListBoxContextMenu()
    {
        var (menu, applyItem, copyItem) = CreateContextMenuShell(
            () => TryGetSelectedHistoryItem(out var selected) ? selected : null
        );
        menu.Opening += (_, _) =>
        {
            var hasSelection = TryGetSelectedHistoryItem(out var meta);
            // The && short-circuits, so the Can* checks receive only a non-null entry.
            applyItem.Enabled = hasSelection && _viewModel.CanApplyHistoryStyle(meta);
            copyItem.Enabled = hasSelection && _viewModel.CanCopyHistoryPrompt(meta);
        };
        return menu;
    }

    /// <summary>
    /// Returns the two items along with the menu so each caller can set their enabled state its own
    /// way; a null from resolveMeta makes both clicks do nothing.
    /// </summary>
    private (ContextMenu, ButtonMenuItem, ButtonMenuItem) CreateContextMenuShell(
        Func<RenderingMetadata?> resolveMeta
    )
    {
        var menu = new ContextMenu();
        var applyItem = new ButtonMenuItem { Text = Localization.Get("ApplyStyle") };
        var copyItem = new ButtonMenuItem { Text = Localization.Get("CopyPrompt") };

        applyItem.Click += (_, _) =>
        {
            var meta = resolveMeta();
            if (meta is null)
                return;
            _viewModel.ApplyHistoryStyle(meta);
            _viewModel.StatusText = Localization.Get("StyleApplied");
        };

        copyItem.Click += (_, _) =>
        {
            var meta = resolveMeta();
            if (meta is null)
                return;
            var prompt = _viewModel.GetHistoryPrompt(meta);
            // A missing or empty prompt leaves the clipboard and status text untouched.
            if (string.IsNullOrEmpty(prompt))
                return;
            Clipboard.Instance.Text = prompt;
            _viewModel.StatusText = Localization.Get("PromptCopied");
        };

        menu.Items.Add(applyItem);
        menu.Items.Add(copyItem);
        return (menu, applyItem, copyItem);
    }

    private bool TryGetSelectedHistoryItem(out RenderingMetadata? meta)
    {
        var index = _historyListBox.SelectedIndex;
        if (index >= 0 && index < _viewModel.History.Count)
        {
            meta = _viewModel.History[index];
            return true;
        }

        meta = null;
        return false;
    }

    private static void StopMouseBubble(object? _, MouseEventArgs e) => e.Handled = true;

    /// <summary>
    /// Detaching from History and the binder stops updates to this control after disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.History.CollectionChanged -= OnHistoryCollectionChanged;
            _binder.Dispose();
        }

        base.Dispose(disposing);
    }
}
