using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// 보정 슬라이더의 「드래그 1회 = 되돌리기 1단계」 규칙을 한 번만 구현한 도메인 객체.
/// UI 스레드에서 호출하며, 복원(<see cref="RunRestoring"/>) 동안은 저장 스냅샷을 비활성화한다.
/// </summary>
public sealed class AdjustmentUndoHistory
{
    /// <summary>
    /// Once the stack holds 100 entries, the oldest entry is dropped on the next push.
    /// </summary>
    private const int MaxUndoDepth = 100;

    private readonly Stack<ImageProcessingParams> _undoStack = new();
    private ImageProcessingParams? _pendingSnapshot;

    /// <summary>프로그램 복원(Undo/Load) 중에는 저장 스냅샷을 수집하지 않는다.</summary>
    public bool IsRestoring { get; private set; }

    /// <summary>드래그 중 — 커밋되지 않은 편집 시작 스냅샷이 있는가</summary>
    public bool HasPendingSnapshot => _pendingSnapshot != null;

    /// <summary>드래그 시작 시 — 원본 파라미터를 1회만 캡처</summary>
    public void BeginEdit(ImageProcessingParams current)
    {
        if (IsRestoring) return;
        // ??= keeps the state from the start of the drag, so repeated BeginEdit calls during one
        // drag never overwrite it. Clone stops later edits to current from changing the snapshot.
        _pendingSnapshot ??= current.Clone();
    }

    /// <summary>드래그 종료 시 — 스냅샷과 현재값이 같으면 기록하지 않고, 다르면 Undo에 1회만 기록</summary>
    /// <returns>Undo 스택에 새 항목을 쌓았으면 true</returns>
    public bool EndEdit(ImageProcessingParams current)
    {
        if (IsRestoring || _pendingSnapshot == null)
            return false;

        var first = _pendingSnapshot;
        // Cleared before the comparison, so a drag that ends where it began still closes the
        // pending edit.
        _pendingSnapshot = null;

        if (StatesEqual(first, current))
            return false;

        PushUndoSnapshot(first);
        return true;
    }

    /// <summary>드래그 없이 값이 바뀐 경우(스크립트 등) 남은 임시 스냅샷을 폐기</summary>
    public void ClearPending() => _pendingSnapshot = null;

    /// <summary>변경 이력 전부 폐기 — 초기화(Reset)·이미지 로드 경계</summary>
    public void Clear()
    {
        _pendingSnapshot = null;
        _undoStack.Clear();
    }

    /// <summary>Undo 대상 스냅샷을 꺼내고 임시 스냅샷을 폐기. 스택이 비면 null</summary>
    public ImageProcessingParams? PopUndoSnapshot()
    {
        // Dropping the pending snapshot stops an unfinished drag from later recording the state
        // from before the undo.
        _pendingSnapshot = null;
        return _undoStack.Count > 0 ? _undoStack.Pop() : null;
    }

    /// <summary>
    /// 복원 작업을 저장 비활성화 구간에서만 실행.
    /// async 계열 복원은 ViewModel이 <see cref="IsRestoring"/>를 직접 켜고 await 전체를 감싼다.
    /// </summary>
    public void RunRestoring(Action restore)
    {
        IsRestoring = true;
        try
        {
            restore();
        }
        finally
        {
            IsRestoring = false;
        }
    }

    private void PushUndoSnapshot(ImageProcessingParams snapshot)
    {
        _undoStack.Push(snapshot);
        if (_undoStack.Count <= MaxUndoDepth)
            return;

        // Stack enumerates newest first, so Take keeps the newest 100. Reverse makes the pushes
        // restore the newest on top. For example, 101 entries become 100.
        var items = _undoStack.Take(MaxUndoDepth).Reverse().ToArray();
        _undoStack.Clear();
        foreach (var item in items)
            _undoStack.Push(item);
    }

    /// <summary>
    /// Only these fields count. A change limited to any other field is treated as no change and is
    /// not recorded.
    /// </summary>
    private static bool StatesEqual(ImageProcessingParams left, ImageProcessingParams right) =>
        left.Brightness    == right.Brightness    &&
        left.Contrast      == right.Contrast      &&
        left.BasicToneShadows == right.BasicToneShadows &&
        left.Temperature   == right.Temperature   &&
        left.Tint          == right.Tint          &&
        left.Vibrance      == right.Vibrance      &&
        left.Saturation    == right.Saturation    &&
        left.BloomIntensity  == right.BloomIntensity  &&
        left.BloomRadius     == right.BloomRadius     &&
        left.VignetteAmount  == right.VignetteAmount  &&
        left.CurveEnabled  == right.CurveEnabled  &&
        left.Shadows       == right.Shadows       &&
        left.Midtones      == right.Midtones      &&
        left.Lights        == right.Lights        &&
        left.Whites        == right.Whites        &&
        left.Highlights    == right.Highlights;
}
