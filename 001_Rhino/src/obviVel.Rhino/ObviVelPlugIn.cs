using obviVel.Rhino.DI;
using obviVel.Rhino.UI;
using Rhino.PlugIns;
using Rhino.UI;

namespace obviVel.Rhino;

/// <summary>
/// Rhino entry point: builds the service container and registers the docked main panel.
/// </summary>
public class ObviVelPlugIn : PlugIn
{
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        ServiceBootstrap.Initialize(this);
        Panels.RegisterPanel(this, typeof(MainPanelView), "obviVel", SvgHelper.GetTabIcon(32));
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        ServiceBootstrap.Shutdown();
    }
}
