namespace obviVel.Core.Services;

/// <summary>
/// 플러그인 버전이 서버 최소 버전보다 낮으면 진행을 차단하기 위한 게이트.
/// </summary>
public interface IPluginVersionGate
{
    /// <summary>강제 업데이트 state 변화. UI 구독 용.</summary>
    event Action? StateChanged;

    /// <summary>현재 차단 중이면 사용자 표시용 메시지. 정상이면 null.</summary>
    string? StatusMessage { get; }

    /// <summary>차단 중일 때 열 다운로드 URL. 정상이면 null.</summary>
    string? DownloadUrl { get; }

    /// <summary>수동 재확인.</summary>
    Task RefreshAsync(CancellationToken ct = default);
}
