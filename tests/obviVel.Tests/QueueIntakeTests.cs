/*
 * Checks QueueIntakeService.PrepareAsync, which turns a render request into a queue draft. The
 * viewport capture is faked and the credit prices come from the server catalog. A draft holds only
 * captures that are both enabled and present, plus the references that still exist, each under a
 * relative images/ key with a MIME type taken from its bytes. It also carries a snapshot of the
 * settings, and it updates the request's image counts in place.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class QueueIntakeTests
{
    /// <summary>
    /// The bytes start with the well-known JPEG and PNG magic numbers, so the MIME type is taken
    /// from the content, whatever the file is named.
    /// </summary>
    private static readonly string Jpeg = Convert.ToBase64String([0xFF, 0xD8, 0xFF, 0xE0, 1]);
    private static readonly string Png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1]);

    /// <summary>
    /// Every test uses the same fixed capture target, preset ids, project name and save folder.
    /// Only the request, the references and the folder change.
    /// </summary>
    private static QueueIntakeRequest Intake(RenderRequest request, IReadOnlyList<string> references, string folder) => new(
        request,
        new CaptureRequest { Viewport = new ViewportDescriptor("Perspective", ViewportKind.Perspective), TargetWidth = 2000, TargetHeight = 1000 },
        references, Guid.Parse("11111111-1111-4111-8111-111111111111"), null, Guid.Parse("77777777-7777-4777-8777-777777777777"),
        "Tower", folder);

    [Fact]
    public async Task DraftCarriesEnabledCapturesReferencesAndSnapshot()
    {
        using var tmp = new TempFolder();
        var reference = tmp.File("Mood.JPG", "jpeg bytes");
        var capture = new FixedCapture(new CapturedImages { SourceBase64 = Jpeg, EdgesBase64 = Png, DepthBase64 = null, IdPassBase64 = Png });
        var request = new RenderRequest
        {
            Model = ImageModelIds.NanoBanana2, Prompt = "final prompt", UserPrompt = "a tower", Quality = QualityLevel.High,
            AspectRatio = AspectRatio.Wide, UseEdges = true, UseDepth = true, UseIdPass = false,
        };
        var service = new QueueIntakeService(capture, await ModelListApi.ServerCatalogAsync());

        // The second reference path does not exist and is expected to be skipped.
        var draft = await service.PrepareAsync(Intake(request, [reference, Path.Combine(tmp.Path, "gone.png")], tmp.Path));

        // 3m equals the server's 2K price for this model, the price the catalog tests also show.
        Assert.Equal(("Tower", tmp.Path, 3m), (draft.Name, draft.SaveFolder, draft.CreditsEstimated));
        // Depth was captured as null and the ID pass is disabled, so neither appears. Mood.JPG
        // becomes reference-1.jpg.
        Assert.Equal(["images/viewport.jpg", "images/edges.png", "images/reference-1.jpg"], draft.Images.Select(i => i.RelativePath));
        Assert.Equal(["image/jpeg", "image/png", "image/jpeg"], draft.Images.Select(i => i.MimeType));
        var s = draft.Snapshot;
        Assert.Equal(("images/viewport.jpg", "images/edges.png", null, null), (s.ViewportImageKey, s.EdgesImageKey, s.DepthImageKey, s.IdPassImageKey));
        Assert.Equal((true, false, false), (s.UseEdges, s.UseDepth, s.UseIdPass)); // depth missing, ID pass off
        Assert.Equal(["images/reference-1.jpg"], s.ReferenceImageKeys);
        Assert.Equal(("2K", QualityLevel.High, "16:9", "Perspective"), (s.Quality, s.QualityLevel, s.AspectRatio, s.ViewportName));
        Assert.Equal(("a tower", "final prompt", ImageModelIds.NanoBanana2), (s.UserPrompt, s.Prompt, s.Model));
        Assert.Equal(Guid.Parse("11111111-1111-4111-8111-111111111111"), s.CategoryId);
        Assert.Null(s.SceneId);
        // PrepareAsync wrote these counts back into the caller's request.
        Assert.Equal((1, 1), (request.ReferenceImageCount, request.GeometryControlImageCount));
    }

    [Fact]
    public async Task FailedViewportCaptureIsAnError()
    {
        var service = new QueueIntakeService(new FixedCapture(new CapturedImages()), Vms.FallbackCatalog());

        // A capture with no viewport image makes PrepareAsync throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.PrepareAsync(Intake(new RenderRequest(), [], "")));
    }
}
