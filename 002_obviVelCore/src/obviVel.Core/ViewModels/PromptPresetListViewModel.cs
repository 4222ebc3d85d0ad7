using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// Owns the preset collection + async lifecycle. Mutations through these
// methods (and refreshes after import / delete) flow back via
// ObservableCollection change notifications.
public class PromptPresetListViewModel : ViewModelBase
{
    private readonly IPromptPresetService _service;
    private PromptPresetItemViewModel _selected;
    private bool _isBusy;
    private string _errorMessage;

    public PromptPresetListViewModel(IPromptPresetService service)
    {
        _service = service;
        Presets = new ObservableCollection<PromptPresetItemViewModel>();

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        DeleteSelectedCommand = new AsyncRelayCommand(
            DeleteSelectedAsync,
            canExecute: () => _selected != null && !_isBusy);
        ApplyCommand = new RelayCommand(Apply, canExecute: () => _selected != null);
    }

    public ObservableCollection<PromptPresetItemViewModel> Presets { get; }

    public PromptPresetItemViewModel SelectedPreset
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                // Both delete and apply depend on the selection, so both are re-queried.
                DeleteSelectedCommand.RaiseCanExecuteChanged();
                ApplyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // Only delete's canExecute reads _isBusy, so only it is re-queried here.
                DeleteSelectedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand DeleteSelectedCommand { get; }
    public RelayCommand ApplyCommand { get; }

    // Fired when CreateAsync / UpdateAsync collides on an existing preset
    // name, so the caller can show its duplicate prompt.
    public event Action AlreadyExistsRequested;

    // Fired when ApplyCommand runs, with the selected preset's content.
    public event Action<string> ApplyRequested;

    /// <summary>
    /// Creates a new preset via the service. On a name-collision it fires
    /// <see cref="AlreadyExistsRequested"/> and returns false. Other
    /// errors land on <see cref="ErrorMessage"/>; returns true on success.
    /// </summary>
    public async Task<bool> CreateAsync(string name, string content, CancellationToken ct = default)
    {
        try
        {
            // Set inside the try so the finally always clears it, on success, conflict or any
            // exception.
            IsBusy = true;
            ErrorMessage = null;
            var saved = await _service.CreateAsync(name, content, ct);
            var item = new PromptPresetItemViewModel(saved);
            // A new preset goes to the top of the list and becomes the selection.
            Presets.Insert(0, item);
            SelectedPreset = item;
            return true;
        }
        catch (PromptPresetConflictException)
        {
            AlreadyExistsRequested?.Invoke();
            return false;
        }
#pragma warning disable CA1031 // surface I/O / validation errors to the user
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Updates an existing preset via the service. Same conflict-event
    /// pattern as <see cref="CreateAsync"/>. On success the row is replaced
    /// in place (so order in <see cref="Presets"/> is preserved); if the
    /// edited row was selected, selection is refreshed to the new instance
    /// so apply paths use the saved content.
    /// </summary>
    public async Task<bool> UpdateAsync(PromptPresetItemViewModel item, string name, string content, CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            var saved = await _service.UpdateAsync(item.Id, name, content, ct);
            // Looked up by reference after the await, since the list may have been rebuilt while
            // the service call ran.
            var index = Presets.IndexOf(item);
            if (index < 0)
            {
                // Row removed mid-edit (e.g. user hit Refresh) — drop the edit.
                return true;
            }
            var replacement = new PromptPresetItemViewModel(saved);
            // Swapping the row in place keeps its position; no list order changes.
            Presets[index] = replacement;
            if (ReferenceEquals(_selected, item))
            {
                SelectedPreset = replacement;
            }
            return true;
        }
        catch (PromptPresetConflictException)
        {
            AlreadyExistsRequested?.Invoke();
            return false;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<int> ImportAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        // Empty input returns 0 without calling the service or touching IsBusy or ErrorMessage.
        if (filePaths.Count == 0)
        {
            return 0;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            var imported = await _service.ImportAsync(filePaths, ct);
            // Inserting each at index 0 reverses the service's order: imported A, B, C end up on
            // top as C, B, A.
            foreach (var preset in imported)
            {
                Presets.Insert(0, new PromptPresetItemViewModel(preset));
            }

            return imported.Count;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return 0;
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            var presets = await _service.ListAsync();
            // Cleared only after ListAsync succeeds, so a failed refresh keeps the old rows.
            Presets.Clear();
            foreach (var preset in presets)
            {
                Presets.Add(new PromptPresetItemViewModel(preset));
            }

            // Old row objects are gone after the rebuild, so the selection is dropped instead of
            // pointing at a stale row.
            SelectedPreset = null;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteSelectedAsync()
    {
        // Captured before the await so a selection change during the delete still removes the row
        // that was targeted.
        var target = _selected;
        if (target is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            await _service.DeleteAsync(target.Id);
            // Removal is by reference; if a refresh replaced the rows meanwhile, nothing is
            // removed.
            Presets.Remove(target);
            SelectedPreset = null;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
#pragma warning restore CA1031
        finally
        {
            IsBusy = false;
        }
    }

    private void Apply()
    {
        var target = _selected;
        if (target is null)
        {
            return;
        }

        // Sends the row's current Content, including unsaved edits made on this item.
        ApplyRequested?.Invoke(target.Content);
    }
}
