/*
 * Drives the render backend's job-based endpoints. Generate, upscale and inpaint each submit a job
 * through the authenticated gateway and then share one polling loop. That loop reads the job
 * status at a fixed interval, reports progress, and then either downloads the finished image or
 * throws a BackendApiException. A job failure maps to 502, or to 429 for an exhausted upstream
 * quota, and running out of attempts maps to 504. Model listing, style analysis and translation
 * are single request-response calls. The poll interval and attempt budget are set once in the
 * constructor and are shared by every polling operation of the instance.
 */
using obviVel.Core.Models;
using obviVel.Core.Models.Api;
using System.Net;
using System.Net.Http.Json;

namespace obviVel.Core.Services.Api;

public sealed class RenderApiClient : IRenderApiClient
{
    /// <summary>
    /// With 300 attempts at 2 seconds, the default budget waits through up to 299 delays, about ten
    /// minutes, plus request time.
    /// </summary>
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
    private const int DefaultMaxPollAttempts = 300;
    private const string UpstreamQuotaExceededErrorCode = "upstream_quota_exceeded";
    private readonly IHttpAuthGateway _gateway;
    private readonly TimeSpan _pollInterval;
    private readonly int _maxPollAttempts;

    public RenderApiClient(
        IHttpAuthGateway gateway,
        TimeSpan? pollInterval = null,
        int maxPollAttempts = DefaultMaxPollAttempts)
    {
        _gateway = gateway;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        // Clamped so the loop always makes at least one status request; 0 and -5 both become 1.
        _maxPollAttempts = Math.Max(1, maxPollAttempts);
    }

    public async Task<IReadOnlyList<ModelInfoDto>> GetModelsAsync(CancellationToken ct = default)
    {
        return await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, _gateway.AbsoluteUrl("/render/models")),
            async response =>
            {
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // A JSON null body yields an empty list.
                return await response.Content.ReadFromJsonAsync<List<ModelInfoDto>>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false) ?? new List<ModelInfoDto>();
            },
            ct).ConfigureAwait(false);
    }

    public Task<RenderResponse> GenerateImageAsync(RenderRequest request, CancellationToken ct = default) =>
        GenerateImageAsync(request, progress: null, onSubmitted: null, ct);

    public Task<RenderResponse> GenerateImageAsync(
        RenderRequest request,
        IProgress<RenderJobProgress>? progress,
        CancellationToken ct = default) =>
        GenerateImageAsync(request, progress, onSubmitted: null, ct);

    public async Task<RenderResponse> GenerateImageAsync(
        RenderRequest request,
        IProgress<RenderJobProgress>? progress,
        Action<Guid>? onSubmitted,
        CancellationToken ct = default)
    {
        var submit = await _gateway.PostAuthorizedJsonAsync<RenderGenerateRequestDto, RenderJobSubmitResponseDto>(
            "/render/generate",
            request.ToDto(),
            ct).ConfigureAwait(false);

        // Invoked once the job exists and before any polling, handing the caller the id that
        // RecoverJobResultAsync accepts to keep waiting for the same job.
        onSubmitted?.Invoke(submit.JobId);

        return await PollUntilCompletedAsync(submit.JobId, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips submission and polls an existing job, with the same attempt budget and result download
    /// as a fresh generate.
    /// </summary>
    public Task<RenderResponse> RecoverJobResultAsync(
        Guid jobId,
        IProgress<RenderJobProgress>? progress = null,
        CancellationToken ct = default) =>
        PollUntilCompletedAsync(jobId, progress, ct);

    public async Task<string> AnalyzeStyleAsync(IReadOnlyList<string> referenceImageBase64s, CancellationToken ct = default)
    {
        var response = await _gateway.PostAuthorizedJsonAsync<StyleAnalyzeRequestDto, StyleAnalyzeResponseDto>(
            "/render/analyze-style",
            new StyleAnalyzeRequestDto
            {
                ReferenceImageBase64s = referenceImageBase64s.ToList(),
            },
            ct).ConfigureAwait(false);

        return response.StyleDescription;
    }

    public async Task<string> TranslateAsync(
        string text,
        int referenceImageCount = 0,
        int geometryControlImageCount = 0,
        CancellationToken ct = default)
    {
        // Null, empty or whitespace-only text is returned unchanged, without a request.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Negative image counts are clamped to 0 before sending, e.g. -2 is sent as 0.
        var response = await _gateway.PostAuthorizedJsonAsync<TranslateRequestDto, TranslateResponseDto>(
            "/render/translate",
            new TranslateRequestDto
            {
                Text = text,
                ReferenceImageCount = Math.Max(0, referenceImageCount),
                GeometryControlImageCount = Math.Max(0, geometryControlImageCount),
            },
            ct).ConfigureAwait(false);

        return response.TranslatedText;
    }

    public Task<string> UpscaleAsync(string imageBase64, string imageSize, UpscaleLevel level, CancellationToken ct = default) =>
        UpscaleAsync(imageBase64, imageSize, level, progress: null, ct);

    public async Task<string> UpscaleAsync(
        string imageBase64,
        string imageSize,
        UpscaleLevel level,
        IProgress<RenderJobProgress>? progress,
        CancellationToken ct = default)
    {
        // Only X2 maps to 2; every other UpscaleLevel value is sent as 4.
        var scale = level == UpscaleLevel.X2 ? 2 : 4;
        var submit = await _gateway.PostAuthorizedJsonAsync<UpscaleRequestDto, RenderJobSubmitResponseDto>(
            "/render/upscale",
            new UpscaleRequestDto
            {
                ImageBase64 = imageBase64,
                ImageSize = imageSize,
                Scale = scale,
            },
            ct).ConfigureAwait(false);

        var result = await PollUntilCompletedAsync(submit.JobId, progress, ct).ConfigureAwait(false);

        // Only the base64 image is kept; the MIME type guessed during download is dropped.
        return result.ImageBase64;
    }

    /// <summary>
    /// Uses the catalog's default model and the "1K" size.
    /// </summary>
    public Task<string> InpaintAsync(
        string imageBase64,
        string maskBase64,
        IReadOnlyList<InpaintRegionDto> regions,
        CancellationToken ct = default) =>
        InpaintAsync(imageBase64, maskBase64, regions, ImageModelCatalog.Default.Id, "1K", progress: null, ct);

    public Task<string> InpaintAsync(
        string imageBase64,
        string maskBase64,
        IReadOnlyList<InpaintRegionDto> regions,
        string modelId,
        string imageSize,
        CancellationToken ct = default) =>
        InpaintAsync(imageBase64, maskBase64, regions, modelId, imageSize, progress: null, ct);

    public async Task<string> InpaintAsync(
        string imageBase64,
        string maskBase64,
        IReadOnlyList<InpaintRegionDto> regions,
        string modelId,
        string imageSize,
        IProgress<RenderJobProgress>? progress,
        CancellationToken ct = default)
    {
        // A blank model id or size falls back to the same defaults as the shortest overload, so
        // empty strings are never sent.
        var submit = await _gateway.PostAuthorizedJsonAsync<InpaintRequestDto, RenderJobSubmitResponseDto>(
            "/render/inpaint",
            new InpaintRequestDto
            {
                Model = string.IsNullOrWhiteSpace(modelId) ? ImageModelCatalog.Default.Id : modelId,
                ImageSize = string.IsNullOrWhiteSpace(imageSize) ? "1K" : imageSize,
                ImageBase64 = imageBase64,
                MaskBase64 = maskBase64,
                Regions = regions,
            },
            ct).ConfigureAwait(false);

        var result = await PollUntilCompletedAsync(submit.JobId, progress, ct).ConfigureAwait(false);

        return result.ImageBase64;
    }

    private async Task<RenderResponse> PollUntilCompletedAsync(
        Guid jobId,
        IProgress<RenderJobProgress>? progress,
        CancellationToken ct)
    {
        // Stays null until the first successful status read. It is only dereferenced after an
        // assignment in the same iteration, because the timeout path continues before reaching the
        // dereference.
        RenderJobStatusResponseDto? status = null;

        for (var attempt = 0; attempt < _maxPollAttempts; attempt++)
        {
            // An OperationCanceledException while the caller's token is not cancelled, such as a
            // per-request timeout, counts as a spent attempt instead of ending the job. A real
            // caller cancellation propagates.
            try
            {
                status = await GetJobStatusAsync(jobId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout on a single poll tick; retry within the overall budget.
                if (attempt < _maxPollAttempts - 1)
                {
                    // There is no delay after the final attempt, so the loop falls straight
                    // through to the timeout exception.
                    await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
                }

                continue;
            }

            // Reported on every successful read before the outcome is checked, so the final
            // succeeded or failed state also reaches the progress sink.
            progress?.Report(new RenderJobProgress(
                status.Operation,
                status.Status,
                status.Progress,
                status.StatusText));

            // Any status other than succeeded, failed or cancelled is treated as still running.
            if (IsSucceeded(status.Status))
            {
                return await DownloadResultAsync(status, ct).ConfigureAwait(false);
            }

            if (IsTerminalFailure(status.Status))
            {
                throw new BackendApiException(
                    GetJobFailureStatusCode(status),
                    BuildJobFailureMessage(status));
            }

            // Avoids a pointless wait after the last attempt; with a budget of 1, one status
            // request is made and then the timeout is thrown.
            if (attempt >= _maxPollAttempts - 1)
            {
                break;
            }

            await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
        }

        // Reached only when every attempt either timed out or saw a non-terminal status.
        throw new BackendApiException(HttpStatusCode.GatewayTimeout, "Render job polling timed out");
    }

    private async Task<RenderJobStatusResponseDto> GetJobStatusAsync(Guid jobId, CancellationToken ct)
    {
        // The :D format writes the id as hyphenated hex digits. A null body throws
        // InvalidOperationException, which the poll loop does not catch, so it ends polling.
        return await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, _gateway.AbsoluteUrl($"/render/jobs/{jobId:D}")),
            async response =>
            {
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<RenderJobStatusResponseDto>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Empty response from /render/jobs/{jobId:D}");
            },
            ct).ConfigureAwait(false);
    }

    private async Task<RenderResponse> DownloadResultAsync(
        RenderJobStatusResponseDto status,
        CancellationToken ct)
    {
        // A succeeded job without a result location is reported as a 502 rather than returning an
        // empty image.
        if (string.IsNullOrWhiteSpace(status.ResultUrl))
        {
            throw new BackendApiException(HttpStatusCode.BadGateway, "Render job completed without a result URL");
        }

        // URLs starting with http or https, in any letter case, are fetched as given; anything
        // else, e.g. /results/abc.png, is resolved through the gateway's base address.
        var resultUrl = status.ResultUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? status.ResultUrl
            : _gateway.AbsoluteUrl(status.ResultUrl);

        // The whole image is buffered in memory and re-encoded as base64 for RenderResponse.
        var bytes = await _gateway.GetByteArrayAsync(resultUrl, ct).ConfigureAwait(false);

        return new RenderResponse
        {
            ImageBase64 = Convert.ToBase64String(bytes),
            MimeType = GuessMimeType(status),
        };
    }

    private static bool IsSucceeded(string status) =>
        status.Equals("succeeded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A job cancelled on the server counts as a failure, so it raises BackendApiException instead
    /// of being polled until the timeout.
    /// </summary>
    private static bool IsTerminalFailure(string status) =>
        status.Equals("failed", StringComparison.OrdinalIgnoreCase)
        || status.Equals("cancelled", StringComparison.OrdinalIgnoreCase);

    // An exhausted upstream quota surfaces as 429 so callers can treat it like a
    // rate limit rather than a generic 5xx.
    private static HttpStatusCode GetJobFailureStatusCode(RenderJobStatusResponseDto status)
    {
        // Any other error code, or a missing one, becomes 502.
        if (!string.Equals(status.ErrorCode, UpstreamQuotaExceededErrorCode, StringComparison.OrdinalIgnoreCase))
        {
            return HttpStatusCode.BadGateway;
        }

        return HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Prefers the detailed error, then the status text, and finally builds a message from the
    /// status, e.g. "Render job cancelled".
    /// </summary>
    private static string BuildJobFailureMessage(RenderJobStatusResponseDto status)
    {
        if (!string.IsNullOrWhiteSpace(status.ErrorDetail))
        {
            return status.ErrorDetail!;
        }

        if (!string.IsNullOrWhiteSpace(status.StatusText))
        {
            return status.StatusText!;
        }

        return $"Render job {status.Status}";
    }

    private static string GuessMimeType(RenderJobStatusResponseDto status)
    {
        // The storage key wins over the URL when present; with neither, the empty key falls
        // through to PNG.
        var key = status.ResultStorageKey ?? status.ResultUrl ?? "";
        if (key.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || key.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            return "image/jpeg";
        }

        if (key.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
        {
            return "image/webp";
        }

        // The default for .png and for any unrecognised or missing extension.
        return "image/png";
    }
}
