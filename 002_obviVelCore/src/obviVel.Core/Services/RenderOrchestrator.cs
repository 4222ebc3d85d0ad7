/*
 * Runs one generation for the caller and fills the RenderRequest held in the orchestration request
 * in place as it goes, so each later step and the saved snapshot see what the earlier steps set.
 * Capture passes, encoded reference images and a translated prompt are written into it before it
 * is submitted; the response and the request then go to RenderResultWriter. Progress climbs
 * through fixed fractions (0.02 capture, 0.08 translation, 0.15 submit, 0.15 to 0.95 during the
 * job, 1.0 after saving). A missing sign-in is the only failure returned as an outcome; every
 * other failure propagates as an exception.
 */
using obviVel.Core.Models;
using obviVel.Core.Services.Api;
using obviVel.Core.ViewModels;

namespace obviVel.Core.Services;

/// <summary>
/// The Generate button: sign-in check → viewport capture → reference images → optional
/// translation of the user prompt → render job with progress → conformed PNG + JSON
/// snapshot + companion images in the save folder.
/// </summary>
public sealed class RenderOrchestrator : IRenderOrchestrator
{
    /// <summary>
    /// Progress reported just before the job is submitted; job progress is added on top of it.
    /// </summary>
    private const double SubmitFraction = 0.15;
    /// <summary>
    /// Share of the bar the job's 0..100 percent spans. For example, job progress 50 gives 0.15 +
    /// 0.8 × 50 / 100 = 0.55. At 100 it reaches 0.95, and the last 0.05 is only reached after the
    /// files are written.
    /// </summary>
    private const double JobSpan = 0.8;

    private readonly IAuthService _authService;
    private readonly ICaptureService _captureService;
    private readonly IRenderApiClient _api;
    private readonly RenderResultWriter _writer;
    private readonly ILocalizer _localizer;

    public RenderOrchestrator(
        IAuthService authService,
        ICaptureService captureService,
        IRenderApiClient api,
        IImageConformService imageConform,
        IModelCatalog catalog,
        ILocalizer localizer)
    {
        _authService = authService;
        _captureService = captureService;
        _api = api;
        // Built here from the injected services rather than injected itself, so the writer shares
        // this orchestrator's lifetime.
        _writer = new RenderResultWriter(imageConform, catalog);
        _localizer = localizer;
    }

    public async Task<RenderOrchestrationResult> ExecuteAsync(
        RenderOrchestrationRequest request,
        IProgress<RenderProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Metadata is null in this outcome, so callers must check Outcome before reading it.
        if (!await _authService.EnsureAuthenticatedAsync(cancellationToken))
            return new RenderOrchestrationResult(null!, RenderOrchestrationOutcome.RequiresLogin);

        var render = request.Request;
        if (request.Capture != null)
        {
            // Capture stays on the caller's (UI) thread: nothing above leaves it.
            progress?.Report(new RenderProgress(0.02, _localizer.Get("Capturing")));
            var captured = _captureService.Capture(request.Capture);
            if (string.IsNullOrEmpty(captured.SourceBase64))
                throw new InvalidOperationException("Failed to capture viewport");

            render.SourceImageBase64 = captured.SourceBase64;
            // A pass whose flag is off is set to null rather than left at any value the request
            // already held, so it is neither sent nor saved as a companion.
            render.EdgesImageBase64 = render.UseEdges ? captured.EdgesBase64 : null;
            render.DepthImageBase64 = render.UseDepth ? captured.DepthBase64 : null;
            render.IdPassImageBase64 = render.UseIdPass ? captured.IdPassBase64 : null;
        }

        // Paths whose file is gone are dropped silently. The filtered list is also what the writer
        // receives, so the snapshot and the _style copy only name files that existed.
        var referencePaths = request.ReferenceImagePaths.Where(File.Exists).ToList();
        // Cleared first so the list holds exactly the images read now, even when the request
        // object already carried images.
        render.ReferenceImageBase64s.Clear();
        foreach (var path in referencePaths)
            render.ReferenceImageBase64s.Add(Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken)));
        // Counted from the images actually read, so missing files lower the count sent to
        // translation and the job.
        render.ReferenceImageCount = render.ReferenceImageBase64s.Count;

        if (render.EnableTranslation && !string.IsNullOrWhiteSpace(render.UserPrompt))
        {
            progress?.Report(new RenderProgress(0.08, _localizer.Get("StatusTranslating")));
            var translated = await _api.TranslateAsync(
                render.UserPrompt, render.ReferenceImageCount, render.GeometryControlImageCount, cancellationToken);
            // A blank translation keeps the existing prompt instead of rebuilding it from nothing.
            if (!string.IsNullOrWhiteSpace(translated))
                render.Prompt = request.RebuildPromptForTranslatedUserPrompt(translated);
        }

        progress?.Report(new RenderProgress(SubmitFraction, _localizer.Get("JobPrefixRendering")));
        // Reports go straight to the callback on whatever thread the API client reports from,
        // because no synchronization context is captured as Progress<T> would do. Job percentages
        // outside 0..100 are clamped, so the bar stays within 0.15..0.95.
        var jobProgress = new ForwardingProgress<RenderJobProgress>(p => progress?.Report(new RenderProgress(
            SubmitFraction + JobSpan * Math.Clamp(p.Progress, 0, 100) / 100.0,
            ResultDialogViewModel.FormatJobStatus(_localizer, "JobPrefixRendering", p))));
        // No catch here: API and cancellation failures reach the caller, and nothing is written in
        // that case.
        var response = await _api.GenerateImageAsync(render, jobProgress, cancellationToken);

        var metadata = await _writer.SaveAsync(
            request.SaveFolder,
            request.FileNameStem,
            response,
            render,
            referencePaths,
            request.CategoryPresetId,
            request.ScenePresetId,
            request.StylePresetId,
            request.Timestamp,
            cancellationToken);

        progress?.Report(new RenderProgress(1.0, _localizer.Get("StatusRenderComplete")));
        return new RenderOrchestrationResult(metadata, RenderOrchestrationOutcome.Completed);
    }

    private sealed class ForwardingProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public ForwardingProgress(Action<T> report) => _report = report;

        public void Report(T value) => _report(value);
    }
}
