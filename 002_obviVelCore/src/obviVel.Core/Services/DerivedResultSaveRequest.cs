namespace obviVel.Core.Services;

using obviVel.Core.Models;

/// <summary>
/// 출력 이미지 파생 작업(RE-RENDER·FAST EDIT) 저장 요청.
/// ViewModel 이 결과 Base64 와 이전 메타데이터를 채워 넘기면
/// <see cref="DerivedResultPersister"/> 가 PNG·JSON 을 디스크에 기록하고 갱신된 메타데이터를 반환한다.
/// </summary>
public sealed record DerivedResultSaveRequest(
    string ImageBase64,
    string StemSuffix,
    string DefaultStem,
    string? Prompt,
    string? Payload,
    RenderingMetadata? Previous,
    bool SourceIsPreviousResult = false);
