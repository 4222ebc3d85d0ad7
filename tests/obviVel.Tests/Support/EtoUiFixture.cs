using Xunit;
using Eto.Forms;

namespace obviVel.Tests.Support;

// Runs the Eto application's loop on a thread of its own (as the host's main thread does);
// tests hand their UI work to it with Run. Needs a display (README's test command uses xvfb-run).
public sealed class EtoUiFixture : IDisposable
{
    public const string Name = "eto-ui";
    private readonly Application _app;

    public EtoUiFixture()
    {
        Application? app = null;
        // The field can only be set once the UI thread has created the Application.
        using var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            app = new Application();
            ready.Set();
            app.Run();
        }) { IsBackground = true }.Start();
        ready.Wait();
        _app = app!;
    }

    /// <summary>
    /// Runs on the Eto UI thread and blocks until func returns.
    /// </summary>
    public T Run<T>(Func<T> func) => _app.Invoke(func);

    public void Dispose() => _app.Quit();
}

[CollectionDefinition(EtoUiFixture.Name)]
public sealed class EtoUiCollection : ICollectionFixture<EtoUiFixture>
{
}
