using System.Collections.ObjectModel;
using System.ComponentModel;
using obviVel.Core.Models;
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// Backs QueueListDialogView: the local queue with selection, per-item edits and
// delete. Generating is left to the caller, which takes SelectedPendingIds.
public class QueueListViewModel : ViewModelBase
{
    /// <summary>
    /// Page size for LoadItemsAsync. Pages are fetched until the whole queue is held in memory.
    /// </summary>
    private const int PageSize = 100;

    private readonly ILocalQueueService _queueService;
    private readonly ILocalizer _localizer;
    private QueueListViewMode _viewMode = QueueListViewMode.List;
    private bool _isBusy;
    private bool _hasSelectedPending;
    private decimal _selectedCreditsTotal;
    private string? _errorMessage;
    /// <summary>
    /// Set while SelectAll runs, so item events do not recompute the totals once per item.
    /// </summary>
    private bool _bulkSelecting;

    public QueueListViewModel(ILocalQueueService queueService, IModelCatalog catalog, ILocalizer localizer)
    {
        _queueService = queueService;
        _localizer = localizer;
        Catalog = catalog;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Delete is enabled only with a selected pending item while not busy. Both setters below
        // raise CanExecuteChanged to keep this current.
        DeleteSelectedCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => _hasSelectedPending && !_isBusy);
    }

    public ObservableCollection<QueueListItemViewModel> Items { get; } = new();

    public IModelCatalog Catalog { get; }

    public QueueListViewMode ViewMode
    {
        get => _viewMode;
        set => SetProperty(ref _viewMode, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                DeleteSelectedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasSelectedPending
    {
        get => _hasSelectedPending;
        private set
        {
            if (SetProperty(ref _hasSelectedPending, value))
            {
                DeleteSelectedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public decimal SelectedCreditsTotal
    {
        get => _selectedCreditsTotal;
        private set => SetProperty(ref _selectedCreditsTotal, value);
    }

    /// <summary>
    /// Only pending items count. Selected items in any other state are never handed to the caller,
    /// summed or deleted.
    /// </summary>
    public IReadOnlyList<Guid> SelectedPendingIds =>
        Items.Where(i => i.IsSelected && i.IsPending).Select(i => i.Id).ToArray();

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand DeleteSelectedCommand { get; }

    public void SelectAll(bool selected)
    {
        _bulkSelecting = true;
        try
        {
            foreach (var item in Items)
            {
                item.IsSelected = selected;
            }
        }
        finally
        {
            _bulkSelecting = false;
        }

        // Runs once, after the flag is cleared and every item has changed.
        NotifySelectionChanged();
    }

    public void NotifySelectionChanged()
    {
        var selected = Items.Where(i => i.IsSelected && i.IsPending).ToList();
        HasSelectedPending = selected.Count > 0;
        // Items without an estimate add zero to the total.
        SelectedCreditsTotal = selected.Sum(i => i.CreditsEstimated ?? 0m);
    }

    // Writes the changed columns of a pending item; null arguments are left as they are.
    public async Task UpdateAsync(
        QueueListItemViewModel item,
        string? name = null,
        string? prompt = null,
        string? quality = null,
        string? model = null)
    {
        // A model change alone keeps the current quality if the new model offers it, and otherwise
        // picks the model's first one. If the model lists no qualities, quality stays null.
        if (model is not null && quality is null)
        {
            var available = Catalog.GetAvailableQueueQualities(model);
            if (available.Count > 0 && !available.Contains(item.Quality))
            {
                quality = available[0];
            }
        }

        var snapshot = item.BuildUpdatedSnapshot(null!, quality!, model!, null!, prompt!);
        // No service call is made when there is neither a name nor a rebuilt snapshot.
        if (name is null && snapshot is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var updated = await _queueService.UpdateAsync(item.Id, new LocalQueueItemUpdateRequest
            {
                Name = name,
                RequestSnapshot = snapshot,
                CreditsEstimated = snapshot is null ? null : Catalog.EstimateRenderCredits(snapshot.ToRenderRequest()),
            });
            item.Apply(updated);
            NotifySelectionChanged();
        });
    }

    private async Task RefreshAsync()
    {
        await RunBusyAsync(LoadItemsAsync);
        // Thumbnails load outside RunBusyAsync, so IsBusy is already false while images download.
        // The list is a copy, so later changes to Items do not disturb the loop.
        await LoadThumbnailsAsync(Items.ToList());
    }

    private async Task LoadItemsAsync()
    {
        var loaded = new List<LocalQueueItem>();
        while (true)
        {
            // The offset is the number loaded so far. The loop stops on an empty page or once
            // Total is reached; for example, Total 250 takes pages of 100, 100 and 50.
            var page = await _queueService.ListAsync(limit: PageSize, offset: loaded.Count);
            loaded.AddRange(page.Items);
            if (page.Items.Count == 0 || loaded.Count >= page.Total)
            {
                break;
            }
        }

        // Handlers come off the old items before they are dropped, so discarded items no longer
        // trigger recalculation.
        DetachItems();
        Items.Clear();
        foreach (var dto in loaded)
        {
            // IsSelected is set before the handler is attached, so new items raise no per-item
            // recalculation. The single call after the loop covers them.
            var item = new QueueListItemViewModel(dto, Catalog) { IsSelected = true };
            item.PropertyChanged += OnItemPropertyChanged;
            Items.Add(item);
        }

        NotifySelectionChanged();
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<QueueListItemViewModel> items)
    {
        foreach (var item in items.Where(i => !string.IsNullOrEmpty(i.ViewportImageUrl)))
        {
            try
            {
                // Failures are swallowed per item, so one bad URL does not stop the remaining
                // thumbnails.
                item.ThumbnailBytes = await _queueService.DownloadImageAsync(item.ViewportImageUrl);
            }
#pragma warning disable CA1031 // a missing thumbnail leaves the cell empty
            catch (Exception)
            {
            }
#pragma warning restore CA1031
        }
    }

    private Task DeleteSelectedAsync() => RunBusyAsync(async () =>
    {
        // Iterates a copy because Items is changed inside the loop. An item leaves the list only
        // after its delete returned. A failed delete ends the loop, keeps the remaining items, and
        // RunBusyAsync shows the error.
        foreach (var item in Items.Where(i => i.IsSelected && i.IsPending).ToList())
        {
            await _queueService.DeleteAsync(item.Id);
            item.PropertyChanged -= OnItemPropertyChanged;
            Items.Remove(item);
        }

        NotifySelectionChanged();
    });

    private async Task RunBusyAsync(Func<Task> action)
    {
        IsBusy = true;
        // Clears the previous error at the start of every run.
        ErrorMessage = null;
        try
        {
            await action();
        }
#pragma warning disable CA1031 // surfaced on the dialog's error line
        catch (Exception ex)
        {
            ErrorMessage = UserFacingError.Format(_localizer, ex);
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that affect the pending selection or its total trigger a recount. None
        // do during SelectAll.
        if (!_bulkSelecting && e.PropertyName is nameof(QueueListItemViewModel.IsSelected)
            or nameof(QueueListItemViewModel.Status) or nameof(QueueListItemViewModel.CreditsEstimated))
        {
            NotifySelectionChanged();
        }
    }

    private void DetachItems()
    {
        foreach (var item in Items)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }
    }

    public override void Dispose()
    {
        DetachItems();
        base.Dispose();
    }
}
