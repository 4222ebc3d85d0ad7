/*
 * Defines the shapes for listing, creating and updating prompt presets, each preset having an id,
 * name, content and two timestamps.
 */
namespace obviVel.Core.Models.Api;

public class PromptPresetDto
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string Content { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public class PromptPresetListResponseDto
{
    public List<PromptPresetDto> Items { get; set; } = new();
}

public class PromptPresetCreateRequestDto
{
    public required string Name { get; set; }
    public required string Content { get; set; }
}

public class PromptPresetUpdateRequestDto
{
    /// <summary>
    /// Both fields are nullable, so an update request can leave either one unset.
    /// </summary>
    public string? Name { get; set; }
    public string? Content { get; set; }
}
