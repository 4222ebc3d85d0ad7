/*
 * Sends reference images as base64 strings and receives a style description with the credits used.
 */
namespace obviVel.Core.Models.Api;

public class StyleAnalyzeRequestDto
{
    public List<string> ReferenceImageBase64s { get; set; } = new();
}

public class StyleAnalyzeResponseDto
{
    public required string StyleDescription { get; set; }
    public decimal CreditsUsed { get; set; }
}
