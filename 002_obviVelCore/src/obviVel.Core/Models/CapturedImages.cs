/*
 * Result of a capture: each pass as an optional Base64 string, plus one shared pixel width and
 * height.
 */
namespace obviVel.Core.Models;

public class CapturedImages
{
    public string? SourceBase64 { get; init; }
    public string? EdgesBase64 { get; init; }
    public string? DepthBase64 { get; init; }
    public string? IdPassBase64 { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
