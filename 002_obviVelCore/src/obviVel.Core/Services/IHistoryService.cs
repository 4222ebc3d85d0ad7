/*
 * Loads rendering metadata from a folder, at most maxCount entries, 100 by default.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IHistoryService
{
    IReadOnlyList<RenderingMetadata> LoadHistory(string folder, int maxCount = 100);
}
