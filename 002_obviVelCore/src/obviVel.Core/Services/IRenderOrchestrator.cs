/*
 * Runs one render from a request, optionally reports progress, and returns its result; the call
 * can be cancelled.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IRenderOrchestrator
{
    Task<RenderOrchestrationResult> ExecuteAsync(
        RenderOrchestrationRequest request,
        IProgress<RenderProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
