/*
 * Immutable style preset entry: kind, label, prompt text, sort order, timestamps.
 */
namespace obviVel.Core.Models;

public sealed record StylePresetItem(
    Guid Id,
    StylePresetKind Kind,
    string Label,
    string PromptText,
    int SortOrder,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
