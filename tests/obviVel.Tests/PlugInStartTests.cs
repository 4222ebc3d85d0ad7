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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("obvivel-cfg").FullName);
        var scene = Path.Combine(AppContext.BaseDirectory, "example.scene");

        var docked = ui.Run(() =>
        {
            var window = new HostWindow();
            RhinoDoc.OpenFile(scene);
            var plugIn = PlugInLoader.Load(typeof(ObviVelPlugIn).Assembly);
            window.Execute("obviVel");
            var panels = Descendants(window).OfType<MainPanelView>().ToList();
            PlugInLoader.Shutdown(plugIn);
            window.Close();
            return panels;
        });

        Assert.Single(docked);
    }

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
