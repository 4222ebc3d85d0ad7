using System;
using obviVel.Core.Services;
using Eto.Forms;

namespace obviVel.Rhino.Services
{
    /// <summary>
    /// Eto-backed scheduler for panels. Marshals posted work back onto the Eto UI
    /// thread via Application.AsyncInvoke so the view can mutate widgets safely from any
    /// AI worker continuation.
    /// </summary>
    public sealed class EtoUiScheduler : IUiScheduler
    {
        public bool IsOnUiThread => Application.Instance == null || Application.Instance.IsUIThread;

        public void Post(Action action)
        {
            var app = Application.Instance;
            // With no Eto application, the action runs synchronously on the caller's thread,
            // matching IsOnUiThread reporting true.
            if (app == null)
            {
                action();
                return;
            }
            // Returns before the action runs.
            app.AsyncInvoke(action);
        }
    }
}
