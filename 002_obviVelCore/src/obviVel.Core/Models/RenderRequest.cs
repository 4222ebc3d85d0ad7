/*
 * Holds a render's settings and image payloads; ToDto maps them onto the API request, turning
 * Quality into an image size string and AspectRatio into its ratio string. EnableTranslation and
 * the two count fields are not copied into the DTO.
 */
using obviVel.Core.Models.Api;

namespace obviVel.Core.Models;

public class RenderRequest
{
    public string Model { get; set; } = ImageModelCatalog.Default.Id;
    public string Prompt { get; set; } = "";
    public string? UserPrompt { get; set; }
    public string? StylePrompt { get; set; }
    public string? ScenePrompt { get; set; }
    public QualityLevel Quality { get; set; } = QualityLevel.Medium;
    public AspectRatio AspectRatio { get; set; } = AspectRatio.Square;
    public bool UseEdges { get; set; }
    public bool UseDepth { get; set; }
    public bool UseIdPass { get; set; }
    public bool EnableTranslation { get; set; }

    // Counts for credit estimates and translation pricing; not sent with the render.
    public int ReferenceImageCount { get; set; }
    public int GeometryControlImageCount { get; set; }

    /// <summary>
    /// ToDto copies this list with ToList, so changing it after ToDto leaves an already built DTO
    /// unchanged.
    /// </summary>
    public List<string> ReferenceImageBase64s { get; set; } = new();
    public string? ReferenceStyleDescription { get; set; }
    public string? SourceImageBase64 { get; set; }
    public string? EdgesImageBase64 { get; set; }
    public string? DepthImageBase64 { get; set; }
    public string? IdPassImageBase64 { get; set; }

    public RenderGenerateRequestDto ToDto() => new()
    {
        Model = Model,
        Prompt = Prompt,
        UserPrompt = UserPrompt,
        StylePrompt = StylePrompt,
        ScenePrompt = ScenePrompt,
        ImageSize = Quality.ToImageSize(),
        AspectRatio = AspectRatio.ToAspectRatioString(),
        ReferenceImageBase64s = ReferenceImageBase64s.ToList(),
        ReferenceStyleDescription = ReferenceStyleDescription,
        UseEdges = UseEdges,
        UseDepth = UseDepth,
        UseIdPass = UseIdPass,
        SourceImageBase64 = SourceImageBase64,
        EdgesImageBase64 = EdgesImageBase64,
        DepthImageBase64 = DepthImageBase64,
        IdPassImageBase64 = IdPassImageBase64,
    };
}
