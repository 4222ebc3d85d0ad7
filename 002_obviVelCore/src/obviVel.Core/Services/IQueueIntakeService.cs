/*
 * Turns an intake request into a draft of the type AddAsync on the local queue takes.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IQueueIntakeService
{
    Task<LocalQueueDraftRequest> PrepareAsync(QueueIntakeRequest request, CancellationToken ct = default);
}
