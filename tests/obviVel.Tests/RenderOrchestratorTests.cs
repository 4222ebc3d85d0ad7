/*
 * Drives one full render through the main panel against the in-process backend and checks what
 * ends up on disk and in history. RenderKit signs a fresh account in, points the SaveFolder
 * setting at a temporary folder and supplies a capture that returns the same solid-colour PNGs for
 * every request. ResizeConform resizes and re-encodes with System.Drawing, so every conformed
 * image stays a real bitmap that can be opened and measured. The test runs RenderCommand, reads
 * back the history entry, its snapshot and the saved render, then polls until Progress reaches 1,
 * because it can still be below 1 when the command returns.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Core.ViewModels;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

/// <summary>
/// Joins the backend collection, so this class shares one BackendFixture and xUnit does not run it
/// in parallel with the other classes in that collection.
/// </summary>
[Collection(BackendCollection.Name)]
public sealed class RenderOrchestratorTests(BackendFixture backend)
{
    [Fact]
    public async Task GenerateSavesTranslatedRenderWithCompanionsThatHistoryFinds()
    {
        // await using disposes the services and deletes the temporary folder even when an
        // assertion fails.
        await using var kit = await RenderKit.SignedInAsync(backend);
        var panel = kit.MainPanel(kit.Queue());
        // The file name becomes the render's prefix, which is checked below as "house_".
        panel.Output.FileName = "house";
        panel.UserPrompt = "rote Ziegel";
        panel.AddReference(kit.ReferenceImage());
        var progress = new List<float>();
        // The list is locked here and at the read below because Progress changes may be raised
        // while the test is reading it.
        panel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(panel.Progress)) lock (progress) progress.Add(panel.Progress); };
        RenderingMetadata? done = null;
        // A null value after the command means no render completed, and StatusText then serves as
        // the failure message.
        panel.RenderCompleted += m => done = m;

        await panel.RenderCommand.ExecuteAsync(null);

        Assert.True(done != null, panel.StatusText);
        // Exactly one history entry must exist for the folder, so a render that was saved twice
        // fails here.
        var entry = Assert.Single(new FileHistoryService().LoadHistory(kit.Folder.Path));
        Assert.Equal((done.RenderPath, done.SourcePath, done.MapPath, done.DepthPath, done.IdPassPath, done.StylePath),
            (entry.RenderPath, entry.SourcePath, entry.MapPath, entry.DepthPath, entry.IdPassPath, entry.StylePath));
        Assert.StartsWith(Path.Combine(kit.Folder.Path, "house_"), entry.RenderPath);
        var stem = Path.GetFileNameWithoutExtension(entry.RenderPath);
        // Each companion must be named after the render's stem plus a suffix, and slicing off
        // stem.Length characters leaves only that suffix, e.g. render "house_A.png" and companion
        // "house_A_map.png" give "_map.png".
        Assert.Equal(["_source.png", "_map.png", "_depth.png", "_style.png"],
            new[] { entry.SourcePath, entry.MapPath, entry.DepthPath, entry.StylePath }.Select(p => Path.GetFileName(p)![stem.Length..]));
        // The capture supplies no ID pass image, so no ID pass path is recorded.
        Assert.Null(entry.IdPassPath);
        var snapshot = RegenerateSnapshot.TryDeserialize(entry.Payload)!;
        Assert.Contains("[USER DETAILS]: [en] rote Ziegel. IMPORTANT", snapshot.Prompt); // rebuilt around the translation
        // The snapshot keeps the untranslated text as UserPrompt, while both the snapshot and the
        // history entry hold the rebuilt prompt.
        Assert.Equal(("rote Ziegel", snapshot.Prompt), (snapshot.UserPrompt, entry.Prompt));
        using (var png = new Bitmap(entry.RenderPath))
            Assert.Equal(new Size(1376, 768), png.Size); // NanoBanana 2, 1K, 16:9
        // Waits at most 600 × 10 ms = 6 s for the last progress update.
        for (var i = 0; i < 600 && panel.Progress < 1f; i++)
            await Task.Delay(10);
        lock (progress)
            Assert.Contains(progress, p => p is > 0.15f and < 1f); // job polls
        Assert.Equal((1f, "StatusRenderComplete"), (panel.Progress, panel.StatusText));
    }
}

/// <summary>Signed-in services on the backend stand-in, a viewport capture with real images, and a save folder.</summary>
internal sealed class RenderKit : IAsyncDisposable
{
    private RenderKit(ServiceProvider services) => Services = services;

    public ServiceProvider Services { get; }
    /// <summary>
    /// Serves as the save folder and also holds the queue files and reference images, so disposing
    /// the kit removes them all.
    /// </summary>
    public TempFolder Folder { get; } = new();
    public MemorySettings Settings { get; } = new();
    /// <summary>
    /// Every capture request gets these three 96x64 solid-colour images.
    /// </summary>
    public FixedCapture Capture { get; } = new(new CapturedImages
    {
        SourceBase64 = Png(Color.SteelBlue), EdgesBase64 = Png(Color.White), DepthBase64 = Png(Color.DimGray),
    });
    public IRenderApiClient Api => Services.GetRequiredService<IRenderApiClient>();
    public IModelCatalog Catalog => Services.GetRequiredService<IModelCatalog>();

    public static async Task<RenderKit> SignedInAsync(BackendFixture backend)
    {
        // Fresh API settings per kit keep one test's tokens out of another's services.
        var kit = new RenderKit(backend.CreateServices(backend.NewSettings()));
        var login = await kit.Services.GetRequiredService<IAuthService>().LoginAsync(backend.NewAccount(), BackendFixture.Password);
        Assert.True(login.Success, login.ErrorMessage);
        // Renders are saved into the kit's folder because of this key.
        kit.Settings.SetString("SaveFolder", kit.Folder.Path);
        return kit;
    }

    /// <summary>
    /// A test can pass in a different render client while keeping the same conform service, catalog
    /// and queue folder.
    /// </summary>
    public LocalQueueService Queue(IRenderApiClient? api = null) =>
        new(api ?? Api, new ResizeConform(), Catalog, IdentityLocalizer.Instance, Path.Combine(Folder.Path, "queue"));

    public MainPanelViewModel MainPanel(ILocalQueueService queue)
    {
        var auth = Services.GetRequiredService<IAuthService>();
        // The orchestrator and the panel share the provider's auth service, so both see the login
        // done in SignedInAsync.
        var orchestrator = new RenderOrchestrator(auth, Capture, Api, new ResizeConform(), Catalog, IdentityLocalizer.Instance);
        return new MainPanelViewModel(orchestrator, Services.GetRequiredService<IAuthApiClient>(), Settings, Capture,
            new FileHistoryService(), auth, queue, new QueueIntakeService(Capture, Catalog), Catalog, IdentityLocalizer.Instance,
            new OutputSectionViewModel(Settings), new ViewportSectionViewModel(null!, new RecordingRenderSettings(), Settings),
            new StylePresetSelectionsViewModel(new FixedStylePresets(), Settings));
    }

    public string ReferenceImage()
    {
        // CreateDirectory does not fail if "refs" already exists, so a second call overwrites
        // mood.png.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder.Path, "refs")).FullName, "mood.png");
        File.WriteAllBytes(path, Convert.FromBase64String(Png(Color.Orange)));
        return path;
    }

    /// <summary>
    /// Returns a base64 PNG filled with one colour, 96x64 unless other dimensions are given.
    /// </summary>
    public static string Png(Color color, int width = 96, int height = 64)
    {
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
            g.Clear(color);
        return ResizeConform.Encode(bmp);
    }

    public ValueTask DisposeAsync()
    {
        Services.Dispose();
        Folder.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>Resizes to the target and re-encodes PNG, as the Rhino conform service does.</summary>
internal sealed class ResizeConform : IImageConformService
{
    public string ConformToTarget(string imageBase64, int targetWidth, int targetHeight)
    {
        using var src = new Bitmap(new MemoryStream(Convert.FromBase64String(imageBase64)));
        // This Bitmap constructor scales the whole image to exactly the target size, without
        // keeping the aspect ratio.
        using var resized = new Bitmap(src, targetWidth, targetHeight);
        return Encode(resized);
    }

    /// <summary>
    /// Decodes any format GDI+ can read and re-encodes it as PNG.
    /// </summary>
    public string EnsurePng(string imageBase64)
    {
        using var src = new Bitmap(new MemoryStream(Convert.FromBase64String(imageBase64)));
        return Encode(src);
    }

    public static string Encode(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }
}
