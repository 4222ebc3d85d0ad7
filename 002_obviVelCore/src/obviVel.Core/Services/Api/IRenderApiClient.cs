using obviVel.Core.Models;
using obviVel.Core.Models.Api;

namespace obviVel.Core.Services.Api;

/// <summary>게이트웨이 이미지 API.</summary>
public interface IRenderApiClient
{
    Task<IReadOnlyList<ModelInfoDto>> GetModelsAsync(CancellationToken ct = default);

    /// <summary>
    /// 이미지 생성 요청. 진행 상황은 <see cref="RenderJobProgress"/> 로 보고됨.
    /// 연결이 끊긴 경우 [RecoverJobResultAsync]로 결과 추출.
    /// </summary>
    Task<RenderResponse> GenerateImageAsync(RenderRequest request, CancellationToken ct = default);
    /// <summary>
    /// Progress is required here and no jobId callback is taken, so if the connection drops the
    /// caller has no jobId for RecoverJobResultAsync. Use the onSubmitted overload when recovery
    /// matters.
    /// </summary>
    Task<RenderResponse> GenerateImageAsync(RenderRequest request, IProgress<RenderJobProgress> progress, CancellationToken ct = default);
    /// <summary>
    /// 접수 시 <paramref name="onSubmitted"/> 로 jobId 통지. 연결이 끊겨도 호출자가
    /// jobId 로 결과 추출 가능.
    /// </summary>
    Task<RenderResponse> GenerateImageAsync(RenderRequest request, IProgress<RenderJobProgress>? progress, Action<Guid>? onSubmitted, CancellationToken ct = default);

    /// <summary>서버에 남은 job을 jobId로 조회해 완료된 응답을 추출.</summary>
    Task<RenderResponse> RecoverJobResultAsync(Guid jobId, IProgress<RenderJobProgress>? progress = null, CancellationToken ct = default);

    /// <summary>레퍼런스 이미지들을 함께 보내 어울리는 스타일을 추천.</summary>
    Task<string> AnalyzeStyleAsync(IReadOnlyList<string> referenceImageBase64s, CancellationToken ct = default);

    /// <summary>프롬프트를 영어로 번역.</summary>
    Task<string> TranslateAsync(string text, int referenceImageCount = 0, int geometryControlImageCount = 0, CancellationToken ct = default);

    /// <summary>결과 이미지를 [level]에 따라 업스케일. <paramref name="imageSize"/>는 원본 이미지의 image_size (예 "1536x1024").
    /// progress 미지정 시 진행률 미표시.</summary>
    Task<string> UpscaleAsync(string imageBase64, string imageSize, UpscaleLevel level, IProgress<RenderJobProgress>? progress, CancellationToken ct = default);

    /// <summary>
    /// Takes no progress, so no progress is shown during the upscale.
    /// </summary>
    Task<string> UpscaleAsync(string imageBase64, string imageSize, UpscaleLevel level, CancellationToken ct = default);

    /// <summary>마스크 영역을 지정된 영역 정보에 따라 다시 그림.</summary>
    Task<string> InpaintAsync(string imageBase64, string maskBase64, IReadOnlyList<InpaintRegionDto> regions, CancellationToken ct = default);

    /// <summary>
    /// Passes the model id and the original image_size explicitly, with no progress reporting.
    /// </summary>
    Task<string> InpaintAsync(string imageBase64, string maskBase64, IReadOnlyList<InpaintRegionDto> regions, string modelId, string imageSize, CancellationToken ct = default);

    /// <summary>
    /// Same as the overload above, with progress reporting added. Progress may be null.
    /// </summary>
    Task<string> InpaintAsync(string imageBase64, string maskBase64, IReadOnlyList<InpaintRegionDto> regions, string modelId, string imageSize, IProgress<RenderJobProgress>? progress, CancellationToken ct = default);
}
