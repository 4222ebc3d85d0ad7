/*
 * Tracks recovery of one lost queue job shown as a row. RecoverCommand asks the queue service to
 * recover the item by id and moves Status to Recovering, and then to Recovered, to Expired when
 * the backend answers 404, or to Error with a localized message. Each Status change re-evaluates
 * whether the command is enabled.
 */
using System.Net;
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// One queue item whose job was submitted but whose connection was lost;
// RecoverCommand fetches the job's result through ILocalQueueService.
public class QueueRecoveryItemViewModel : ViewModelBase
{
    private readonly ILocalQueueService _queueService;
    private readonly ILocalizer _localizer;
    private QueueRecoveryStatus _status;
    private string? _errorMessage;

    public QueueRecoveryItemViewModel(ILocalQueueService queueService, ILocalizer localizer, QueueGenerationFailure failure)
    {
        _queueService = queueService;
        _localizer = localizer;
        // A failure without an id gets Guid.Empty. QueueRecoveryViewModel only builds rows for
        // failures that have one.
        ItemId = failure.RecoverableItemId ?? Guid.Empty;
        Name = failure.Name;
        Reason = failure.Reason;
        // Enabled only while Pending or Error, so a row can be retried after an error but not
        // while recovering or once recovered or expired.
        RecoverCommand = new AsyncRelayCommand(RecoverAsync, () => _status is QueueRecoveryStatus.Pending or QueueRecoveryStatus.Error);
    }

    public Guid ItemId { get; }
    public string Name { get; }
    public string Reason { get; }

    public QueueRecoveryStatus Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                RecoverCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public AsyncRelayCommand RecoverCommand { get; }

    private async Task RecoverAsync()
    {
        // Clears the message from an earlier failed try before retrying.
        ErrorMessage = null;
        Status = QueueRecoveryStatus.Recovering;
        try
        {
            await _queueService.RecoverAsync(ItemId);
            Status = QueueRecoveryStatus.Recovered;
        }
        catch (BackendApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 means the job is no longer on the server. That is a final state with no
            // message, and the command stays disabled.
            Status = QueueRecoveryStatus.Expired;
        }
#pragma warning disable CA1031 // shown on the row; the user may retry
        catch (Exception ex)
        {
            // Any other failure keeps the row retryable and shows the text chosen by
            // UserFacingError.
            ErrorMessage = UserFacingError.Format(_localizer, ex);
            Status = QueueRecoveryStatus.Error;
        }
#pragma warning restore CA1031
    }
}
