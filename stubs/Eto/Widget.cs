// Stand-in for Eto.Widget: base of controls, images, fonts and timers, with the dispose pattern.
namespace Eto;

public abstract class Widget : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }
        Dispose(true);
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
