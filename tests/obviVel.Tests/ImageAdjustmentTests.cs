/*
 * Drives ImageProcessor directly on tiny BGRA buffers built in memory, checking that each
 * adjustment moves pixels the expected way. It also checks that the curve lookup table keeps its
 * endpoints and that the histogram counts every pixel. The last two tests check the result view
 * model's undo history. A begin/end pair groups a drag into one step, and a reset is also one
 * step.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class ImageAdjustmentTests
{
    private readonly ImageProcessor _processor = new();

    // One BGRA pixel per (r, g, b).
    private static byte[] Pixels(params (byte R, byte G, byte B)[] px)
        => px.SelectMany(p => new byte[] { p.B, p.G, p.R, 255 }).ToArray();

    /// <summary>
    /// Height is derived from the buffer size: a 16x16 buffer of 1024 bytes gives 1024 / 4 / 16 =
    /// 16 rows. The stride is width * 4 with 4 bytes per pixel, so rows are packed. The buffer is
    /// changed in place and returned.
    /// </summary>
    private byte[] Apply(byte[] pixels, int width, ImageProcessingParams p)
    {
        _processor.ApplyAdjustments(pixels, width, pixels.Length / 4 / width, width * 4, 4, p);
        return pixels;
    }

    [Fact]
    public void ToneAndColourAdjustmentsMoveThePixels()
    {
        var untouched = Pixels((100, 100, 100));
        // Default parameters leave the pixel exactly as it was.
        Assert.Equal(Pixels((100, 100, 100)), Apply(untouched, 1, new ImageProcessingParams()));

        // Byte 0 is blue, but for a grey pixel all three channels move together.
        Assert.True(Apply(Pixels((100, 100, 100)), 1, new() { Brightness = 20 })[0] > 140);

        var contrast = Apply(Pixels((60, 60, 60), (200, 200, 200)), 2, new() { Contrast = 50 });
        Assert.True(contrast[0] < 60 && contrast[4] > 200);

        var grey = Apply(Pixels((200, 40, 40)), 1, new() { Saturation = -100 });
        Assert.True(grey[0] == grey[1] && grey[1] == grey[2]);
        var curvedGrey = Apply(Pixels((200, 40, 40)), 1, new() { Saturation = -100, CurveEnabled = true, Midtones = 50 });
        Assert.True(curvedGrey[0] > grey[0] + 20); // the curve's lift stays under the desaturation

        var warm = Apply(Pixels((100, 100, 100)), 1, new() { Temperature = 100 });
        // In BGRA, index 2 is red and index 0 is blue, so warming raises red and lowers blue.
        Assert.True(warm[2] > 100 && warm[0] < 100);
    }

    [Fact]
    public void VignetteDarkensCornersAndBloomLightsAroundHighlights()
    {
        var flat = Enumerable.Repeat(((byte)150, (byte)150, (byte)150), 16 * 16).ToArray();
        var vignetted = Apply(Pixels(flat), 16, new() { VignetteAmount = 100 });
        // (8 * 16 + 8) * 4 = 544 is the blue byte of pixel (8, 8), the centre, compared with the
        // top-left corner.
        Assert.True(vignetted[0] < vignetted[(8 * 16 + 8) * 4]);

        // left 8x8 block white, right block dark: bloom spreads light into the dark block
        var px = new (byte, byte, byte)[16 * 8];
        for (int i = 0; i < px.Length; i++) px[i] = i % 16 < 8 ? ((byte)255, (byte)255, (byte)255) : ((byte)50, (byte)50, (byte)50);
        var bloomed = Apply(Pixels(px), 16, new() { BloomIntensity = 100 });
        // 12 * 4 is the blue byte of column 12 in the first row, inside the dark block that
        // started at 50.
        Assert.True(bloomed[12 * 4] > 50);
    }

    [Fact]
    public void CurveLutKeepsEndpointsAndBendsItsBandAndHistogramCountsLuminance()
    {
        var lut = _processor.BuildCurveLut(new() { CurveEnabled = true, Midtones = 50 });
        Assert.Equal(0f, lut[0]);
        Assert.Equal(1f, lut[255]);
        // With Midtones at 50, entry 89 must sit more than 0.1 above the straight line.
        Assert.True(lut[89] > 89 / 255f + 0.1f);
        // With the curve on but no band moved, the table is the identity i / 255.
        Assert.Equal(Enumerable.Range(0, 256).Select(i => i / 255f), _processor.BuildCurveLut(new() { CurveEnabled = true }));

        // Three pixels in one row: width 3, height 1, a 12-byte stride and 4 bytes per pixel.
        var hist = _processor.ComputeHistogram(Pixels((0, 0, 0), (255, 255, 255), (255, 255, 255)), 3, 1, 12, 4);
        Assert.Equal(1, hist[0]);
        // White may land in bin 254 or 255, so the two bins are summed.
        Assert.Equal(2, hist[254] + hist[255]);
        Assert.Equal(3, hist.Sum());
    }

    [Fact]
    public void OneDragIsOneUndoStep()
    {
        // Vms.Result builds the result view model on the fallback catalog, and its adjustments
        // start at zero.
        var vm = Vms.Result(Vms.FallbackCatalog());

        vm.BeginAdjustmentEdit();
        vm.Brightness = 10;
        vm.Brightness = 20;
        vm.Contrast = 5;
        vm.EndAdjustmentEdit();
        vm.Saturation = -30; // a change outside a drag is a step of its own

        Assert.True(vm.UndoLastAdjustment());
        // The first undo removes only the saturation step and keeps the grouped drag values.
        Assert.Equal((0f, 20f, 5f), (vm.Saturation, vm.Brightness, vm.Contrast));
        Assert.True(vm.UndoLastAdjustment());
        Assert.Equal((0f, 0f), (vm.Brightness, vm.Contrast));
        // Once the history is empty, the undo reports false.
        Assert.False(vm.UndoLastAdjustment());
    }

    [Fact]
    public void DragBackToTheStartRecordsNothingAndResetIsOneStep()
    {
        var vm = Vms.Result(Vms.FallbackCatalog());
        vm.BeginAdjustmentEdit();
        vm.Tint = 40;
        vm.Tint = 0;
        vm.EndAdjustmentEdit();
        // A drag that ends on its starting value leaves nothing to undo.
        Assert.False(vm.UndoLastAdjustment());

        vm.Tint = 40;
        vm.Vibrance = 10;
        vm.ResetAdjustments();
        // One undo restores both values that the reset cleared.
        Assert.True(vm.UndoLastAdjustment());
        Assert.Equal((40f, 10f), (vm.Tint, vm.Vibrance));
    }
}
