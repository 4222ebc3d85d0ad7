/*
 * Gives the UI editable list operations for one preset kind, all passed through the shared preset
 * service. Each operation sets IsBusy and clears ErrorMessage at the start, and clears IsBusy in a
 * finally block. A failure goes into ErrorMessage instead of propagating. A duplicate-prompt
 * conflict from create or update goes out through AlreadyExistsRequested instead and leaves
 * ErrorMessage null. Items changes only after the service call succeeds, so a failed call leaves
 * the list as it was.
 */
namespace obviVel.Core.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Services;

/// <summary>
/// List CRUD over <see cref="IStylePresetService"/>, scoped to one <see cref="StylePresetKind"/>. Shared by the three Settings preset sections.
/// </summary>
public class StylePresetSectionViewModel : ViewModelBase
{
    private readonly IStylePresetService _service;
    private readonly StylePresetKind _kind;
    private bool _isBusy;
    private string? _errorMessage;
    private StylePresetItemViewModel? _selected;

    public StylePresetSectionViewModel(IStylePresetService service, StylePresetKind kind)
    {
        _service = service;
        _kind = kind;
    }

    /// <summary>
    /// Holds wrappers built from the service's items, and is mutated only after an await resumes on
    /// the captured context.
    /// </summary>
    public ObservableCollection<StylePresetItemViewModel> Items { get; } = new();

    public StylePresetKind Kind => _kind;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public StylePresetItemViewModel? Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    /// <summary>Raised when an add/edit hits a duplicate-prompt conflict, so the view can show its "already exists" popup.</summary>
    public event Action? AlreadyExistsRequested;

    /// <summary>
    /// Replaces the whole list with the service's current items for this kind. Exceptions of any
    /// kind, including cancellation, end up as ErrorMessage.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            var all = await _service.ListAsync(_kind, ct).ConfigureAwait(true);
            // Cleared only after the list call returns, so a failed fetch keeps the previous items
            // on screen.
            Items.Clear();
            foreach (var item in all)
            {
                Items.Add(new StylePresetItemViewModel(item));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Returns the created item, or null on a duplicate-prompt conflict (also raises <see cref="AlreadyExistsRequested"/>).</summary>
    public async Task<StylePresetItemViewModel?> CreateAsync(string label, string promptText, CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            // The new wrapper is appended to the end of the list, whatever sort order the service
            // assigns.
            var item = await _service.CreateAsync(_kind, label, promptText, ct).ConfigureAwait(true);
            var vm = new StylePresetItemViewModel(item);
            Items.Add(vm);
            return vm;
        }
        catch (StylePresetConflictException)
        {
            AlreadyExistsRequested?.Invoke();
            return null;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Returns true on success, false on a duplicate-prompt conflict (also raises <see cref="AlreadyExistsRequested"/>).</summary>
    public async Task<bool> UpdateAsync(StylePresetItemViewModel item, string label, string promptText, CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            // The service is called with the id alone, not with this section's kind.
            var updated = await _service.UpdateAsync(item.Id, label, promptText, ct).ConfigureAwait(true);
            // The values copied back are the ones the service returned, which may differ from the
            // label and promptText that were passed in.
            item.Label = updated.Label;
            item.PromptText = updated.PromptText;
            return true;
        }
        catch (StylePresetConflictException)
        {
            AlreadyExistsRequested?.Invoke();
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> DeleteAsync(StylePresetItemViewModel item, CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            await _service.DeleteAsync(_kind, item.Id, ct).ConfigureAwait(true);
            // The wrapper class does not override Equals, so Remove matches by reference; a
            // separate wrapper with the same Id would not be removed.
            Items.Remove(item);
            // Clears the selection only when it is the exact instance just deleted, so the UI does
            // not keep pointing at a removed row.
            if (ReferenceEquals(_selected, item))
            {
                Selected = null;
            }
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public override void Dispose()
    {
        // Setting the event to null drops every subscriber. Clearing Selected may still raise one
        // PropertyChanged before base disposal.
        AlreadyExistsRequested = null;
        Items.Clear();
        Selected = null;
        base.Dispose();
    }
}
