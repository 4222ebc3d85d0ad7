/*
 * Runs each posted action immediately on the calling thread and always reports being on the UI
 * thread.
 */
using System;

namespace obviVel.Core.Services;

public sealed class InlineUiScheduler : IUiScheduler
{
    private InlineUiScheduler()
    {
    }

    public static InlineUiScheduler Instance { get; } = new();

    public bool IsOnUiThread => true;

    public void Post(Action action)
    {
        action();
    }
}
