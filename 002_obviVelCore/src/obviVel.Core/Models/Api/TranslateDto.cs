/*
 * Sends text plus reference and geometry image counts, and gets back the translated text and
 * credits charged.
 */
namespace obviVel.Core.Models.Api;

public class TranslateRequestDto
{
    public required string Text { get; set; }
    public int ReferenceImageCount { get; set; }
    public int GeometryControlImageCount { get; set; }
}

public class TranslateResponseDto
{
    public required string TranslatedText { get; set; }
    public decimal CreditsUsed { get; set; }
}
