namespace obviVel.Core.ViewModels;

/// <summary>
/// Members are numbered from 0 in declaration order (Ready is 0, Other is 3), so inserting or
/// reordering members changes their numbers.
/// </summary>
public enum MainPanelStatusKind
{
    Ready,
    AddedToQueue,
    GeneratingQueue,
    Other,
}

/// <summary>대기열 표시 방식 — 목록 또는 이미지.</summary>
public enum QueueListViewMode
{
    List,
    Images,
}

/// <summary>연결이 끊긴 작업의 수동 회복 진행 상태.</summary>
public enum QueueRecoveryStatus
{
    /// <summary>기회 있음 — [회복] 클릭 가능.</summary>
    Pending,
    /// <summary>회복 진행 중.</summary>
    Recovering,
    /// <summary>회복 성공 — 결과 다운로드 대기.</summary>
    Recovered,
    /// <summary>서버에 작업 없음.</summary>
    Expired,
    /// <summary>회복 실패 — 수동 [재시도] 가능.</summary>
    Failed,
    /// <summary>회복 중 오류 — ErrorMessage 표시.</summary>
    Error,
}
