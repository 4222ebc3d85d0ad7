using System.Drawing;
using obviVel.Core.Models;
using obviVel.Rhino.Services;
using obviVel.Tests.Support;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Xunit;

namespace obviVel.Tests;

/// <summary>RhinoCaptureService on the RhinoCommon stand-in's example scene.</summary>
[Collection(EtoUiFixture.Name)] // the active document is the process's; documents open and views redraw on the UI thread
public sealed class CaptureTests(EtoUiFixture ui)
{
    /// <summary>
    /// Opening the file replaces the active document and zooms its views to extents, so each test
    /// starts from the same view.
    /// </summary>
    private RhinoView OpenScene() => ui.Run(() =>
    {
        RhinoDoc.OpenFile(Path.Combine(AppContext.BaseDirectory, "example.scene"));
        return RhinoDoc.ActiveDoc.Views.ActiveView;
    });

    [Fact]
    public void CaptureGivesOnlyTheAskedPassesAndLeavesTheViewAsItWas()
    {
        var view = OpenScene();
        // A picture of the view before capturing, compared pixel by pixel afterwards.
        using var before = view.CaptureToBitmap();
        // A 640 × 320 target is 2:1, which can differ from the view's aspect, so the aspect is
        // saved to check that the capture puts it back.
        var aspect = new ViewportInfo(view.ActiveViewport).FrustumAspect;

        var images = ui.Run(() => new RhinoCaptureService().Capture(new CaptureRequest
        {
            Viewport = new ViewportDescriptor("Top", ViewportKind.Top),
            SourceDisplayModeName = "Wireframe",
            TargetWidth = 640,
            TargetHeight = 320,
            CaptureEdges = true,
            CaptureIdPass = true
        }));

        // Depth was not requested, so it is null.
        Assert.Null(images.DepthBase64);
        // Each requested pass decodes to exactly the requested 640 × 320.
        foreach (var pass in new[] { images.SourceBase64, images.EdgesBase64, images.IdPassBase64 })
            using (var bitmap = Decode(pass!))
                Assert.Equal(new Size(640, 320), bitmap.Size);
        using (var ids = Decode(images.IdPassBase64!)) // flat per-object colours seen from above
            Assert.Equal(7, Colours(ids).Count); // ground, house, annex, spire, globe, canopy and the background
        using var after = view.CaptureToBitmap();
        // The aspect must come back as exactly the same double, not merely close.
        Assert.Equal(aspect, new ViewportInfo(view.ActiveViewport).FrustumAspect);
        Assert.Equal(Pixels(before), Pixels(after)); // same projection, frustum, display mode and decorations
    }

    [Fact]
    public void DepthPassIsTheZBufferOfTheView()
    {
        var view = OpenScene();
        // A target the size of the viewport, so the depth pass can be compared pixel for pixel
        // with no scaling.
        var size = view.ActiveViewport.Size;

        var images = ui.Run(() => new RhinoCaptureService().Capture(new CaptureRequest
        {
            TargetWidth = size.Width,
            TargetHeight = size.Height,
            CaptureDepth = true
        }));

        // The expected image comes straight from the viewport's z-buffer in the ShadedId display
        // mode, independently of the service.
        using var zbuffer = new ZBufferCapture(view.ActiveViewport);
        zbuffer.SetDisplayMode(DisplayModeDescription.ShadedId);
        using var expected = zbuffer.GrayscaleDib();
        using var depth = Decode(images.DepthBase64!);
        Assert.Equal(Pixels(expected), Pixels(depth));
        // Edges were not requested, so no edges pass comes back.
        Assert.Null(images.EdgesBase64);
    }

    /// <summary>
    /// The MemoryStream stays open with the Bitmap, since GDI+ reads from it for as long as the
    /// Bitmap is in use.
    /// </summary>
    private static Bitmap Decode(string base64) => new(new MemoryStream(Convert.FromBase64String(base64)));

    /// <summary>
    /// The distinct ARGB colours in the image.
    /// </summary>
    private static HashSet<int> Colours(Bitmap bitmap) => Pixels(bitmap).ToHashSet();

    /// <summary>
    /// Row-major ARGB values: at 640 wide, pixel x=3, y=2 sits at index 2 × 640 + 3 = 1283.
    /// </summary>
    private static int[] Pixels(Bitmap bitmap)
    {
        var pixels = new int[bitmap.Width * bitmap.Height];
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                pixels[y * bitmap.Width + x] = bitmap.GetPixel(x, y).ToArgb();
        return pixels;
    }
}
