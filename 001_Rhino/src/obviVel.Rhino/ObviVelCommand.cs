using obviVel.Rhino.UI;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace obviVel.Rhino;

/// <summary>
/// The obviVel command: opens the docked main panel.
/// </summary>
public class ObviVelCommand : Command
{
    public override string EnglishName => "obviVel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(typeof(MainPanelView).GUID);
        return Result.Success;
    }
}
