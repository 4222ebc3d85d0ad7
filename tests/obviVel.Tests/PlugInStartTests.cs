/*
 * Runs the host end to end on the UI fixture's thread. It opens a scene, loads the plug-in
 * assembly and runs the obviVel command. It then checks that exactly one MainPanelView was docked
 * in the window. It also checks that a saved UseSafeFrame setting was passed to the new document's
 * render settings. Settings are read from a temporary config folder given through XDG_CONFIG_HOME.
 */
using Xunit;
using Eto.Forms;
using obviVel.Rhino;
using obviVel.Rhino.UI;
using obviVel.Tests.Support;
using Rhino;
using RhinoHost;

namespace obviVel.Tests;

[Collection(EtoUiFixture.Name)]
public class PlugInStartTests(EtoUiFixture ui)
{
    [Fact]
    public void HostLoadsPlugInAndObviVelCommandDocksMainPanel()
    {
        var config = Directory.CreateTempSubdirectory("obvivel-cfg").FullName;
        // The settings file written below is found under this directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Safe Frame was left on last time: the panel hands it to the new document as it shows it.
        Directory.CreateDirectory(Path.Combine(config, "obviVel-rhinohost"));
        File.WriteAllText(Path.Combine(config, "obviVel-rhinohost", "obviVel.Rhino.settings.json"), """{"UseSafeFrame": "true"}""");
        var scene = Path.Combine(AppContext.BaseDirectory, "example.scene");

        // Every host and Eto call runs inside ui.Run. The results come back as a tuple, so the
        // asserts run after the window is shut down.
        var docked = ui.Run(() =>
        {
            var window = new HostWindow();
            RhinoDoc.OpenFile(scene);
            var plugIn = PlugInLoader.Load(typeof(ObviVelPlugIn).Assembly);
            window.Execute("obviVel");
            var panels = Descendants(window).OfType<MainPanelView>().ToList();
            var safeFrame = RhinoDoc.ActiveDoc!.RenderSettings.SafeFrame.Enabled;
            // The plug-in is shut down before the window closes.
            PlugInLoader.Shutdown(plugIn);
            window.Close();
            return (panels, safeFrame);
        });

        Assert.Single(docked.panels);
        Assert.True(docked.safeFrame);
    }

    /// <summary>
    /// Walks the control tree depth first, yielding each control before its children. It looks into
    /// Panel content, TableLayout cells and StackLayout items. Any other control is a leaf, and
    /// empty cells are skipped by OfType.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
    {
        yield return control;
        var children = control switch
        {
            Panel { Content: { } content } => [content],
            TableLayout table => table.Rows.SelectMany(row => row.Cells).Select(cell => cell.Control).OfType<Control>(),
            StackLayout stack => stack.Items.Select(item => item.Control).OfType<Control>(),
            _ => []
        };
        foreach (var child in children.SelectMany(Descendants))
            yield return child;
    }
}
