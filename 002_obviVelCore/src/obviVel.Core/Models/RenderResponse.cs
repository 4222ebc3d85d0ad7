/*
 * Render result as base64 with a MIME type defaulting to PNG, plus job progress.
 */
namespace obviVel.Core.Models;

public class RenderResponse
{
    public string ImageBase64 { get; set; } = "";
    public string MimeType { get; set; } = "image/png";
}

public sealed record RenderJobProgress(string Operation, string Status, int Progress, string? StatusText);
