/*
 * Lists, creates, updates, deletes and imports prompt presets; import takes file paths and returns
 * a list of presets.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IPromptPresetService
{
    Task<IReadOnlyList<PromptPreset>> ListAsync(CancellationToken ct = default);
    Task<PromptPreset> CreateAsync(string name, string content, CancellationToken ct = default);
    /// <summary>
    /// Update needs both name and content here, although the update DTO lets either be null.
    /// </summary>
    Task<PromptPreset> UpdateAsync(Guid id, string name, string content, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PromptPreset>> ImportAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default);
}
