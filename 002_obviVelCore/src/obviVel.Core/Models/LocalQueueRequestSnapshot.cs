/*
 * Stores a queued render's inputs as plain values, with images kept as keys rather than data.
 * ToRenderRequest finds the aspect ratio by matching each enum value's text, so an unknown string
 * gives the enum's default value. It counts the true geometry flags: UseEdges and UseIdPass set
 * give 2.
 */
namespace obviVel.Core.Models;

/// <summary>
/// Everything a queued render needs, stored with the queue item. Image keys are paths relative
/// to the item's folder (e.g. "images/viewport.jpg").
/// </summary>
public class LocalQueueRequestSnapshot
{
    public Guid? CategoryId { get; set; }
    public Guid? SceneId { get; set; }
    public Guid? StyleId { get; set; }
    public string UserPrompt { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string? StylePrompt { get; set; }
    public string? ScenePrompt { get; set; }
    public string? ReferenceStyleDescription { get; set; }
    public string? ViewportName { get; set; }
    public string ViewportImageKey { get; set; } = "";
    public string? EdgesImageKey { get; set; }
    public string? DepthImageKey { get; set; }
    public string? IdPassImageKey { get; set; }
    public List<string> ReferenceImageKeys { get; set; } = new();
    public bool UseEdges { get; set; }
    public bool UseDepth { get; set; }
    public bool UseIdPass { get; set; }
    public bool EnableTranslation { get; set; }

    /// <summary>Wire token, see <see cref="QueueQuality"/>.</summary>
    public string Quality { get; set; } = QueueQuality.FromQualityLevel(QualityLevel.Medium);
    /// <summary>
    /// ToRenderRequest reads this and not the Quality string, so the two are set together.
    /// </summary>
    public QualityLevel QualityLevel { get; set; } = QualityLevel.Medium;
    /// <summary>
    /// New snapshots start on the catalog's default model.
    /// </summary>
    public string Model { get; set; } = ImageModelCatalog.Default.Id;

    /// <summary>"1:1", "16:9", ... (<see cref="AspectRatioExtensions.ToAspectRatioString"/>).</summary>
    public string AspectRatio { get; set; } = "1:1";

    /// <summary>The render this snapshot describes, without its images.</summary>
    public RenderRequest ToRenderRequest() => new()
    {
        Model = Model,
        Prompt = Prompt,
        UserPrompt = UserPrompt,
        StylePrompt = StylePrompt,
        ScenePrompt = ScenePrompt,
        ReferenceStyleDescription = ReferenceStyleDescription,
        Quality = QualityLevel,
        AspectRatio = Enum.GetValues<Models.AspectRatio>().FirstOrDefault(a => a.ToAspectRatioString() == AspectRatio),
        UseEdges = UseEdges,
        UseDepth = UseDepth,
        UseIdPass = UseIdPass,
        EnableTranslation = EnableTranslation,
        ReferenceImageCount = ReferenceImageKeys.Count,
        GeometryControlImageCount = new[] { UseEdges, UseDepth, UseIdPass }.Count(used => used),
    };
}
