using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// Lists the queue failures that can still be recovered (a job id was kept).
public class QueueRecoveryViewModel : ViewModelBase
{
    public QueueRecoveryViewModel(
        ILocalQueueService queueService,
        ILocalizer localizer,
        IReadOnlyList<QueueGenerationFailure> failures)
    {
        Items = failures
            .Where(f => f.RecoverableItemId.HasValue)
            .Select(f => new QueueRecoveryItemViewModel(queueService, localizer, f))
            .ToArray();
    }

    public IReadOnlyList<QueueRecoveryItemViewModel> Items { get; }
}
