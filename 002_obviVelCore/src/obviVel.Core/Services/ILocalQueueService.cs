/*
 * Manages local queue items: adds drafts, lists them with an optional status and paging, updates,
 * deletes, generates batches, recovers items and downloads images.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface ILocalQueueService
{
    Task<LocalQueueItem> AddAsync(LocalQueueDraftRequest request, CancellationToken ct = default);
    /// <summary>
    /// The limit and offset page through items, returning up to 100 from the start by default.
    /// </summary>
    Task<LocalQueueListResponse> ListAsync(string? status = null, int limit = 100, int offset = 0, CancellationToken ct = default);
    Task<LocalQueueItem> UpdateAsync(Guid id, LocalQueueItemUpdateRequest request, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Batch generation returns a list of failures rather than a single result.
    /// </summary>
    Task<IReadOnlyList<QueueGenerationFailure>> GenerateBatchAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);
    Task RecoverAsync(Guid id, CancellationToken ct = default);
    Task<byte[]> DownloadImageAsync(string url, CancellationToken ct = default);
}
