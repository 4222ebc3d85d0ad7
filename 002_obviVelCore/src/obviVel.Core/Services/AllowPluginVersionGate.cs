using System.Threading.Tasks;

namespace obviVel.Core.Services;

/// <summary>
/// No-op <see cref="IPluginVersionGate"/> for flavors without remote version enforcement. Its state
/// is permanently "allowed", so local commands keep running.
/// </summary>
public sealed class AllowPluginVersionGate : IPluginVersionGate
{
    /// <summary>Shared singleton instance.</summary>
    public static AllowPluginVersionGate Instance { get; }
        = new AllowPluginVersionGate(InlineUiScheduler.Instance);

    private readonly IUiScheduler _ui;

    /// <summary>Initializes a new instance that raises state changes through <paramref name="ui"/>.</summary>
    public AllowPluginVersionGate(IUiScheduler ui)
    {
        _ui = ui;
    }

    /// <inheritdoc/>
    public event Action? StateChanged;

    /// <inheritdoc/>
    public string? StatusMessage => null;

    /// <inheritdoc/>
    public string? DownloadUrl => null;

    /// <inheritdoc/>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    private void RaiseStateChanged()
    {
        // The delegate is copied once so the null check, the inline call and the posted lambda all
        // use the same subscriber list, even if a handler unsubscribes in between.
        var handler = StateChanged;
        if (handler == null)
        {
            return;
        }

        // Subscribers always run on the UI thread. They run inline when already there and are
        // posted otherwise.
        if (_ui.IsOnUiThread)
        {
            handler();
        }
        else
        {
            _ui.Post(() => handler());
        }
    }
}
