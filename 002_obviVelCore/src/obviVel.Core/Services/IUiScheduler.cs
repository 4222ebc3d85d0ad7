/*
 * Tells whether code runs on the UI thread, and posts actions there.
 */
namespace obviVel.Core.Services;

public interface IUiScheduler
{
    bool IsOnUiThread { get; }
    void Post(Action action);
}
