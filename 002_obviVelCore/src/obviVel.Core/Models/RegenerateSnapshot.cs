/*
 * Stores a render's settings as indented JSON so it can be rebuilt as a RenderRequest later. From
 * copies request fields plus the reference image paths, and ToRenderRequest goes the other way,
 * filling only counts, never image data. Serialize and TryDeserialize share one options object, so
 * written files read back with the same naming and enum handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace obviVel.Core.Models;

/// <summary>
/// The settings a render was made with, saved as its JSON sidecar so it can be regenerated,
/// its style re-applied and its prompt restored.
/// </summary>
public class RegenerateSnapshot
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the string enum converter
    /// writes QualityLevel and AspectRatio by member name, and an unknown name fails
    /// deserialization, which TryDeserialize turns into null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Model { get; set; } = ImageModelCatalog.Default.Id;
    public QualityLevel Quality { get; set; } = QualityLevel.Medium;
    public AspectRatio AspectRatio { get; set; } = AspectRatio.Square;
    public string Prompt { get; set; } = "";
    public string? UserPrompt { get; set; }
    public string? StylePrompt { get; set; }
    public string? ScenePrompt { get; set; }
    public string? ReferenceStyleDescription { get; set; }
    public bool UseEdges { get; set; }
    public bool UseDepth { get; set; }
    public bool UseIdPass { get; set; }
    public bool EnableTranslation { get; set; }
    public Guid? CategoryPresetId { get; set; }
    public Guid? ScenePresetId { get; set; }
    public Guid? StylePresetId { get; set; }
    public List<string> ReferenceImagePaths { get; set; } = new();
    public bool IsUpscaled { get; set; }

    /// <summary>
    /// The three preset ids and IsUpscaled are not on the request, so they keep their defaults
    /// (null and false) here; a null path list becomes an empty one.
    /// </summary>
    public static RegenerateSnapshot From(RenderRequest request, IEnumerable<string>? referenceImagePaths) => new()
    {
        Model = request.Model,
        Quality = request.Quality,
        AspectRatio = request.AspectRatio,
        Prompt = request.Prompt,
        UserPrompt = request.UserPrompt,
        StylePrompt = request.StylePrompt,
        ScenePrompt = request.ScenePrompt,
        ReferenceStyleDescription = request.ReferenceStyleDescription,
        UseEdges = request.UseEdges,
        UseDepth = request.UseDepth,
        UseIdPass = request.UseIdPass,
        EnableTranslation = request.EnableTranslation,
        ReferenceImagePaths = referenceImagePaths?.ToList() ?? new(),
    };

    /// <summary>
    /// Base64 image fields stay empty; only counts are set, e.g. three reference paths with
    /// UseEdges and UseIdPass on give ReferenceImageCount 3 and GeometryControlImageCount 2.
    /// </summary>
    public RenderRequest ToRenderRequest() => new()
    {
        Model = Model,
        Quality = Quality,
        AspectRatio = AspectRatio,
        Prompt = Prompt,
        UserPrompt = UserPrompt,
        StylePrompt = StylePrompt,
        ScenePrompt = ScenePrompt,
        ReferenceStyleDescription = ReferenceStyleDescription,
        UseEdges = UseEdges,
        UseDepth = UseDepth,
        UseIdPass = UseIdPass,
        EnableTranslation = EnableTranslation,
        ReferenceImageCount = ReferenceImagePaths.Count,
        GeometryControlImageCount = new[] { UseEdges, UseDepth, UseIdPass }.Count(used => used),
    };

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The snapshot in <paramref name="payload"/>, or null when it is empty or not a snapshot.</summary>
    public static RegenerateSnapshot? TryDeserialize(string? payload)
    {
        // Null, empty and whitespace payloads return null without trying to parse.
        if (string.IsNullOrWhiteSpace(payload))
            return null;

        try
        {
            // A payload that is the JSON literal null also yields null here.
            return JsonSerializer.Deserialize<RegenerateSnapshot>(payload, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
