/*
 * Runs a full Generate through the plug-in's real service container against the test backend. It
 * signs in, points the save folder at a temporary directory, picks a viewport and a set of passes,
 * and runs the render command on the UI thread. It then reads the saved folder back through
 * FileHistoryService. The render and its enabled passes must be saved under one stem at the
 * expected size, with a matching JSON snapshot and prompt. Everything set up here is process-wide,
 * so Shutdown in finally always runs.
 */
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Core.DI;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino;
using obviVel.Rhino.DI;
using obviVel.Tests.Support;
using Rhino;
using Xunit;

namespace obviVel.Tests;

/// <summary>Generate from the panel with the plug-in's own services on the stand-in document and backend.</summary>
[Collection(EtoUiFixture.Name)] // the active document and the service container are the process's
public sealed class RenderJobTests(EtoUiFixture ui, BackendFixture backend) : IClassFixture<BackendFixture>
{
    [Fact]
    public async Task GenerateCapturesTheViewAndSavesTheRenderWithItsPassesIntoHistory()
    {
        using var folder = new TempFolder();
        // Settings go to a config folder inside the temporary directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(folder.Path, "config")).FullName);
        // The scene is opened on the UI thread before the services are initialized.
        ui.Run(() => RhinoDoc.OpenFile(Path.Combine(AppContext.BaseDirectory, "example.scene")));
        ServiceBootstrap.Initialize(new ObviVelPlugIn());
        try
        {
            var services = ServiceContainer.Instance.Provider;
            var settings = services.GetRequiredService<ISettingsService>();
            settings.SetString("ApiBaseUrl", backend.BaseUrl);
            settings.SetString("SaveFolder", folder.Path);
            Assert.True((await services.GetRequiredService<IAuthService>().LoginAsync(backend.NewAccount(), BackendFixture.Password)).Success);
            // The panel view model is built from the container's services, with its three section
            // view models passed in explicitly.
            var panel = ActivatorUtilities.CreateInstance<MainPanelViewModel>(services,
                ActivatorUtilities.CreateInstance<OutputSectionViewModel>(services),
                ActivatorUtilities.CreateInstance<ViewportSectionViewModel>(services),
                ActivatorUtilities.CreateInstance<StylePresetSelectionsViewModel>(services));
            // The viewport list is filled before "Top" is selected.
            panel.Viewport.RefreshViewportsCommand.Execute(null);
            (panel.Viewport.SelectedViewport, panel.Output.FileName) = ("Top", "example");
            (panel.UseDepth, panel.UseIdPass, panel.EnableTranslation) = (false, true, false);
            panel.UserPrompt = "brick walls";
            RenderingMetadata? done = null;
            panel.RenderCompleted += m => done = m;

            await ui.Run(() => panel.RenderCommand.ExecuteAsync(null)); // the capture runs on the UI thread, as Generate's

            // If no render completed, the status text becomes the failure message.
            Assert.True(done != null, panel.StatusText);
            Assert.Same(done, panel.History[0]);
            // The history is read back from disk, separately from the panel's own in-memory
            // history.
            var entry = Assert.Single(new FileHistoryService().LoadHistory(folder.Path));
            var stem = Path.Combine(folder.Path, Path.GetFileNameWithoutExtension(entry.RenderPath));
            // The saved stem starts with the chosen file name and an underscore.
            Assert.StartsWith(Path.Combine(folder.Path, "example_"), stem);
            Assert.Equal((stem + ".png", stem + "_source.jpg", stem + "_map.png", null, stem + "_idpass.png"),
                (entry.RenderPath, entry.SourcePath, entry.MapPath, entry.DepthPath, entry.IdPassPath));
            Assert.Equal((done.RenderPath, done.IdPassPath, done.Prompt), (entry.RenderPath, entry.IdPassPath, entry.Prompt));
            foreach (var image in new[] { entry.RenderPath, entry.SourcePath!, entry.MapPath!, entry.IdPassPath! })
                using (var bitmap = new Bitmap(image))
                    Assert.Equal(new Size(1376, 768), bitmap.Size); // NanoBanana 2, 1K, 16:9
            var snapshot = RegenerateSnapshot.TryDeserialize(File.ReadAllText(stem + ".json"))!;
            // The snapshot records the passes exactly as set before Generate.
            Assert.Equal((true, false, true, "brick walls"), (snapshot.UseEdges, snapshot.UseDepth, snapshot.UseIdPass, snapshot.UserPrompt));
            Assert.Contains("[USER DETAILS]: brick walls", entry.Prompt);
        }
        finally
        {
            ServiceBootstrap.Shutdown();
        }
    }
}
