namespace obviVel.Core.Services;

/// <summary>
/// Single-threaded state machine that prevents overlapping renders and remembers
/// when a Run was blocked while one was already active.
/// </summary>
public sealed class ProcessingReentryGate
{
    private bool _isProcessing;
    private bool _hasPending;

    public bool IsProcessing => _isProcessing;

    /// <summary>
    /// Begins a render. Returns false (and remembers a pending re-run) when one is
    /// already in flight; otherwise claims the gate and returns true.
    /// </summary>
    public bool TryBegin()
    {
        if (_isProcessing)
        {
            // Any number of blocked calls collapse into one pending flag, so at most one re-run
            // follows.
            _hasPending = true;
            return false;
        }

        _isProcessing = true;
        return true;
    }

    /// <summary>
    /// Ends the current render. Clears the flag before returning so a queued Run's
    /// validation still passes when the caller is about to re-enter; consumes any
    /// pending input and reports whether the caller should re-enter.
    /// </summary>
    public bool EndAndShouldReenter()
    {
        // Cleared first so the caller's re-entering TryBegin succeeds instead of just setting
        // pending again.
        _isProcessing = false;
        if (!_hasPending)
        {
            return false;
        }

        _hasPending = false;
        return true;
    }
}
