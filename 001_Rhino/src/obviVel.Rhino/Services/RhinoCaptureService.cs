/*
 * Captures a Rhino view as base64 images: a JPEG source image plus optional PNG edge, depth and ID
 * passes, each resized to the requested width and height. Capture resolves a view and then stacks
 * disposable scopes. These clear the selection, apply the requested camera and match the frustum
 * aspect to the target. They are disposed in reverse order, which restores the user's view. Each
 * pass switches the display mode and hides viewport decorations, then restores both in a finally
 * block. Edge and ID passes use display modes imported from embedded INI resources, with static
 * per-process purge flags guarded by one lock. PickIdColor reuses view resolution, projection and
 * the ID mode to sample one pixel under a user click.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using obviVel.Core.Models;
using obviVel.Core.Services;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using ImgSize = System.Drawing.Size;

namespace obviVel.Rhino.Services;

/// <summary>
/// Viewport capture: for the requested viewport applies its projection
/// and renders source, edge, depth and ID passes, resized to the exact target dimensions.
/// </summary>
public class RhinoCaptureService : ICaptureService
{
    /// <summary>
    /// Names of the bundled display modes; lookups compare them with EnglishName, and the embedded
    /// resource is found as this name plus ".ini".
    /// </summary>
    private const string EdgePassModeName = "obviVel_EdgePass";
    private const string IdPassModeName = "obviVel_IDPass";
    /// <summary>
    /// Guards both purge flags; the flags are static, so each mode is purged at most once per
    /// process, across all instances of this service.
    /// </summary>
    private static readonly object _displayModePurgeLock = new();
    private static bool _idPassModePurged;
    private static bool _edgePassModePurged;

    /// <summary>
    /// Accept predicate for CaptureInDisplayMode that takes any non-null bitmap; the source and ID
    /// passes use it, while the edge pass passes a contrast check instead.
    /// </summary>
    private static readonly Func<Bitmap, bool> AcceptAnyBitmap = b => b != null;

    /// <summary>
    /// Fails with an exception only when no view exists or the source pass yields nothing; each
    /// auxiliary pass independently becomes null on failure.
    /// </summary>
    public CapturedImages Capture(CaptureRequest request)
    {
        // ResolveView returns null when there is no active document, or when the document's
        // ActiveView is itself null.
        var view = ResolveView(request.Viewport)
            ?? throw new InvalidOperationException("No active Rhino view available for capture.");

        // The using declarations dispose in reverse: the frustum aspect is restored first, then
        // the camera, then the selection, so each scope restores the state captured after the one
        // before it.
        using var _ = new ClearSelectionScope(view);
        // PushProjection returns null for an Active viewport; a using declaration on null is
        // allowed and simply skips Dispose.
        using var __ = PushProjection(view, request.Viewport);

        // Read after the projection is applied but before the aspect scope runs; only the
        // ZBufferCapture depth path uses this native size.
        var nativeSize = view.ActiveViewport.Size;
        // The target dimensions are used as given; FrustumAspectScope divides width by height.
        var targetSize = new ImgSize(request.TargetWidth, request.TargetHeight);

        // Match the frustum aspect to the target aspect for every pass.
        using var _a = new FrustumAspectScope(view, targetSize);

        // The source is captured without viewport decorations (construction grid/axes,
        // world axes, gumball, safe frame).
        var sourceBase64 = CaptureSource(view, targetSize, request.SourceDisplayModeName);
        // Each auxiliary pass runs only if requested and goes through CaptureAndEncode, which
        // turns any exception or null bitmap into a null string.
        string edgesBase64 = request.CaptureEdges ? CaptureAndEncode(() => CaptureEdgePass(view, targetSize), targetSize) : null;
        string depthBase64 = request.CaptureDepth ? CaptureAndEncode(() => CaptureDepth(view, nativeSize, targetSize), targetSize) : null;
        string idPassBase64 = request.CaptureIdPass ? CaptureAndEncode(() => CaptureIdPass(view, targetSize), targetSize) : null;

        // Width and Height echo the request, which holds for every pass because each one is
        // resized to the target size.
        return new CapturedImages
        {
            SourceBase64 = sourceBase64,
            EdgesBase64 = edgesBase64,
            DepthBase64 = depthBase64,
            IdPassBase64 = idPassBase64,
            Width = request.TargetWidth,
            Height = request.TargetHeight
        };
    }

    /// <summary>
    /// Only an Active descriptor with a name selects a specific view; every other kind uses the
    /// document's active view, whose camera PushProjection then changes.
    /// </summary>
    private static RhinoView ResolveView(ViewportDescriptor vp)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return null;

        // Example: Kind Active with Name "Top" returns the first view whose active viewport is
        // named "Top"; if none matches, the active view is used.
        if (vp is not null && vp.Kind == ViewportKind.Active)
        {
            var match = doc.Views.FirstOrDefault(v => v.ActiveViewport.Name == vp.Name);
            if (match != null) return match;
        }
        return doc.Views.ActiveView;
    }

    /// <summary>
    /// Leaves the camera untouched for a null or Active descriptor; otherwise it changes the camera
    /// and returns a scope that restores it on Dispose.
    /// </summary>
    private static IDisposable PushProjection(RhinoView view, ViewportDescriptor vp)
    {
        if (vp == null || vp.Kind == ViewportKind.Active)
            return null;

        var rvp = view.ActiveViewport;
        // The snapshot is taken before any SetProjection or ZoomExtents, so disposing the returned
        // scope returns to the pre-capture camera.
        var snapshot = new ViewportInfo(rvp);

        // Unlisted kinds map to false and are reported below like a failed projection.
        bool applied = vp.Kind switch
        {
            ViewportKind.Top => rvp.SetProjection(DefinedViewportProjection.Top, null, true),
            ViewportKind.Front => rvp.SetProjection(DefinedViewportProjection.Front, null, true),
            ViewportKind.Right => rvp.SetProjection(DefinedViewportProjection.Right, null, true),
            ViewportKind.Left => rvp.SetProjection(DefinedViewportProjection.Left, null, true),
            ViewportKind.Bottom => rvp.SetProjection(DefinedViewportProjection.Bottom, null, true),
            ViewportKind.Back => rvp.SetProjection(DefinedViewportProjection.Back, null, true),
            ViewportKind.Perspective => rvp.SetProjection(DefinedViewportProjection.Perspective, null, true),
            ViewportKind.TwoPoint => rvp.SetProjection(DefinedViewportProjection.TwoPointPerspective, null, true),
            ViewportKind.Isometric => ApplyIsometric(rvp),
            ViewportKind.Named => RestoreNamedView(vp.Name, rvp),
            _ => false
        };

        // Never fail silently: if the requested camera could not be applied (e.g.
        // an unknown named view for this document), the capture uses the current
        // camera and says so.
        if (!applied)
            RhinoApp.WriteLine($"[obviVel] Viewport '{vp.Name}' ({vp.Kind}) could not be applied; using current camera.");
        else if (vp.Kind.RequiresZoomExtents())
            rvp.ZoomExtents();

        // Returned even when applying failed, because a partly applied projection may already have
        // changed the viewport.
        return new ProjectionRestoreScope(view, snapshot);
    }

    /// <summary>
    /// Starts from the parallel Top projection, then puts the camera on the unitized (1,-1,1)
    /// direction at distance 100, about (57.7,-57.7,57.7), looking at the origin with Z up; it
    /// reports success unconditionally.
    /// </summary>
    private static bool ApplyIsometric(RhinoViewport rvp)
    {
        rvp.SetProjection(DefinedViewportProjection.Top, null, true);
        var direction = new Vector3d(1.0, -1.0, 1.0);
        direction.Unitize();
        var camera = Point3d.Origin + direction * 100.0;
        rvp.SetCameraLocations(Point3d.Origin, camera);
        rvp.CameraUp = Vector3d.ZAxis;
        return true;
    }

    /// <summary>
    /// Returns false when there is no document or FindByName gives a negative index; otherwise it
    /// returns the result of the aspect-preserving restore.
    /// </summary>
    private static bool RestoreNamedView(string name, RhinoViewport rvp)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return false;
        var idx = doc.NamedViews.FindByName(name);
        if (idx < 0) return false;
        return doc.NamedViews.RestoreWithAspectRatio(idx, rvp);
    }

    /// <summary>
    /// The source pass: rendered in the requested display mode (or the view's
    /// current one), without viewport decorations, encoded as JPEG. The view's
    /// original display mode is restored afterwards.
    /// </summary>
    private static string CaptureSource(RhinoView view, ImgSize targetSize, string displayModeName)
    {
        // The mode is saved before the try so that the finally block can always put it back, even
        // if the capture throws.
        var viewportModel = view.ActiveViewport;
        var originalMode = viewportModel.DisplayMode;
        try
        {
            // An empty or unknown display mode name falls back to the view's current mode.
            var resolved = ResolveDisplayMode(displayModeName) ?? originalMode;
            using var _ = new HideViewportDecorationsScope(viewportModel);
            Bitmap raw;
            // Modes with a non-empty realtime display id go through CaptureInDisplayMode; others
            // are set on the viewport and captured after a redraw.
            if (resolved.DisplayAttributes.RealtimeDisplayId != Guid.Empty)
                raw = CaptureInDisplayMode(view, targetSize, resolved, AcceptAnyBitmap);
            else
            {
                viewportModel.DisplayMode = resolved;
                raw = CaptureRedrawnViewportBitmap(view, targetSize);
            }
            // Unlike the auxiliary passes, a missing source bitmap throws, so the whole Capture
            // call fails.
            using var bmp = raw ?? throw new InvalidOperationException("Source capture returned no bitmap.");
            // ResizeToTarget always returns a new bitmap, so the raw bitmap and the resized one
            // are disposed separately.
            using var resized = ResizeToTarget(bmp, targetSize);
            return ToJpegBase64(resized);
        }
        finally
        {
            // Runs after the decorations scope inside the try has already been disposed, and also
            // runs when the capture throws.
            viewportModel.DisplayMode = originalMode;
            view.Redraw();
        }
    }

    /// <summary>
    /// Returns null for a null or empty name; otherwise it returns the first registered mode whose
    /// English or localized name matches exactly.
    /// </summary>
    private static DisplayModeDescription ResolveDisplayMode(string displayModeName)
    {
        if (string.IsNullOrEmpty(displayModeName)) return null;
        return DisplayModeDescription.GetDisplayModes()
            .FirstOrDefault(m => m.EnglishName == displayModeName || m.LocalName == displayModeName);
    }

    /// <summary>
    /// Captures in <paramref name="mode"/>. Prefers the display-mode-taking
    /// CaptureToBitmap overload; falls back to the redraw+capture path.
    /// Permanently switches the viewport (callers restore via try/finally).
    /// </summary>
    private static Bitmap CaptureInDisplayMode(
        RhinoView view, ImgSize captureSize, DisplayModeDescription mode, Func<Bitmap, bool> accept)
    {
        // The display-mode overload is tried first; an exception is logged and handled like a
        // rejected bitmap.
        try
        {
            var bmp = view.CaptureToBitmap(captureSize, mode);
            // A bitmap the accept predicate rejects is disposed and the redraw path is used
            // instead.
            if (accept(bmp)) return bmp;
            bmp?.Dispose();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[RhinoCapture] display-mode overload capture failed, falling back to redraw capture: " + ex.Message);
        }
        // Fallback: switch the viewport to the mode and capture the redrawn viewport bitmap.
        view.ActiveViewport.DisplayMode = mode;
        return CaptureRedrawnViewportBitmap(view, captureSize);
    }

    /// <summary>
    /// Captures a pass, resizes it to the target size and encodes it as PNG base64.
    /// Returns null when the pass or its resize fails, so the main frame survives.
    /// </summary>
    private static string CaptureAndEncode(Func<Bitmap> capture, ImgSize targetSize)
    {
        // Declared outside the try so the finally block disposes the raw bitmap on every path,
        // including a failed resize or encode.
        Bitmap raw = null;
        try
        {
            raw = capture();
            if (raw == null) return null;
            // ResizeToTarget returns a separate copy, which is disposed after encoding; raw is
            // disposed in the finally block.
            using var resized = ResizeToTarget(raw, targetSize);
            return ToPngBase64(resized);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[RhinoCapture] Auxiliary capture failed: " + ex.Message);
            return null;
        }
        finally
        {
            raw?.Dispose();
        }
    }

    /// <summary>
    /// Always returns a new bitmap that the caller owns. Example: a 1920x1080 capture for a
    /// 1024x576 target is scaled with the Bitmap(Image, Size) constructor without extra aspect
    /// handling; FrustumAspectScope has already matched the aspect.
    /// </summary>
    private static Bitmap ResizeToTarget(Bitmap raw, ImgSize targetSize)
    {
        if (raw.Width == targetSize.Width && raw.Height == targetSize.Height)
            return new Bitmap(raw);
        return new Bitmap(raw, targetSize);
    }

    // The edge pass renders in the bundled edge display mode (imported from an
    // embedded INI) without viewport decorations; empty or low-contrast results
    // are rejected.

    private static Bitmap CaptureEdgePass(RhinoView view, ImgSize captureSize)
    {
        // A null mode means the embedded INI could not be found or imported, so the edge image
        // ends up null.
        var edgeMode = EnsureEdgePassMode();
        if (edgeMode == null) return null;
        var viewportModel = view.ActiveViewport;
        var originalMode = viewportModel.DisplayMode;
        try
        {
            using var _ = new HideViewportDecorationsScope(viewportModel);
            Bitmap raw;
            if (edgeMode.DisplayAttributes.RealtimeDisplayId != Guid.Empty)
                raw = CaptureInDisplayMode(view, captureSize, edgeMode, CaptureBitmapDiagnostics.HasUsableContrast);
            else
            {
                viewportModel.DisplayMode = edgeMode;
                raw = CaptureRedrawnViewportBitmap(view, captureSize);
            }
            // Applies to both capture paths; a low-contrast or null result is disposed and null is
            // returned.
            return ValidateAuxiliaryCapture("Edge", "display mode capture", raw);
        }
        finally
        {
            viewportModel.DisplayMode = originalMode;
            view.Redraw();
        }
    }

    private static DisplayModeDescription EnsureEdgePassMode()
    {
        // The static flag is passed by ref so the purge state persists across calls.
        return EnsureBundledDisplayMode(EdgePassModeName, "Edge", ref _edgePassModePurged);
    }

    /// <summary>
    /// Deletes every registered mode with this English name the first time it is called for a flag;
    /// later calls return at once. Because it runs before the lookup in EnsureBundledDisplayMode,
    /// the first use in a process always imports the mode from the embedded INI.
    /// </summary>
    private static void PurgeStaleModeOnce(string modeName, ref bool purgedFlag)
    {
        lock (_displayModePurgeLock)
        {
            if (purgedFlag) return;
            foreach (var mode in DisplayModeDescription.GetDisplayModes()
                .Where(m => m.EnglishName == modeName)
                .ToArray())
            {
                DisplayModeDescription.DeleteDisplayMode(mode.Id);
            }
            // Set even when no matching mode existed, so the scan is not repeated.
            purgedFlag = true;
        }
    }

    /// <summary>
    /// Depth pass. Tries ZBufferCapture at the view's native viewport size first,
    /// then the scripted ShowZBuffer viewport capture, then ShowZBuffer with
    /// ViewCaptureToFile. An unavailable mechanism returns null.
    /// </summary>
    private static Bitmap CaptureDepth(RhinoView view, ImgSize nativeSize, ImgSize targetSize)
    {
        // Each fallback runs only when the previous one returned null; only the first one works at
        // the native viewport size, while the others capture at the target size.
        return CaptureDepthWithZBufferCapture(view, nativeSize)
            ?? CaptureDepthWithShowZBuffer(view, targetSize)
            ?? CaptureDepthWithShowZBufferFileCapture(view, targetSize);
    }

    private static Bitmap CaptureDepthWithZBufferCapture(RhinoView view, ImgSize nativeSize)
    {
        // Redraw and Wait bring the viewport up to date before ZBufferCapture reads it.
        view.Redraw();
        RhinoApp.Wait();
        using var zbuffer = new ZBufferCapture(view.ActiveViewport);
        // Shaded mode with isocurves, wires, curves, points, text, annotations and lights turned
        // off, so only surfaces contribute depth.
        zbuffer.SetDisplayMode(DisplayModeDescription.ShadedId);
        zbuffer.ShowIsocurves(false);
        zbuffer.ShowMeshWires(false);
        zbuffer.ShowCurves(false);
        zbuffer.ShowPoints(false);
        zbuffer.ShowText(false);
        zbuffer.ShowAnnotations(false);
        zbuffer.ShowLights(false);

        // These statistics decide whether any depth map is produced and set the range the ZValueAt
        // rasterizer maps to grayscale.
        int hitCount = zbuffer.HitCount();
        float minZ = zbuffer.MinZ();
        float maxZ = zbuffer.MaxZ();
        RhinoApp.WriteLine($"[obviVel][Depth] HitCount={hitCount} MinZ={minZ:F6} MaxZ={maxZ:F6}");

        // Empty buffer, or a constant depth, is background everywhere:
        // do not emit a fake depth map.
        if (hitCount == 0 || (maxZ - minZ) < 1e-6f)
        {
            RhinoApp.WriteLine("[obviVel][Depth] no valid depth range, skipping depth pass");
            return null;
        }

        // The grayscale bitmap accessor is looked up by name, as it differs between versions.
        System.Reflection.MethodInfo grayscaleBitmapMethod = null;
        var zbufferType = zbuffer.GetType();
        grayscaleBitmapMethod = zbufferType.GetMethod("GrayscaleDib")
            ?? zbufferType.GetMethod("GrayscaleBitmap")
            ?? zbufferType.GetMethod("ToBitmap");
        // Invoke passes no arguments, so only a public parameterless method found by one of the
        // three names can succeed; if none is found, raw is null.
        var raw = grayscaleBitmapMethod?.Invoke(zbuffer, null) as Bitmap;
        // The zbuffer is still alive at this point because its using declaration lasts to the end
        // of the method, so the ZValueAt fallback can still sample it.
        return ValidateAuxiliaryCapture("Depth", "ZBufferCapture." + (grayscaleBitmapMethod?.Name ?? "MissingBitmapMethod"), raw)
            // Missing or empty bitmap: rasterize from ZValueAt instead.
            ?? CaptureDepthWithZValues(zbuffer, nativeSize, minZ, maxZ);
    }

    /// <summary>
    /// Samples each pixel of the native-size frame through the ZValueAt method group and maps it
    /// against the min/max range; CaptureAndEncode resizes the result later. Exceptions are caught
    /// so the ShowZBuffer fallbacks still run.
    /// </summary>
    private static Bitmap CaptureDepthWithZValues(ZBufferCapture zbuffer, ImgSize captureSize, float minZ, float maxZ)
    {
        try
        {
            RhinoApp.WriteLine("[obviVel][Depth] falling back to ZBufferCapture.ZValueAt rasterizer");
            var grayscale = DepthBitmapRasterizer.FromZValues(
                captureSize.Width,
                captureSize.Height,
                minZ,
                maxZ,
                zbuffer.ZValueAt);
            return ValidateAuxiliaryCapture("Depth", "ZBufferCapture.ZValueAt rasterizer", grayscale);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[obviVel][Depth] ZValueAt rasterizer failed: " + ex.Message);
            return null;
        }
    }

    private static Bitmap CaptureDepthWithShowZBuffer(RhinoView view, ImgSize targetSize)
    {
        // Records whether _ShowZBuffer was switched on, so the finally block runs it a second time
        // only in that case.
        var enabled = false;
        var views = RhinoDoc.ActiveDoc.Views;
        var previousView = views.ActiveView;
        try
        {
            RhinoApp.WriteLine("[obviVel][Depth] falling back to ShowZBuffer capture");
            // The previous active view is saved first and restored in the finally block, whatever
            // the outcome.
            views.ActiveView = view; // the scripted command acts on the active view
            enabled = RhinoApp.RunScript("_ShowZBuffer", echo: false);
            if (!enabled) return null;
            // Decorations are hidden only around this capture; the scope is disposed before the
            // z-buffer display is switched back.
            using var _ = new HideViewportDecorationsScope(view.ActiveViewport);
            return ValidateAuxiliaryCapture("Depth", "ShowZBuffer viewport capture", CaptureRedrawnViewportBitmap(view, targetSize));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[obviVel][Depth] ShowZBuffer fallback failed: " + ex.Message);
            return null;
        }
        finally
        {
            if (enabled)
            {
                // Running the command again switches the z-buffer display back; the redraw and
                // Wait let the viewport settle before the previous active view is restored.
                RhinoApp.RunScript("_ShowZBuffer", echo: false);
                view.Redraw();
                RhinoApp.Wait();
            }
            views.ActiveView = previousView;
        }
    }

    private static Bitmap CaptureDepthWithShowZBufferFileCapture(RhinoView view, ImgSize targetSize)
    {
        // A fresh Guid name prevents collisions with earlier runs; the file is deleted afterwards
        // unless capture debugging is enabled.
        var path = Path.Combine(Path.GetTempPath(), "obviVel", "CaptureDiagnostics",
            $"depth-{Guid.NewGuid():N}.png");
        var enabled = false;
        var views = RhinoDoc.ActiveDoc.Views;
        var previousView = views.ActiveView;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            RhinoApp.WriteLine("[obviVel][Depth] falling back to ShowZBuffer ViewCaptureToFile");
            views.ActiveView = view; // the scripted commands act on the active view
            enabled = RhinoApp.RunScript("_ShowZBuffer", echo: false);
            if (!enabled) return null;
            view.Redraw();
            RhinoApp.Wait();

            // Captures at the target size with scale 1 and with the grid and all axes off; a
            // failed command or a missing file ends this fallback with null.
            if (!RhinoApp.RunScript(
                    $"-_ViewCaptureToFile \"{path}\" _Width={targetSize.Width} _Height={targetSize.Height} _Scale=1 _DrawGrid=_No _DrawWorldAxes=_No _DrawCPlaneAxes=_No _Enter",
                    echo: false)
                || !File.Exists(path))
                return null;

            // Reading all bytes into memory leaves the file unlocked so the finally block can
            // delete it.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var raw = new Bitmap(stream);

            // Copying into a new Bitmap detaches the result from the memory stream and the raw
            // bitmap, which are both disposed when the method returns.
            return ValidateAuxiliaryCapture("Depth", "ShowZBuffer ViewCaptureToFile", new Bitmap(raw));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[obviVel][Depth] ShowZBuffer file fallback failed: " + ex.Message);
            return null;
        }
        finally
        {
            if (enabled)
            {
                RhinoApp.RunScript("_ShowZBuffer", echo: false);
                view.Redraw();
                RhinoApp.Wait();
            }
            views.ActiveView = previousView;
            if (!IsCaptureDebugEnabled())
                TryDeleteFile(path);
        }
    }

    /// <summary>
    /// Takes ownership of the bitmap: it is returned unchanged when it has usable contrast,
    /// otherwise disposed and replaced by null. The debug copy is saved before the check, so
    /// rejected images are kept too.
    /// </summary>
    private static Bitmap ValidateAuxiliaryCapture(string tag, string stage, Bitmap bitmap)
    {
        SaveDebugCapture(tag, stage, bitmap);
        if (CaptureBitmapDiagnostics.HasUsableContrast(bitmap))
            return bitmap;

        bitmap?.Dispose();
        RhinoApp.WriteLine($"[obviVel][{tag}] {stage} produced an empty or low-contrast bitmap");
        return null;
    }

    private static void SaveDebugCapture(string tag, string stage, Bitmap bitmap)
    {
        // A null bitmap or disabled debugging makes this a no-op; failures while saving are only
        // logged.
        if (!IsCaptureDebugEnabled() || bitmap == null) return;
        try
        {
            // Replaces every non-alphanumeric character, so "ZBufferCapture.ZValueAt rasterizer"
            // becomes "ZBufferCapture-ZValueAt-rasterizer".
            var safeStage = new string(stage
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
                .ToArray());
            var dir = Path.Combine(Path.GetTempPath(), "obviVel", "CaptureDiagnostics");
            Directory.CreateDirectory(dir);
            // The UTC timestamp includes milliseconds, so successive stages get distinct file
            // names.
            var path = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{tag}-{safeStage}.png");
            bitmap.Save(path, ImageFormat.Png);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[obviVel][{tag}] debug capture save failed: {ex.Message}");
        }
    }

    private static bool IsCaptureDebugEnabled()
    {
        // Only "1" or "true", in any letter case, enable debugging; an unset variable or any other
        // value disables it.
        var value = Environment.GetEnvironmentVariable("OBVIVEL_CAPTURE_DEBUG");
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Diagnostic temp cleanup must never affect the capture result.
        }
    }

    private static Bitmap CaptureRedrawnViewportBitmap(RhinoView view, ImgSize captureSize)
    {
        // Redraw, then capture at the requested size.
        view.Redraw();
        // Wait lets the queued redraw finish before CaptureToBitmap reads the viewport.
        RhinoApp.Wait();
        return view.CaptureToBitmap(captureSize);
    }

    /// <summary>JPEG encode for the source image. Auxiliary channels
    /// (edges/depth/id pass) stay PNG.</summary>
    private static string ToJpegBase64(Bitmap bmp)
    {
        return EncodeBase64(bmp, ImageFormat.Jpeg);
    }

    private static string ToPngBase64(Bitmap bmp)
    {
        return EncodeBase64(bmp, ImageFormat.Png);
    }

    private static string EncodeBase64(Bitmap bmp, ImageFormat format)
    {
        // Sets 96 DPI metadata on the caller's bitmap itself before encoding.
        bmp.SetResolution(96, 96);
        using var ms = new MemoryStream();
        bmp.Save(ms, format);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>ID pass: renders the view in the bundled ID display mode without
    /// viewport decorations. Returns null when the mode is unavailable.</summary>
    private static Bitmap CaptureIdPass(RhinoView view, ImgSize captureSize)
    {
        // Without the bundled ID mode there is no ID image; the viewport is not touched in that
        // case.
        var idMode = EnsureIdPassMode();
        if (idMode == null) return null;

        var viewportModel = view.ActiveViewport;
        var originalMode = viewportModel.DisplayMode;
        try
        {
            using var _ = new HideViewportDecorationsScope(viewportModel);
            Bitmap raw;
            if (idMode.DisplayAttributes.RealtimeDisplayId != Guid.Empty)
                raw = CaptureInDisplayMode(view, captureSize, idMode, AcceptAnyBitmap);
            else
            {
                viewportModel.DisplayMode = idMode;
                raw = CaptureRedrawnViewportBitmap(view, captureSize);
            }
            // Unlike the edge pass, the ID result gets no contrast check; the caller owns and
            // disposes the returned bitmap.
            return raw;
        }
        finally
        {
            viewportModel.DisplayMode = originalMode;
            view.Redraw();
        }
    }

    private static DisplayModeDescription EnsureIdPassMode()
    {
        return EnsureBundledDisplayMode(IdPassModeName, "Id", ref _idPassModePurged);
    }

    /// <summary>
    /// Returns the bundled display mode <paramref name="modeName"/>, importing it
    /// from its embedded INI resource when it is not registered yet. Stale modes of
    /// the same name are deleted once per session. The imported mode is hidden from
    /// the menu and the Shade command.
    /// </summary>
    private static DisplayModeDescription EnsureBundledDisplayMode(
        string modeName, string logTag, ref bool purgedFlag)
    {
        // The purge runs before the lookup, so on the first call in a process the lookup finds
        // nothing and the mode is re-imported.
        PurgeStaleModeOnce(modeName, ref purgedFlag);
        // Reuse an already-imported mode by its name.
        var existing = DisplayModeDescription.GetDisplayModes()
            .FirstOrDefault(m => m.EnglishName == modeName);
        if (existing != null) return existing;

        var extracted = ExtractBundledIni(modeName, logTag);
        // A missing embedded resource has already been logged by ExtractBundledIni.
        if (extracted == null) return null;
        try
        {
            // ImportFromFile returns the created mode's Guid (Guid.Empty on failure).
            var modeId = DisplayModeDescription.ImportFromFile(extracted);
            // Both failure paths return null, and the finally block still deletes the extracted
            // file.
            if (modeId == Guid.Empty)
            {
                RhinoApp.WriteLine($"[obviVel][{logTag}] ImportFromFile failed for {Path.GetFileName(extracted)} (Guid.Empty).");
                return null;
            }

            var imported = DisplayModeDescription.GetDisplayMode(modeId);
            if (imported == null)
            {
                RhinoApp.WriteLine($"[obviVel][{logTag}] imported {modeName} display mode not found after ImportFromFile.");
                return null;
            }
            // Hidden from the display mode menu and the Shade command; UpdateDisplayMode stores
            // these changes on the registered mode.
            imported.InMenu = false;
            imported.SupportsShadeCommand = false;
            DisplayModeDescription.UpdateDisplayMode(imported);
            return imported;
        }
        finally
        {
            // The mode stays registered after import; the extracted INI is no longer needed.
            TryDeleteFile(extracted);
        }
    }

    private static string ExtractBundledIni(string modeName, string logTag)
    {
        // Extracts to a fixed temp path, obviVel/<modeName>.ini, and overwrites any earlier copy.
        var fileName = modeName + ".ini";
        using var resource = OpenBundledIniStream(fileName);
        if (resource == null)
        {
            RhinoApp.WriteLine($"[obviVel][{logTag}] embedded {fileName} resource not found.");
            return null;
        }
        var dir = Path.Combine(Path.GetTempPath(), "obviVel");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        using var fileStream = File.Create(path);
        resource.CopyTo(fileStream);
        return path;
    }

    private static Stream OpenBundledIniStream(string fileName)
    {
        var asm = Assembly.GetExecutingAssembly();
        var exactName = "obviVel.Rhino.Resources." + fileName;
        // The exact namespace-qualified name is tried first; otherwise the first resource whose
        // name ends with the file name, ignoring case, is used.
        var stream = asm.GetManifestResourceStream(exactName);
        if (stream != null) return stream;
        var named = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        return named == null ? null : asm.GetManifestResourceStream(named);
    }

    /// <summary>
    /// Shows the viewport in the ID display mode, lets the user click a point and
    /// returns the ID colour under it as "#RRGGBB", or null when nothing was picked.
    /// </summary>
    public string PickIdColor(ViewportDescriptor viewport)
    {
        // Returns null without changing the view when no view exists or the ID mode cannot be
        // provided.
        var view = ResolveView(viewport);
        if (view == null) return null;

        // Ensure the mode before PushProjection so the projection scope stays balanced.
        var idMode = EnsureIdPassMode();
        if (idMode == null) return null;

        // Apply the same camera/projection as Capture.
        using var _ = PushProjection(view, viewport);
        var vp = view.ActiveViewport;
        var orig = vp.DisplayMode;
        try
        {
            // The original mode is saved before the try, so the finally block restores it even
            // when the pick is cancelled.
            vp.DisplayMode = idMode;
            // Hide viewport decorations while the ID render is on screen.
            using var __ = new HideViewportDecorationsScope(vp);
            view.Redraw();
            RhinoApp.Wait();

            var gp = new GetPoint();
            gp.SetCommandPrompt(Localization.Get("EyedropperSelect", "Pick a point on the ID Pass region"));
            // Snapping is disabled so the picked point is the actual cursor location.
            gp.PermitObjectSnap(false);
            gp.PermitOrthoSnap(false);
            // Any result other than a picked point, such as a cancel, returns null.
            if (gp.Get() != GetResult.Point) return null;

            var pt = gp.Point2d();

            // Screen to image: scale the click by the bitmap/viewport size ratio.
            using var bmp = view.CaptureToBitmap();
            if (bmp == null) return null;

            // Example: a 2000-pixel-wide bitmap for a 1000-pixel-wide viewport gives sx = 2, so a
            // click at x = 300.4 maps to Math.Round(600.8) = 601.
            var sx = (float)bmp.Width / vp.Size.Width;
            var sy = (float)bmp.Height / vp.Size.Height;
            var ix = (int)Math.Round(pt.X * sx);
            var iy = (int)Math.Round(pt.Y * sy);
            // A click mapped outside the bitmap returns null instead of throwing in GetPixel.
            if (ix < 0 || ix >= bmp.Width || iy < 0 || iy >= bmp.Height) return null;

            var c = bmp.GetPixel(ix, iy);
            // Alpha is ignored; R=255, G=0, B=128 gives "#FF0080".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        finally
        {
            // The decorations scope has already been disposed at the end of the try; the
            // projection scope is disposed after this, when the method returns.
            vp.DisplayMode = orig;
            view.Redraw();
        }
    }

    /// <summary>
    /// Restores the camera snapshot taken by PushProjection and redraws the view.
    /// </summary>
    private sealed class ProjectionRestoreScope : IDisposable
    {
        private readonly RhinoView _view;
        private readonly ViewportInfo _snapshot;

        public ProjectionRestoreScope(RhinoView view, ViewportInfo snapshot)
        {
            _view = view;
            _snapshot = snapshot;
        }

        public void Dispose()
        {
            _view.ActiveViewport.SetViewProjection(_snapshot, true);
            _view.Redraw();
        }
    }

    /// <summary>
    /// The constructor sets the frustum aspect to width divided by height (1024x576 gives about
    /// 1.778), then redraws and waits so later passes see it; Dispose reapplies the full snapshot
    /// taken before the change.
    /// </summary>
    private sealed class FrustumAspectScope : IDisposable
    {
        private readonly RhinoView _view;
        private readonly ViewportInfo _snapshot;

        public FrustumAspectScope(RhinoView view, ImgSize targetSize)
        {
            _view = view;
            _snapshot = new ViewportInfo(view.ActiveViewport);
            var frustum = new ViewportInfo(view.ActiveViewport);
            frustum.FrustumAspect = (double)targetSize.Width / targetSize.Height;
            view.ActiveViewport.SetViewProjection(frustum, true);
            view.Redraw();
            RhinoApp.Wait();
        }

        public void Dispose()
        {
            _view.ActiveViewport.SetViewProjection(_snapshot, true);
            _view.Redraw();
        }
    }

    /// <summary>
    /// Records the ids of the selected objects and deselects them, redrawing only if anything was
    /// selected; Dispose reselects the same ids. With no active document it records nothing and
    /// does nothing.
    /// </summary>
    private sealed class ClearSelectionScope : IDisposable
    {
        private readonly RhinoView _view;
        private readonly RhinoDoc _doc;
        private readonly Guid[] _selectedIds;

        public ClearSelectionScope(RhinoView view)
        {
            _view = view;
            _doc = RhinoDoc.ActiveDoc;
            if (_doc == null)
            {
                _selectedIds = Array.Empty<Guid>();
                return;
            }

            _selectedIds = _doc.Objects.GetSelectedObjects(false, false)
                .Select(o => o.Id)
                .ToArray();
            if (_selectedIds.Length == 0)
                return;

            _doc.Objects.UnselectAll();
            _view.Redraw();
        }

        public void Dispose()
        {
            if (_doc == null || _selectedIds.Length == 0) return;
            _doc.Objects.Select(_selectedIds, true);
            _view.Redraw();
        }
    }

    /// <summary>
    /// Turns off the construction grid, construction axes and world axes of the viewport, the
    /// application-wide auto gumball setting, and the document's safe frame; Dispose puts each one
    /// back.
    /// </summary>
    private sealed class HideViewportDecorationsScope : IDisposable
    {
        private readonly RhinoViewport _viewport;
        private readonly bool _origConstructionGrid;
        private readonly bool _origConstructionAxes;
        private readonly bool _origWorldAxes;
        private readonly bool _origAutoGumballEnabled;
        private readonly RhinoDoc _doc;
        private readonly bool _safeFrameWasActive;
        private readonly bool _origLiveFrameOn;
        private readonly bool _origActionFrameOn;
        private readonly bool _origTitleFrameOn;
        private readonly bool _origFieldsOn;

        public HideViewportDecorationsScope(RhinoViewport viewport)
        {
            _viewport = viewport;
            _origConstructionGrid = viewport.ConstructionGridVisible;
            _origConstructionAxes = viewport.ConstructionAxesVisible;
            _origWorldAxes = viewport.WorldAxesVisible;
            viewport.ConstructionGridVisible = false;
            viewport.ConstructionAxesVisible = false;
            viewport.WorldAxesVisible = false;

            // AutoGumballEnabled is a global setting, not a per-viewport one, so a missed Dispose
            // would leave it off everywhere.
            _origAutoGumballEnabled = ModelAidSettings.AutoGumballEnabled;
            ModelAidSettings.AutoGumballEnabled = false;

            _doc = RhinoDoc.ActiveDoc;
            if (_doc != null)
            {
                var rs = _doc.RenderSettings;
                _origLiveFrameOn = rs.SafeFrame.LiveFrameOn;
                _origActionFrameOn = rs.SafeFrame.ActionFrameOn;
                _origTitleFrameOn = rs.SafeFrame.TitleFrameOn;
                _origFieldsOn = rs.SafeFrame.FieldsOn;
                // The safe frame counts as active only if it is enabled and at least one of its
                // frames or fields is on; only then is it changed, and Dispose writes it back only
                // in that case.
                _safeFrameWasActive = rs.SafeFrame.Enabled
                    && (_origLiveFrameOn || _origActionFrameOn || _origTitleFrameOn || _origFieldsOn);
                if (_safeFrameWasActive)
                {
                    rs.SafeFrame.LiveFrameOn = false;
                    rs.SafeFrame.ActionFrameOn = false;
                    rs.SafeFrame.TitleFrameOn = false;
                    rs.SafeFrame.FieldsOn = false;
                    // The modified settings are assigned back to the document; reading them alone
                    // does not apply the change.
                    _doc.RenderSettings = rs;
                }
            }
        }

        public void Dispose()
        {
            // The viewport flags and the gumball setting are restored unconditionally, whether or
            // not the safe frame was touched.
            _viewport.ConstructionGridVisible = _origConstructionGrid;
            _viewport.ConstructionAxesVisible = _origConstructionAxes;
            _viewport.WorldAxesVisible = _origWorldAxes;
            ModelAidSettings.AutoGumballEnabled = _origAutoGumballEnabled;
            if (_doc != null && _safeFrameWasActive)
            {
                var rs = _doc.RenderSettings;
                rs.SafeFrame.LiveFrameOn = _origLiveFrameOn;
                rs.SafeFrame.ActionFrameOn = _origActionFrameOn;
                rs.SafeFrame.TitleFrameOn = _origTitleFrameOn;
                rs.SafeFrame.FieldsOn = _origFieldsOn;
                _doc.RenderSettings = rs;
            }
        }
    }
}
