/*
 * Tests the result window view model: regenerate, upscale and inpaint against the in-process
 * backend, and adjustments, price refresh and batch paging without it. ResultWindowAsync writes a
 * 96x64 render and its edge map into the kit folder, then opens the view model on metadata whose
 * payload is FirstRender's snapshot, so each backend test starts from the same saved result.
 * RecordingInpaintImages takes the place of the drawing canvas: it logs the region colours it is
 * asked for and returns the render with a mask whose left half is red. The adjustment test wires
 * the view model's AdjustmentChanged event to a ResultBitmapPipeline by hand and compares raw
 * pixel bytes before and after.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

[Collection(BackendCollection.Name)]
public sealed class ResultWindowTests(BackendFixture backend)
{
    /// <summary>
    /// These are the settings of the render the window opens on; its serialized snapshot becomes
    /// the metadata payload, and the price test copies it with a different quality.
    /// </summary>
    private static readonly RenderRequest FirstRender = new()
    {
        Model = ImageModelIds.NanoBanana2, Quality = QualityLevel.Medium, AspectRatio = AspectRatio.Wide, Prompt = "brick house", UseEdges = true,
    };

    [Fact]
    public async Task RegenerateSavesANewResultWithTheChosenModelQualityPromptAndTranslation()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var vm = await ResultWindowAsync(kit, new RecordingInpaintImages());
        var first = vm.Metadata!;
        // ResolveById relies on the catalog that ResultWindowAsync refreshed from the backend.
        vm.SelectedModel = kit.Catalog.ResolveById(ImageModelIds.NanoBananaPro);
        vm.SelectedQuality = QualityLevel.High;
        vm.Prompt = "Schnee auf dem Dach";
        // With translation on, the saved prompt is expected to be the backend's "[en]" translation
        // instead of the typed text.
        vm.EnableTranslation = true;

        await vm.RegenerateCommand.ExecuteAsync(null);

        Assert.Equal("StatusRegenerationComplete", vm.StatusText);
        Assert.Contains("house_regen1_", vm.ResultPath);
        // The regenerated result keeps the opened render as its source and reuses that render's
        // edge map.
        Assert.Equal((first.RenderPath, first.MapPath), (vm.SourcePath, vm.MapPath));
        // The snapshot is saved next to the result, in a .json file with the same name.
        var snapshot = RegenerateSnapshot.TryDeserialize(File.ReadAllText(Path.ChangeExtension(vm.ResultPath!, ".json")))!;
        Assert.Equal((ImageModelIds.NanoBananaPro, QualityLevel.High, "[en] Schnee auf dem Dach", true, true),
            (snapshot.Model, snapshot.Quality, snapshot.Prompt, snapshot.EnableTranslation, snapshot.UseEdges));
        using var png = new Bitmap(vm.ResultPath!);
        Assert.Equal(new Size(2752, 1536), png.Size); // NanoBanana Pro, 2K, 16:9
    }

    [Fact]
    public async Task UpscaleMarksTheResultUpscaledAndRefusesASecond()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var vm = await ResultWindowAsync(kit, new RecordingInpaintImages());
        vm.SelectedUpscaleLevel = UpscaleLevel.X4;

        await vm.UpscaleCommand.ExecuteAsync(null);

        Assert.Equal("StatusUpscaleComplete", vm.StatusText);
        Assert.Contains("house_upscaled_x4_", vm.ResultPath);
        using (var png = new Bitmap(vm.ResultPath!))
            Assert.Equal(new Size(384, 256), png.Size);
        Assert.True(RegenerateSnapshot.TryDeserialize(vm.Metadata!.Payload)!.IsUpscaled);
        // Once a result is upscaled, both upscale levels and the command are disabled.
        Assert.False(vm.CanUpscaleX2 || vm.CanUpscaleX4 || vm.UpscaleCommand.CanExecute(null));
        // Comparing the file count before and after a second attempt shows that the refused
        // upscale saved nothing.
        var saved = Directory.GetFiles(kit.Folder.Path).Length;
        await vm.UpscaleCommand.ExecuteAsync(null);
        Assert.Equal(saved, Directory.GetFiles(kit.Folder.Path).Length);
    }

    [Fact]
    public async Task InpaintSendsTheMaskAndPromptedRegionsAndSavesTheResult()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var images = new RecordingInpaintImages();
        var vm = await ResultWindowAsync(kit, images);
        // Adding a new colour also selects it, so the prompt below goes to the red region.
        vm.AddOrSelectInpaintRegion("#FF0000");
        vm.SelectedInpaintRegion!.Prompt = "glass facade";
        vm.AddOrSelectInpaintRegion("#00FF00"); // no prompt: left out and reported
        vm.HasInpaintMask = true;

        await vm.InpaintCommand.ExecuteAsync(null);

        // Only regions that have a prompt are passed on to the image provider.
        Assert.Equal(["#FF0000"], images.Requested);
        Assert.Equal("RegionReplacementCompletedWithSkips", vm.StatusText);
        Assert.Contains("house_inpaint_", vm.ResultPath);
        // A successful inpaint clears the mask flag and removes every region.
        Assert.Equal((false, 0), (vm.HasInpaintMask, vm.InpaintRegions.Count));
        using var png = new Bitmap(vm.ResultPath!);
        Assert.NotEqual(Color.SteelBlue.ToArgb(), png.GetPixel(10, 10).ToArgb()); // inside the red half of the mask
        // x = 80 lies to the right of the mask's red half (x 0 to 47), so that pixel keeps the
        // original colour.
        Assert.Equal(Color.SteelBlue.ToArgb(), png.GetPixel(80, 10).ToArgb());
    }

    [Fact]
    public void InpaintWithoutAnyRegionPromptSendsNothing()
    {
        var images = new RecordingInpaintImages();
        // The API and conform services are null because the missing-prompt check stops the command
        // before either is used.
        var vm = new ResultDialogViewModel(null!, new MemorySettings(), images, Vms.FallbackCatalog(), null!, IdentityLocalizer.Instance)
        {
            Metadata = new RenderingMetadata { RenderPath = "/r/a.png" },
        };
        vm.AddOrSelectInpaintRegion("#FF0000");
        vm.HasInpaintMask = true;

        // Execute is used instead of ExecuteAsync because the status is expected to be set already
        // when the command returns.
        vm.InpaintCommand.Execute(null);

        Assert.Equal(("InpaintNeedPrompt", false), (vm.StatusText, vm.IsProcessing));
        Assert.Empty(images.Requested);
    }

    [Fact]
    public async Task AdjustmentsRepaintTheResultAndUndoRestoresIt()
    {
        using var tmp = new TempFolder();
        var path = Path.Combine(tmp.Path, "r.png");
        File.WriteAllBytes(path, Convert.FromBase64String(RenderKit.Png(Color.SteelBlue)));
        var vm = Vms.Result(Vms.FallbackCatalog());
        vm.Metadata = new RenderingMetadata { RenderPath = path };
        // The dispatch delegate runs each action immediately, so repaint callbacks need no UI
        // loop.
        using var pipeline = new ResultBitmapPipeline(new ImageProcessor(), () => false, action => action());
        // Only the result path is given; the other paths are not used in ViewMode.Result.
        await pipeline.LoadAsync(new ResultBitmapPaths(path, null!, null!, null!, null!, null!), () => ViewMode.Result, () => { });
        pipeline.EnsureBuffersReady(() => ViewMode.Result, _ => { }, () => { });
        var original = Pixels(pipeline.ProcessedBitmap!);
        var repainted = new TaskCompletionSource();
        // Each change reprocesses with a clone of the parameters; the callback reads the repainted
        // variable when it runs, so it completes whichever TaskCompletionSource is current.
        vm.AdjustmentChanged += p => pipeline.Process(() => p.Clone(), () => ViewMode.Result, () => { }, (_, _, _) => repainted.TrySetResult());

        // Begin and End wrap the brightness change so that it becomes one undoable step.
        vm.BeginAdjustmentEdit();
        vm.Brightness = 40;
        vm.EndAdjustmentEdit();
        await repainted.Task;
        var brighter = Pixels(pipeline.ProcessedBitmap!);
        // A new TaskCompletionSource is set before the undo, so the next repaint completes this
        // one and not the one already completed.
        repainted = new TaskCompletionSource();
        Assert.True(vm.UndoLastAdjustment());
        await repainted.Task;

        // The first and third bytes of the brightened image must both be higher than in the
        // original.
        Assert.True(brighter[0] > original[0] && brighter[2] > original[2]);
        Assert.Equal(original, Pixels(pipeline.ProcessedBitmap!));
    }

    [Fact]
    public async Task LoadingAResultOfAnotherQualityShowsItsPrice()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var vm = await ResultWindowAsync(kit, new RecordingInpaintImages());
        var first = vm.EstimatedCreditsLabel;
        string? shown = null;
        // Keeps the last value announced for the price label, so the test can check that the view
        // was notified.
        vm.PropertyChanged += (_, e) => shown = e.PropertyName == nameof(vm.EstimatedCreditsLabel) ? vm.EstimatedCreditsLabel : shown;

        var high = RegenerateSnapshot.From(FirstRender, []);
        high.Quality = QualityLevel.High;
        // Loading metadata whose payload has High quality is expected to switch SelectedQuality
        // and raise a new price label.
        vm.Metadata = new RenderingMetadata { RenderPath = "/r/b.png", Prompt = "brick house", Payload = high.Serialize() };

        Assert.Equal(QualityLevel.High, vm.SelectedQuality);
        Assert.Equal(vm.EstimatedCreditsLabel, shown);
        Assert.NotEqual(first, shown);
    }

    [Fact]
    public void PagingABatchResetsTheAdjustments()
    {
        var vm = Vms.Result(Vms.FallbackCatalog());
        vm.LoadBatch([new RenderingMetadata { RenderPath = "/r/a.png", Prompt = "a" }, new RenderingMetadata { RenderPath = "/r/b.png", Prompt = "b" }]);
        vm.Brightness = 30;
        vm.CurveEnabled = true;

        // Moving to index 1 loads the second metadata and resets the adjustments.
        vm.BatchIndex = 1;

        Assert.True(vm.IsBatchMode);
        Assert.Equal(("/r/b.png", "b"), (vm.ResultPath, vm.Prompt));
        Assert.Equal((0f, false), (vm.Brightness, vm.CurveEnabled));
        Assert.False(vm.UndoLastAdjustment()); // the first page's steps went with it
    }

    // A 96x64 render saved in the kit's folder (with its edge map and snapshot), opened in the result window.
    private static async Task<ResultDialogViewModel> ResultWindowAsync(RenderKit kit, IInpaintImageProvider images)
    {
        // The cast gives access to RefreshAsync, which loads the models from the backend so they
        // can be resolved by id.
        await ((ModelCatalogService)kit.Catalog).RefreshAsync();
        var stem = Path.Combine(kit.Folder.Path, "house");
        File.WriteAllBytes(stem + ".png", Convert.FromBase64String(RenderKit.Png(Color.SteelBlue)));
        File.WriteAllBytes(stem + "_map.png", Convert.FromBase64String(RenderKit.Png(Color.White)));
        return new ResultDialogViewModel(kit.Api, kit.Settings, images, kit.Catalog, new ResizeConform(), IdentityLocalizer.Instance)
        {
            Metadata = new RenderingMetadata
            {
                RenderPath = stem + ".png", MapPath = stem + "_map.png", Prompt = FirstRender.Prompt,
                Payload = RegenerateSnapshot.From(FirstRender, []).Serialize(),
            },
        };
    }

    /// <summary>
    /// Copies ScanWidth × Height bytes, so row padding is included; this still works for comparing
    /// two bitmaps of the same size and format.
    /// </summary>
    private static byte[] Pixels(Eto.Drawing.Bitmap bitmap)
    {
        using var data = bitmap.Lock();
        var pixels = new byte[data.ScanWidth * bitmap.Height];
        Marshal.Copy(data.Data, pixels, 0, pixels.Length);
        return pixels;
    }

    /// <summary>The result image as sent, with a mask whose left half is the red region.</summary>
    private sealed class RecordingInpaintImages : IInpaintImageProvider
    {
        public List<string> Requested { get; } = [];

        /// <summary>
        /// Records every colour it is asked for and returns the SteelBlue render with a mask of the
        /// same 96x64 size.
        /// </summary>
        public (string imageBase64, string maskBase64)? Capture(IReadOnlyList<string> regionColorHexes)
        {
            Requested.AddRange(regionColorHexes);
            using var mask = new Bitmap(96, 64);
            using (var g = Graphics.FromImage(mask))
                g.FillRectangle(Brushes.Red, 0, 0, 48, 64);
            return (RenderKit.Png(Color.SteelBlue), ResizeConform.Encode(mask));
        }
    }
}
