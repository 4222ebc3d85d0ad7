// Stand-in for RhinoCommon's RhinoViewport: a named camera with a display mode, standard projections and zoom extents.
using System.Drawing;
using System.Numerics;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum DefinedViewportProjection
{
    Top = 1,
    Bottom = 2,
    Left = 3,
    Right = 4,
    Front = 5,
    Back = 6,
    Perspective = 7,
    TwoPointPerspective = 8
}

public sealed class RhinoViewport
{
    private readonly RhinoDoc _doc;
    private Size _size = new(800, 600);

    internal RhinoViewport(RhinoDoc doc, string name, DefinedViewportProjection projection)
    {
        _doc = doc;
        Name = name;
        Camera.Aspect = (float)_size.Width / _size.Height;
        SetProjection(projection, null, true);
        DisplayMode = DisplayModeDescription.GetDisplayMode(
            projection == DefinedViewportProjection.Perspective ? DisplayModeDescription.ShadedId : DisplayModeDescription.WireframeId);
    }

    public string Name { get; private set; }
    public DisplayModeDescription DisplayMode { get; set; }
    public bool ConstructionGridVisible { get; set; } = true;
    public bool ConstructionAxesVisible { get; set; } = true;
    public bool WorldAxesVisible { get; set; } = true;

    // A resize keeps the vertical extent and adapts the frustum to the new shape.
    public Size Size
    {
        get => _size;
        set
        {
            if (value.Width <= 0 || value.Height <= 0) return;
            _size = value;
            Camera.Aspect = (float)value.Width / value.Height;
        }
    }

    public Vector3d CameraUp
    {
        get => new(Camera.Up.X, Camera.Up.Y, Camera.Up.Z);
        set => Camera.Up = value.ToNumerics();
    }

    internal Camera Camera { get; private set; } = new();
    // Construction plane: origin and its X and Y axes.
    internal (Vector3 Origin, Vector3 X, Vector3 Y) ConstructionPlane { get; private set; } = (Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
    internal bool ShowZBuffer { get; set; }
    internal RhinoDoc Document => _doc;

    public bool SetProjection(DefinedViewportProjection projection, string? viewName, bool updateConstructionPlane)
    {
        (Vector3 toCamera, Vector3 up, bool parallel)? setup = projection switch
        {
            DefinedViewportProjection.Top => (Vector3.UnitZ, Vector3.UnitY, true),
            DefinedViewportProjection.Bottom => (-Vector3.UnitZ, Vector3.UnitY, true),
            DefinedViewportProjection.Left => (-Vector3.UnitX, Vector3.UnitZ, true),
            DefinedViewportProjection.Right => (Vector3.UnitX, Vector3.UnitZ, true),
            DefinedViewportProjection.Front => (-Vector3.UnitY, Vector3.UnitZ, true),
            DefinedViewportProjection.Back => (Vector3.UnitY, Vector3.UnitZ, true),
            DefinedViewportProjection.Perspective => (Vector3.Normalize(new Vector3(1f, -1.4f, 0.9f)), Vector3.UnitZ, false),
            DefinedViewportProjection.TwoPointPerspective => (Vector3.Normalize(new Vector3(1f, -1.4f, 0f)), Vector3.UnitZ, false),
            _ => null
        };
        if (setup is not var (toCamera, up, parallel)) return false;

        var camera = Camera;
        var distance = Vector3.Distance(camera.Location, camera.Target);
        if (distance < 1e-3f) distance = 100;
        // Keep the extent seen at the target when switching between parallel and perspective.
        if (camera.Parallel && !parallel)
        {
            distance = camera.HalfHeight / 0.24f;
            camera.HalfHeight = 0.24f;
        }
        else if (!camera.Parallel && parallel)
            camera.HalfHeight *= distance;
        camera.Parallel = parallel;
        camera.Up = up;
        camera.Location = camera.Target + toCamera * distance;

        if (updateConstructionPlane)
        {
            var x = Vector3.Cross(up, toCamera);
            ConstructionPlane = parallel && projection is not (DefinedViewportProjection.Top or DefinedViewportProjection.Bottom)
                ? (Vector3.Zero, Vector3.Normalize(x), up)
                : (Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
        }
        if (viewName != null && viewName != Name)
        {
            Name = viewName;
            foreach (var view in _doc.Views.Where(v => v.ActiveViewport == this))
                RhinoView.RaiseRename(view);
        }
        return true;
    }

    // Frames all objects, looking along the current camera direction.
    public bool ZoomExtents()
    {
        var points = _doc.Objects.All.SelectMany(o => o.Mesh.Positions).ToList();
        if (points.Count == 0) return false;
        var min = points.Aggregate(Vector3.Min);
        var max = points.Aggregate(Vector3.Max);
        var center = (min + max) / 2;
        var radius = Math.Max(Vector3.Distance(min, max) / 2, 1e-3f);
        var corners = Enumerable.Range(0, 8)
            .Select(i => new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z) - center)
            .ToList();

        var camera = Camera;
        var (right, up, forward) = camera.Axes();
        const float margin = 1.1f;
        if (camera.Parallel)
        {
            var halfWidth = corners.Max(c => Math.Abs(Vector3.Dot(c, right)));
            var halfHeight = corners.Max(c => Math.Abs(Vector3.Dot(c, up)));
            camera.HalfHeight = Math.Max(halfHeight, halfWidth / camera.Aspect) * margin;
            camera.Target = center;
            camera.Location = center - forward * radius * 4;
        }
        else
        {
            var tanY = camera.HalfHeight / margin;
            var tanX = tanY * camera.Aspect;
            var distance = corners.Max(c => Math.Max(
                Math.Abs(Vector3.Dot(c, right)) / tanX,
                Math.Abs(Vector3.Dot(c, up)) / tanY) - Vector3.Dot(c, forward));
            camera.Target = center;
            camera.Location = center - forward * Math.Max(distance, radius * 0.1f);
        }
        return true;
    }

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
        Camera.Target = targetLocation.ToNumerics();
        Camera.Location = cameraLocation.ToNumerics();
    }

    // The camera here is defined by its location and target, so the target always lies on the view direction.
    public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
    {
        Camera = projection.Camera.Clone();
        return true;
    }

    internal void RestoreCamera(Camera camera)
    {
        Camera = camera.Clone();
        Camera.SetAspectContaining((float)_size.Width / _size.Height);
    }
}
