/*
 * Gathers one render request: model, prompt parts, output size and aspect, reference images, and
 * optional base64 source and control images.
 */
namespace obviVel.Core.Models.Api;

public class RenderGenerateRequestDto
{
    public required string Model { get; set; }
    public required string Prompt { get; set; }
    public string? UserPrompt { get; set; }
    public string? StylePrompt { get; set; }
    public string? ScenePrompt { get; set; }
    /// <summary>
    /// "1K" and "1:1" apply when the caller sets neither size nor aspect.
    /// </summary>
    public string ImageSize { get; set; } = "1K";
    public string AspectRatio { get; set; } = "1:1";
    public List<string> ReferenceImageBase64s { get; set; } = new();
    public string? ReferenceStyleDescription { get; set; }
    /// <summary>
    /// These flags are plain properties separate from the base64 image fields below; nothing in
    /// this type ties a flag to its image.
    /// </summary>
    public bool UseEdges { get; set; }
    public bool UseDepth { get; set; }
    public bool UseIdPass { get; set; }
    public string? SourceImageBase64 { get; set; }
    public string? EdgesImageBase64 { get; set; }
    public string? DepthImageBase64 { get; set; }
    public string? IdPassImageBase64 { get; set; }
}
