namespace obviVel.Core.Models;

/// <summary>A saved render and its companion files; Payload is the JSON sidecar (<see cref="RegenerateSnapshot"/>).</summary>
public class RenderingMetadata
{
    public string RenderPath { get; set; } = "";
    public string? SourcePath { get; set; }
    public string? MapPath { get; set; }
    public string? DepthPath { get; set; }
    public string? IdPassPath { get; set; }
    public string? StylePath { get; set; }
    public string? Prompt { get; set; }
    public string? Payload { get; set; }
    public DateTime Timestamp { get; set; }
}
