/*
 * Writes one finished render to a folder. It conforms the returned image to the catalog's size for
 * the requested model, quality and aspect ratio, and serializes a snapshot of the request with the
 * three preset ids. It then writes the PNG and JSON, the first reference image as the style copy,
 * and the capture passes in order. It returns the written paths together with the prompt and the
 * JSON text, with a null path for each companion that was not written.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>Saves a finished render as <c>stem.png</c> (conformed to the requested size) +
/// <c>stem.json</c> (<see cref="RegenerateSnapshot"/>) with the companion images
/// (<c>_source</c>, <c>_map</c>, <c>_depth</c>, <c>_idpass</c>, <c>_style</c>) that
/// <see cref="FileHistoryService"/> and the result window read.</summary>
internal sealed class RenderResultWriter
{
    /// <summary>
    /// Not read within this class; callers supply the folder to SaveAsync.
    /// </summary>
    public static string DefaultSaveFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Rhino_AIRenders");

    private readonly IImageConformService _imageConform;
    private readonly IModelCatalog _catalog;

    public RenderResultWriter(IImageConformService imageConform, IModelCatalog catalog)
    {
        _imageConform = imageConform;
        _catalog = catalog;
    }

    public async Task<RenderingMetadata> SaveAsync(
        string folder,
        string stem,
        RenderResponse response,
        RenderRequest request,
        IReadOnlyList<string> referencePaths,
        Guid? categoryPresetId,
        Guid? scenePresetId,
        Guid? stylePresetId,
        DateTime timestamp,
        CancellationToken ct)
    {
        // The target size depends only on model, quality and aspect ratio, not on the size the
        // service returned.
        var dims = _catalog.GetDimensions(request.Model, request.Quality, request.AspectRatio);
        var png = _imageConform.ConformToTarget(response.ImageBase64, dims.Width, dims.Height);
        // Preset ids are not part of the request, so they are set on the snapshot after it is
        // built and before it is serialized.
        var snapshot = RegenerateSnapshot.From(request, referencePaths);
        snapshot.CategoryPresetId = categoryPresetId;
        snapshot.ScenePresetId = scenePresetId;
        snapshot.StylePresetId = stylePresetId;
        var payload = snapshot.Serialize();

        // Creates missing parent folders too, and does nothing when the folder exists.
        Directory.CreateDirectory(folder);
        var renderPath = Path.Combine(folder, stem + ".png");
        // Files with the same stem are replaced: both writes create or truncate.
        await File.WriteAllBytesAsync(renderPath, Convert.FromBase64String(png), ct);
        await File.WriteAllTextAsync(Path.Combine(folder, stem + ".json"), payload, ct);

        string? stylePath = null;
        // Only the first reference is kept as the style image. The copy is synchronous, ignores
        // the token and overwrites an earlier _style file, and its extension comes from the
        // reference's own path.
        if (referencePaths.Count > 0)
        {
            stylePath = Path.Combine(folder, stem + "_style" + RenderingFileNames.ResolveCompanionExtension(referencePaths[0]));
            File.Copy(referencePaths[0], stylePath, overwrite: true);
        }

        // Companions are written one after another in this order, and each is null when its image
        // string is null or empty (for example, a pass turned off or no capture).
        return new RenderingMetadata
        {
            RenderPath = renderPath,
            SourcePath = await WriteCompanionAsync(folder, stem, "_source", request.SourceImageBase64, ct),
            MapPath = await WriteCompanionAsync(folder, stem, "_map", request.EdgesImageBase64, ct),
            DepthPath = await WriteCompanionAsync(folder, stem, "_depth", request.DepthImageBase64, ct),
            IdPassPath = await WriteCompanionAsync(folder, stem, "_idpass", request.IdPassImageBase64, ct),
            StylePath = stylePath,
            Prompt = request.Prompt,
            Payload = payload,
            Timestamp = timestamp,
        };
    }

    /// <summary>
    /// Decodes the base64 text and picks the extension from the first bytes. FF D8 FF gives ".jpg",
    /// and anything else, including data shorter than three bytes, gives ".png" without checking
    /// further. Text that is not valid base64 throws FormatException before any file is written.
    /// </summary>
    private static async Task<string?> WriteCompanionAsync(string folder, string stem, string suffix, string? base64, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(base64))
            return null;

        var bytes = Convert.FromBase64String(base64);
        var isJpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        var path = Path.Combine(folder, stem + suffix + (isJpeg ? ".jpg" : ".png"));
        await File.WriteAllBytesAsync(path, bytes, ct);
        return path;
    }
}
