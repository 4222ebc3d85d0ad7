/*
 * Saved prompt preset: name, content, creation and update times.
 */
namespace obviVel.Core.Models;

public sealed record PromptPreset(Guid Id, string Name, string Content, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
