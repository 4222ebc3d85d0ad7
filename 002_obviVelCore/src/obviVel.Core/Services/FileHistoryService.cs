/*
 * Builds a newest-first list of past renders from a folder. Each PNG that is not a companion file
 * becomes one metadata entry, linked to its same-named companion images and an optional JSON
 * sidecar, whose deserialized snapshot supplies the prompt. A missing folder yields an empty list,
 * not an error.
 */
using System.IO;
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public class FileHistoryService : IHistoryService
{
    public IReadOnlyList<RenderingMetadata> LoadHistory(string folder, int maxCount = 100)
    {
        if (!Directory.Exists(folder))
            return Array.Empty<RenderingMetadata>();

        // Sorting by last write time comes before Take, so maxCount keeps the most recent renders;
        // for example, 150 PNGs with the default of 100 drops the 50 oldest.
        return Directory.GetFiles(folder, "*.png")
            .Where(f => !RenderingFileNames.IsCompanionFileName(f))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(maxCount)
            .Select(f => BuildMetadata(f, folder))
            .ToList();
    }

    private static RenderingMetadata BuildMetadata(FileInfo renderFile, string folder)
    {
        var baseName = Path.GetFileNameWithoutExtension(renderFile.Name);
        var payload = ReadSidecarJson(folder, baseName);
        return new RenderingMetadata
        {
            RenderPath = renderFile.FullName,
            SourcePath = FindCompanion(folder, baseName, "_source"),
            MapPath = FindCompanion(folder, baseName, "_map"),
            DepthPath = FindCompanion(folder, baseName, "_depth"),
            IdPassPath = FindCompanion(folder, baseName, "_idpass"),
            StylePath = FindCompanion(folder, baseName, "_style"),
            Prompt = RestorePrompt(payload),
            Payload = payload,
            Timestamp = renderFile.LastWriteTime
        };
    }

    private static string? FindCompanion(string folder, string baseName, string suffix)
    {
        if (!Directory.Exists(folder))
            return null;

        // For render "abc.png" and suffix "_depth" the pattern is "abc_depth.*"; the first
        // enumerated match that IsCompanionImage accepts wins, and null means none.
        return Directory.EnumerateFiles(folder, baseName + suffix + ".*")
            .FirstOrDefault(RenderingFileNames.IsCompanionImage);
    }

    private static string? ReadSidecarJson(string folder, string baseName)
    {
        var jsonPath = Path.Combine(folder, baseName + ".json");
        if (!File.Exists(jsonPath))
            return null;

        // A sidecar that cannot be read is treated like a missing one, so it yields a null payload
        // and prompt.
        try
        {
            return File.ReadAllText(jsonPath);
        }
        catch
        {
            return null;
        }
    }

    private static string? RestorePrompt(string? payload)
    {
        return RegenerateSnapshot.TryDeserialize(payload)?.Prompt;
    }
}
