/*
 * Queues an action on the Eto UI loop and runs it only if the owning control has not been
 * disposed, checking both before queuing and again when the action runs.
 */
using System;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>Defers work past current layout/events; skips if the control was closed first.</summary>
internal static class UiDispatch
{
    public static void AsyncInvokeIfAlive(Func<bool> isDisposed, Action action)
    {
        var app = Application.Instance;
        AsyncInvokeIfAlive(isDisposed, action, callback => app.AsyncInvoke(callback));
    }

    /// <summary>
    /// The schedule parameter is the queuing mechanism itself; the public overload passes
    /// Application.AsyncInvoke, and any other scheduler can be supplied in its place.
    /// </summary>
    internal static void AsyncInvokeIfAlive(
        Func<bool> isDisposed,
        Action action,
        Action<Action> schedule
    )
    {
        if (isDisposed())
            return;

        schedule(() =>
        {
            // Re-checked because the control can be disposed between queuing and execution; the
            // first check only avoids queuing work that is already moot.
            if (isDisposed())
                return;
            action();
        });
    }
}
