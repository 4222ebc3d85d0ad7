/*
 * Describes a render job: the submit reply gives its id, operation and status, and the status
 * reply adds progress, error and result fields.
 */
namespace obviVel.Core.Models.Api;

public class RenderJobSubmitResponseDto
{
    public Guid JobId { get; set; }
    public required string Operation { get; set; }
    public required string Status { get; set; }
}

public class RenderJobStatusResponseDto
{
    public Guid JobId { get; set; }
    public required string Operation { get; set; }
    public required string Status { get; set; }
    /// <summary>
    /// Progress is a plain int; no range is enforced in this type.
    /// </summary>
    public int Progress { get; set; }
    public string? StatusText { get; set; }
    public decimal? CreditsUsed { get; set; }
    public string? ModelUsed { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorDetail { get; set; }
    /// <summary>
    /// Result fields are nullable, so callers must check them before use.
    /// </summary>
    public string? ResultUrl { get; set; }
    public string? ResultStorageKey { get; set; }
    public DateTimeOffset? ResultExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
