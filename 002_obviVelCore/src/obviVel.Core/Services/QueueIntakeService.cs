/*
 * Builds a local queue draft from one intake request by capturing the viewport, packaging the
 * captured passes and reference files as relative-path images, and recording their keys in a
 * request snapshot. The capture service supplies base64 images; the required viewport image and
 * any enabled geometry passes are decoded and added first, then readable reference files in the
 * given order. The request's image counts are written back onto the caller's render request before
 * the model catalog estimates credits, so the estimate reflects only the images actually included.
 * Missing or empty capture data for the viewport throws, while optional passes and unusable
 * references are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// Converts UI intake input into a transport-agnostic local queue draft built from a local
/// request snapshot.
/// </summary>
public class QueueIntakeService : IQueueIntakeService
{
    private readonly ICaptureService _captureService;
    private readonly IModelCatalog _catalog;

    public QueueIntakeService(ICaptureService captureService, IModelCatalog catalog)
    {
        _captureService = captureService;
        _catalog = catalog;
    }

    public async Task<LocalQueueDraftRequest> PrepareAsync(QueueIntakeRequest request, CancellationToken ct = default)
    {
        CapturedImages captured = _captureService.Capture(request.Capture);
        // Without a source image there is nothing to queue, so the whole preparation fails here
        // rather than producing a draft with no viewport.
        if (string.IsNullOrEmpty(captured.SourceBase64))
        {
            throw new InvalidOperationException("Failed to capture viewport");
        }

        var renderRequest = request.RenderRequest;
        var images = new List<LocalQueueDraftImage>();

        string viewportKey = AddCaptureImage(images, captured.SourceBase64, "images/viewport.jpg", QueueImageType.Viewport);
        // An optional pass is included only when its flag is on and its data is non-empty;
        // otherwise the key is null, and the snapshot's Use flags below are derived from these
        // keys, so a requested pass with no data ends up disabled.
        string? edgesKey = AddOptionalCaptureImage(images, renderRequest.UseEdges, captured.EdgesBase64, "images/edges.png", QueueImageType.Edges);
        string? depthKey = AddOptionalCaptureImage(images, renderRequest.UseDepth, captured.DepthBase64, "images/depth.png", QueueImageType.Depth);
        string? idPassKey = AddOptionalCaptureImage(images, renderRequest.UseIdPass, captured.IdPassBase64, "images/id-pass.png", QueueImageType.IdPass);

        var referenceKeys = new List<string>();
        for (int i = 0; i < request.ReferencePaths.Count; i++)
        {
            var path = request.ReferencePaths[i];
            // Missing, unreadable or empty reference files are skipped silently instead of failing
            // the draft.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                continue;

            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch { continue; }

            if (bytes.Length == 0) continue;

            // Numbering uses the count of references already kept, so names stay contiguous: three
            // paths where the second is missing yield reference-1 and reference-2.
            var relativePath = $"images/reference-{referenceKeys.Count + 1}{RenderingFileNames.ResolveCompanionExtension(path)}";
            images.Add(new LocalQueueDraftImage(relativePath, bytes, GuessImageMimeType(path)));
            referenceKeys.Add(relativePath);
        }

        var snapshot = new LocalQueueRequestSnapshot
        {
            CategoryId = request.CategoryPresetId,
            SceneId = request.ScenePresetId,
            StyleId = request.StylePresetId,
            UserPrompt = renderRequest.UserPrompt ?? "",
            Prompt = renderRequest.Prompt,
            StylePrompt = renderRequest.StylePrompt,
            ScenePrompt = renderRequest.ScenePrompt,
            ReferenceStyleDescription = renderRequest.ReferenceStyleDescription,
            ViewportName = request.Capture.Viewport?.Name,
            ViewportImageKey = viewportKey,
            EdgesImageKey = edgesKey,
            DepthImageKey = depthKey,
            IdPassImageKey = idPassKey,
            ReferenceImageKeys = referenceKeys,
            UseEdges = edgesKey != null,
            UseDepth = depthKey != null,
            UseIdPass = idPassKey != null,
            EnableTranslation = renderRequest.EnableTranslation,
            Quality = QueueQuality.FromQualityLevel(renderRequest.Quality),
            QualityLevel = renderRequest.Quality,
            Model = renderRequest.Model,
            AspectRatio = renderRequest.AspectRatio.ToAspectRatioString()
        };

        // These writes change the caller's render request, and they must come before
        // EstimateRenderCredits, which reads the request they update.
        renderRequest.ReferenceImageCount = referenceKeys.Count;
        renderRequest.GeometryControlImageCount = CountGeometryControlImages(edgesKey, depthKey, idPassKey);
        var estimatedCredits = _catalog.EstimateRenderCredits(renderRequest);
        // Awaiting an already-completed task returns at once, so all the work above runs
        // synchronously on the calling thread.
        await Task.CompletedTask;

        return new LocalQueueDraftRequest(
            request.FileName,
            snapshot,
            estimatedCredits,
            request.SaveFolder,
            images);
    }

    private static string AddCaptureImage(
        List<LocalQueueDraftImage> images,
        string base64,
        string relativePath,
        QueueImageType type)
    {
        if (string.IsNullOrEmpty(base64))
        {
            throw new InvalidOperationException($"Capture failed for {type}");
        }

        // Invalid base64 makes this throw a FormatException, which propagates out of PrepareAsync.
        byte[] bytes = Convert.FromBase64String(base64);
        // Captured images are typed by their content bytes, while reference files are typed by
        // their file extension.
        images.Add(new LocalQueueDraftImage(relativePath, bytes, GuessImageMimeType(bytes)));
        return relativePath;
    }

    private static string? AddOptionalCaptureImage(
        List<LocalQueueDraftImage> images,
        bool enabled,
        string? base64,
        string relativePath,
        QueueImageType type)
    {
        if (!enabled || string.IsNullOrEmpty(base64))
        {
            return null;
        }

        return AddCaptureImage(images, base64, relativePath, type);
    }

    private static int CountGeometryControlImages(params string?[] keys)
    {
        // Counts only present keys: with edges and depth included and the ID pass null, the result
        // is 2.
        return keys.Count(key => !string.IsNullOrEmpty(key));
    }

    private static string GuessImageMimeType(string path)
    {
        // Lowercasing lets ".JPG" or ".PNG" match; any other extension, or none, falls back to
        // PNG.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };
    }

    /// <summary>
    /// Sniffs image format magic bytes so JPEG bytes are never mislabeled as PNG. Falls back
    /// to PNG only when the signature is unrecognized.
    /// </summary>
    private static string GuessImageMimeType(byte[] bytes)
    {
        // JPEG: FF D8 FF
        if (bytes.Length >= 3
            && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }

        // PNG: 89 50 4E 47 0D 0A 1A 0A
        if (bytes.Length >= 8
            && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
            && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
        {
            return "image/png";
        }

        // WebP: RIFF????WEBP
        if (bytes.Length >= 12
            && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
        {
            return "image/webp";
        }

        return "image/png";
    }
}
