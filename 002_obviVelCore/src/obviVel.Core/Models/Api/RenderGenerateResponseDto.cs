/*
 * Returns a rendered image as base64 with its MIME type, credits charged and model used.
 */
namespace obviVel.Core.Models.Api;

public class RenderGenerateResponseDto
{
    public required string ImageBase64 { get; set; }
    public required string MimeType { get; set; }
    public decimal CreditsUsed { get; set; }
    public required string ModelUsed { get; set; }
}
