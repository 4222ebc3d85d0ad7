/*
 * Manages style presets by kind: lists, creates, updates, deletes and resets them, and raises
 * PresetsChanged with a kind.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IStylePresetService
{
    Task<IReadOnlyList<StylePresetItem>> ListAsync(StylePresetKind? kind = null, CancellationToken ct = default);
    Task<StylePresetItem> CreateAsync(StylePresetKind kind, string label, string promptText, CancellationToken ct = default);
    Task<StylePresetItem> UpdateAsync(Guid id, string label, string promptText, CancellationToken ct = default);
    /// <summary>
    /// Delete needs the kind as well as the id, unlike UpdateAsync.
    /// </summary>
    Task DeleteAsync(StylePresetKind kind, Guid id, CancellationToken ct = default);
    Task ResetAsync(CancellationToken ct = default);
    event Action<StylePresetKind>? PresetsChanged;
}
