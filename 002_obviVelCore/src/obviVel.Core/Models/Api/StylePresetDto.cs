/*
 * Defines style preset shapes for list, create and update calls, each preset having a kind, label,
 * prompt text and sort order.
 */
namespace obviVel.Core.Models.Api;

public class StylePresetDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Kind is a string, not the StylePresetKind enum, so its value is not checked in this type.
    /// </summary>
    public required string Kind { get; set; }
    public required string Label { get; set; }
    public required string PromptText { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public class StylePresetListResponseDto
{
    public List<StylePresetDto> Items { get; set; } = new();
}

public class StylePresetCreateRequestDto
{
    public required string Kind { get; set; }
    public required string Label { get; set; }
    public required string PromptText { get; set; }
}

/// <summary>
/// Update carries no Kind, and either nullable field can be left unset.
/// </summary>
public class StylePresetUpdateRequestDto
{
    public string? Label { get; set; }
    public string? PromptText { get; set; }
}
