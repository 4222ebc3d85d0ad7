namespace obviVel.Core.Models;

/// <summary>
/// Naming of the files saved beside a render: <c>{stem}.png</c>, <c>{stem}.json</c> and the
/// companion images <c>{stem}_source</c>, <c>_map</c>, <c>_depth</c>, <c>_idpass</c>, <c>_style</c>.
/// </summary>
public static class RenderingFileNames
{
    public static IReadOnlyList<string> CompanionSuffixes { get; } = ["_source", "_map", "_depth", "_idpass", "_style"];

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp"];

    /// <summary>True for a companion image (not a render) by its file name.</summary>
    public static bool IsCompanionFileName(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        return CompanionSuffixes.Any(s => stem.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsCompanionImage(string path)
        => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The lower-case image extension of <paramref name="path"/>, or ".png" when it has none.</summary>
    public static string ResolveCompanionExtension(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ImageExtensions.Contains(ext) ? ext : ".png";
    }
}
