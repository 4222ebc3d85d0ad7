/*
 * Loads a result image and up to five companion layer images in the background, and applies tone
 * adjustments to the result off the UI thread. LoadAsync resets state, then reads the files on the
 * thread pool. It decodes on the awaiting context and stores each layer, and the ID pass layer is
 * run through a mode filter first. EnsureBuffersReady must run before Process. It copies the
 * result into two bitmaps and snapshots its raw pixel bytes. Process adjusts a fresh copy of those
 * bytes on a worker, then writes them into the active bitmap on the UI thread. A generation
 * counter and a reentry gate keep stale or overlapping runs from being applied.
 */
using System.IO;
using System.Runtime.InteropServices;
using obviVel.Core.Models;
using obviVel.Core.Services;
using Eto.Drawing;
using RhinoApp = Rhino.RhinoApp;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("obviVel.Tests")]

namespace obviVel.Rhino.UI;

/// <summary>
/// 結果ダイアログの非同期ビットマップ処理工程。
/// ビットマップの読み込み、補正用バッファ管理、表示ビットマップ更新、曲線 LUT 処理を集約する。
/// </summary>
internal sealed class ResultBitmapPipeline : IDisposable
{
    private readonly IImageProcessor _imageProcessor;
    /// <summary>
    /// _isDisposed reports whether the owner is gone and is checked before a background result is
    /// applied. _runOnUiThread is how that result is posted back.
    /// </summary>
    private readonly Func<bool> _isDisposed;
    private readonly Action<Action> _runOnUiThread;

    /// <summary>
    /// Two copies of the original made by EnsureBuffersReady. Process writes only into
    /// _activeBuffer, and results whose captured buffer no longer matches it are dropped.
    /// </summary>
    private Bitmap? _buffer1;
    private Bitmap? _buffer2;
    private Bitmap? _activeBuffer;
    /// <summary>
    /// Unmodified pixel bytes of the original, with their row stride and bytes per pixel. Each
    /// Process run copies from these, so adjustments never stack on earlier ones.
    /// </summary>
    private byte[]? _originalPixels;
    private int _originalStride;
    private int _originalBpp;
    /// <summary>
    /// Incremented by every Reset. Asynchronous work captures it and discards its result once it
    /// differs.
    /// </summary>
    private int _bitmapGeneration;
    private bool _disposed;
    private readonly ProcessingReentryGate _processGate = new();

    public ResultBitmapPipeline(
        IImageProcessor imageProcessor,
        Func<bool> isDisposed,
        Action<Action> runOnUiThread)
    {
        _imageProcessor = imageProcessor;
        _isDisposed = isDisposed;
        _runOnUiThread = runOnUiThread;
    }

    /// <summary>元画像ビットマップ。</summary>
    public Bitmap? OriginalResultBitmap { get; private set; }

    /// <summary>レベル処理後のビットマップ。</summary>
    public Bitmap? ProcessedBitmap { get; private set; }

    /// <summary>Source レイヤービットマップ。</summary>
    public Bitmap? SourceBitmap { get; private set; }

    /// <summary>Map レイヤービットマップ。</summary>
    public Bitmap? MapBitmap { get; private set; }

    /// <summary>Style レイヤービットマップ。</summary>
    public Bitmap? StyleBitmap { get; private set; }

    /// <summary>Depth レイヤービットマップ。</summary>
    public Bitmap? DepthBitmap { get; private set; }

    /// <summary>ID Pass レイヤービットマップ。</summary>
    public Bitmap? IdPassBitmap { get; private set; }

    /// <summary>現在の表示ビットマップ。</summary>
    public Bitmap? CurrentDisplayBitmap { get; private set; }

    /// <summary>
    /// Width and Height come from the main result bitmap in SetMainBitmap and size the pixel
    /// snapshot.
    /// </summary>
    public int Width { get; private set; }

    public int Height { get; private set; }

    public bool BuffersReady { get; private set; }

    public async Task LoadAsync(
        ResultBitmapPaths paths,
        Func<ViewMode> viewModeProvider,
        Action onBitmapLoaded)
    {
        // Reset bumps the generation, so a load or process still in flight from before is ignored
        // when it finishes.
        Reset();
        var generation = _bitmapGeneration;

        // File reads run on the thread pool. ConfigureAwait(true) resumes on the captured context,
        // so decoding and property assignment happen back there.
        var bytesArray = await Task.Run(paths.ReadAllBytes).ConfigureAwait(true);

        // A newer LoadAsync or Reset, or disposal, during the read makes this load obsolete, so
        // nothing is stored.
        if (_disposed || generation != _bitmapGeneration)
        {
            return;
        }

        // Slots follow the order of ResultBitmapPaths.ReadAllBytes: 0 result, 1 source, 2 map, 3
        // style, 4 depth, 5 ID pass. Missing files and failed decodes leave their slot null. For
        // example, a missing map file leaves MapBitmap null, and Edges view then falls back to the
        // original.
        var bitmaps = new Bitmap[bytesArray.Length];

        for (var i = 0; i < bytesArray.Length; i++)
        {
            if (bytesArray[i] is null)
            {
                continue;
            }

            try
            {
                bitmaps[i] = DecodeBitmap(bytesArray[i]!);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[ResultDialog] bitmap[{i}] FAILED: {ex}");
            }
        }

        SetLoadedBitmaps(bitmaps);
        UpdateDisplayBitmap(viewModeProvider());
        onBitmapLoaded();
    }

    public void Reset()
    {
        // ProcessedBitmap and CurrentDisplayBitmap are only cleared, not disposed. They always
        // refer to the original or to one of the buffers, and those are disposed below.
        _bitmapGeneration++;
        BuffersReady = false;
        _originalPixels = null;
        _originalStride = 0;
        _originalBpp = 0;
        Width = 0;
        Height = 0;

        OriginalResultBitmap?.Dispose();
        ProcessedBitmap = null;
        SourceBitmap?.Dispose();
        MapBitmap?.Dispose();
        StyleBitmap?.Dispose();
        DepthBitmap?.Dispose();
        IdPassBitmap?.Dispose();
        _buffer1?.Dispose();
        _buffer2?.Dispose();
        OriginalResultBitmap = null;
        SourceBitmap = null;
        MapBitmap = null;
        StyleBitmap = null;
        DepthBitmap = null;
        IdPassBitmap = null;
        CurrentDisplayBitmap = null;
        _buffer1 = null;
        _buffer2 = null;
        _activeBuffer = null;
    }

    public void EnsureBuffersReady(
        Func<ViewMode> viewModeProvider,
        Action<bool> setCurveBuffersReady,
        Action invalidate)
    {
        // Does nothing until a main bitmap has loaded, and does nothing again once the buffers
        // exist.
        if (BuffersReady || OriginalResultBitmap is null)
        {
            return;
        }

        _buffer1?.Dispose();
        _buffer2?.Dispose();

        _buffer1 = new Bitmap(OriginalResultBitmap);
        _buffer2 = new Bitmap(OriginalResultBitmap);
        _activeBuffer = _buffer1;
        ProcessedBitmap = _activeBuffer;

        using (var data = OriginalResultBitmap.Lock())
        {
            _originalStride = data.ScanWidth;
            _originalBpp = data.BytesPerPixel;
            // The snapshot is ScanWidth × Height bytes. A 1024×768 image at 4 bytes per pixel with
            // no row padding gives 4096 × 768 = 3,145,728 bytes.
            _originalPixels = new byte[data.ScanWidth * Height];
            Marshal.Copy(data.Data, _originalPixels, 0, _originalPixels.Length);
        }

        // The flag is set before the display update, so the adjusted view now shows the buffer
        // that ProcessedBitmap points to.
        BuffersReady = true;
        setCurveBuffersReady(true);
        UpdateDisplayBitmap(viewModeProvider());
        invalidate();
    }

    public void Process(
        Func<ImageProcessingParams> processingParamsProvider,
        Func<ViewMode> viewModeProvider,
        Action invalidate,
        Action<int[], float[], bool> updateCurveHistogram)
    {
        // Buffer and pixel snapshot are read into locals. The background task then works on one
        // consistent set even if Reset clears the fields meanwhile.
        var activeBuffer = _activeBuffer;
        var originalPixels = _originalPixels;

        if (!BuffersReady || activeBuffer is null || originalPixels is null)
        {
            return;
        }

        // GUI 操作による重複処理を抑止する。処理中に要求があった場合は処理完了後にやり直す。
        if (!_processGate.TryBegin())
        {
            return;
        }

        // Parameters, size and layout are captured on the calling thread, so the worker never
        // reads fields that may change.
        var bitmapGeneration = _bitmapGeneration;
        var processingParams = processingParamsProvider();
        var width = Width;
        var height = Height;
        var stride = _originalStride;
        var bpp = _originalBpp;

        Task.Run(() =>
        {
            var curveLut = _imageProcessor.BuildCurveLut(processingParams);
            // Adjustments start from a copy of the original each time. The histogram is computed
            // from the unadjusted pixels, not the adjusted ones.
            var workingPixels = new byte[originalPixels.Length];
            Array.Copy(originalPixels, workingPixels, originalPixels.Length);
            _imageProcessor.ApplyAdjustments(workingPixels, width, height, stride, bpp, processingParams);
            var histogramData = _imageProcessor.ComputeHistogram(originalPixels, width, height, stride, bpp);

            _runOnUiThread(() => ApplyResultOnUiThread(
                activeBuffer,
                bitmapGeneration,
                workingPixels,
                histogramData,
                curveLut,
                viewModeProvider,
                processingParamsProvider,
                invalidate,
                updateCurveHistogram));
        });
    }

    /// <summary>
    /// Layer views fall back to the original when their layer did not load. The adjusted view uses
    /// ProcessedBitmap with no fallback, so it is null until a main bitmap exists.
    /// </summary>
    public void UpdateDisplayBitmap(ViewMode viewMode)
    {
        CurrentDisplayBitmap = viewMode switch
        {
            ViewMode.Source => SourceBitmap ?? OriginalResultBitmap,
            ViewMode.Edges => MapBitmap ?? OriginalResultBitmap,
            ViewMode.Depth => DepthBitmap ?? OriginalResultBitmap,
            ViewMode.Style => StyleBitmap ?? OriginalResultBitmap,
            ViewMode.IdPass => IdPassBitmap ?? OriginalResultBitmap,
            _ => ProcessedBitmap
        };
    }

    /// <summary>
    /// Uses the same mapping as UpdateDisplayBitmap, except the adjusted view also falls back to
    /// the original. With nothing loaded the size is (0, 0).
    /// </summary>
    public (int Width, int Height) GetDisplaySize(ViewMode viewMode)
    {
        var bitmap = viewMode switch
        {
            ViewMode.Source => SourceBitmap ?? OriginalResultBitmap,
            ViewMode.Edges => MapBitmap ?? OriginalResultBitmap,
            ViewMode.Depth => DepthBitmap ?? OriginalResultBitmap,
            ViewMode.Style => StyleBitmap ?? OriginalResultBitmap,
            ViewMode.IdPass => IdPassBitmap ?? OriginalResultBitmap,
            _ => ProcessedBitmap ?? OriginalResultBitmap
        };

        return bitmap is not null ? (bitmap.Width, bitmap.Height) : (0, 0);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting _disposed first also makes a pending LoadAsync return without storing its
        // bitmaps; repeated calls do nothing.
        _disposed = true;
        Reset();
    }

    private void ApplyResultOnUiThread(
        Bitmap activeBuffer,
        int bitmapGeneration,
        byte[] workingPixels,
        int[] histogramData,
        float[] curveLut,
        Func<ViewMode> viewModeProvider,
        Func<ImageProcessingParams> processingParamsProvider,
        Action invalidate,
        Action<int[], float[], bool> updateCurveHistogram)
    {
        try
        {
            // A result is dropped if the owner is disposed, a Reset has happened, or the buffers
            // were rebuilt since the run started.
            if (_isDisposed() || bitmapGeneration != _bitmapGeneration || activeBuffer != _activeBuffer)
            {
                return;
            }

            using (var data = activeBuffer.Lock())
            {
                // The copy assumes the buffer has the same stride and height as the snapshot,
                // which comes from the same original.
                Marshal.Copy(workingPixels, 0, data.Data, workingPixels.Length);
            }

            ProcessedBitmap = activeBuffer;
            UpdateDisplayBitmap(viewModeProvider());
            invalidate();
            updateCurveHistogram(histogramData, curveLut, BuffersReady);
        }
        finally
        {
            // 処理中に状態変更が入っていた場合、現在の状態で再計算する。
            if (_processGate.EndAndShouldReenter())
            {
                Process(processingParamsProvider, viewModeProvider, invalidate, updateCurveHistogram);
            }
        }
    }

    private void SetLoadedBitmaps(Bitmap?[] bitmaps)
    {
        // A null result slot keeps the previous main bitmap, while null layer slots clear their
        // layer.
        if (bitmaps[0] is not null)
        {
            SetMainBitmap(bitmaps[0]!);
        }

        SourceBitmap?.Dispose();
        SourceBitmap = bitmaps[1];

        MapBitmap?.Dispose();
        MapBitmap = bitmaps[2];

        StyleBitmap?.Dispose();
        StyleBitmap = bitmaps[3];

        DepthBitmap?.Dispose();
        DepthBitmap = bitmaps[4];

        var rawIdPass = bitmaps[5];
        IdPassBitmap?.Dispose();
        if (rawIdPass is not null)
        {
            // The filter produces a new bitmap, so the raw decoded ID pass is disposed once it has
            // been copied.
            IdPassBitmap = DenoiseSegmentation(rawIdPass);
            rawIdPass.Dispose();
        }
        else
        {
            IdPassBitmap = null;
        }
    }

    // 生成画像の推論揺れ（境界付近の孤立ピクセル）を最頻値フィルタで除去する。生成済み画像は
    // 再生成しないため、読み込み時に属性ごとの多数決で境界を整える。
    private static Bitmap DenoiseSegmentation(Bitmap source)
    {
        var width = source.Width;
        var height = source.Height;
        int scanWidth;
        int bpp;
        byte[] pixels;
        using (var data = source.Lock())
        {
            scanWidth = data.ScanWidth;
            bpp = data.BytesPerPixel;
            pixels = new byte[scanWidth * height];
            System.Runtime.InteropServices.Marshal.Copy(data.Data, pixels, 0, pixels.Length);
        }

        // The first three bytes of each pixel pack into one int with the first byte lowest. Bytes
        // 10, 20, 30 give 10 + 20×256 + 30×65536 = 1,971,210. Any fourth byte is ignored.
        var keys = new int[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var o = y * scanWidth + x * bpp;
                keys[y * width + x] = pixels[o] | (pixels[o + 1] << 8) | (pixels[o + 2] << 16);
            }
        }

        var filteredKeys = SegmentationDenoiser.ModeFilter(keys, width, height, 1);

        // The output is always 32-bit RGBA. Keys unpack in the same byte order, and alpha is set
        // fully opaque whatever the source held.
        var filtered = new Bitmap(width, height, PixelFormat.Format32bppRgba);
        using (var data = filtered.Lock())
        {
            var stride = data.ScanWidth;
            var filteredBpp = data.BytesPerPixel;
            var filteredPixels = new byte[stride * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var key = filteredKeys[y * width + x];
                    var o = y * stride + x * filteredBpp;
                    filteredPixels[o] = (byte)(key & 0xFF);
                    filteredPixels[o + 1] = (byte)((key >> 8) & 0xFF);
                    filteredPixels[o + 2] = (byte)((key >> 16) & 0xFF);
                    if (filteredBpp == 4)
                    {
                        filteredPixels[o + 3] = 255;
                    }
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(filteredPixels, 0, data.Data, filteredPixels.Length);
        }

        return filtered;
    }

    private void SetMainBitmap(Bitmap bitmap)
    {
        OriginalResultBitmap?.Dispose();
        // Until EnsureBuffersReady runs, the original, processed and displayed bitmaps are the
        // same object.
        OriginalResultBitmap = bitmap;
        ProcessedBitmap = bitmap;
        CurrentDisplayBitmap = bitmap;
        Width = bitmap.Width;
        Height = bitmap.Height;
    }

    /// <summary>
    /// Decodes with System.Drawing, sets the resolution to 96 DPI, re-encodes as PNG and loads that
    /// into an Eto bitmap. Decode exceptions reach LoadAsync, which logs them.
    /// </summary>
    private static Bitmap DecodeBitmap(byte[] bytes)
    {
        using var srcMs = new MemoryStream(bytes);
        using var srcBmp = new System.Drawing.Bitmap(srcMs);
        srcBmp.SetResolution(96f, 96f);
        using var ms = new MemoryStream();
        srcBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return new Bitmap(ms.ToArray());
    }
}

/// <summary>バックグラウンドで読み込む結果レイヤー PNG のパスのまとまり。記録順は結果/原図/Map/Style/Depth/ID Pass。</summary>
internal readonly record struct ResultBitmapPaths(
    string Result,
    string Source,
    string Map,
    string Style,
    string Depth,
    string IdPass)
{
    /// <summary>記録されたすべてのパスをディスクから読み込む（記録配列のインデックス順）。UI スレッド外で呼ぶ前提。</summary>
    public byte[]?[] ReadAllBytes()
    {
        // The array order here is the slot order SetLoadedBitmaps relies on. Null or empty paths
        // and nonexistent files leave a null entry. A read that throws propagates through Task.Run
        // into LoadAsync.
        var paths = new[] { Result, Source, Map, Style, Depth, IdPass };
        var bytesArray = new byte[paths.Length][];

        for (var i = 0; i < paths.Length; i++)
        {
            var path = paths[i];
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                bytesArray[i] = File.ReadAllBytes(path);
            }
        }

        return bytesArray;
    }
}
