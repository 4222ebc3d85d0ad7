using System.IO;
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// Correlates settled queue generations with their stored local render history
/// entries by the persisted generation identity. The render path writes
/// <c>render_queue_{generationId:N}_{index}.json|.png</c>, and render-history
/// metadata records the saved PNG path (the metadata JSON is matched by PNG file
/// name, ignoring that extension difference), so the generated identities parsed
/// from settled file names identify exactly their own entries.
/// </summary>
public static class QueueGeneratedHistoryMatcher
{
    /// <summary>
    /// Resolves the history entries for settled generation identities, keeping only
    /// identities that match an existing entry, in the order of the identities given.
    /// Comparison is ordinal and case-insensitive because file paths are
    /// case-insensitive on Windows and the "N" identity format is lowercase.
    /// </summary>
    public static IReadOnlyList<RenderingMetadata> MatchByGeneratedIds(
        IEnumerable<RenderingMetadata> history,
        IReadOnlyList<Guid> generatedIds)
    {
        // Grouping first keeps ToDictionary from throwing when several entries share a file name
        // that differs only by case or extension. The first entry in history order wins.
        var byFileName = history
            .GroupBy(item => Path.GetFileNameWithoutExtension(item.RenderPath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var matched = new List<RenderingMetadata>();
        foreach (var generationId in generatedIds)
        {
            // Only item index 0 is looked up, so each id resolves to at most one entry. An id with
            // no entry is dropped, and a repeated id yields the entry again.
            var fileName = $"render_queue_{generationId:N}_0";
            if (byFileName.TryGetValue(fileName, out var entry))
            {
                matched.Add(entry);
            }
        }

        return matched;
    }
}
