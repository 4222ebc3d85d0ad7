// Part of the RhinoCommon stand-in: a viewport camera with a parallel or perspective frustum.
using System.Numerics;

namespace Rhino.Display;

internal sealed class Camera
{
    public Vector3 Location { get; set; } = new(0, 0, 100);
    public Vector3 Target { get; set; }
    public Vector3 Up { get; set; } = Vector3.UnitY;
    public bool Parallel { get; set; } = true;
    // Parallel: half the frustum height in model units; perspective: tangent of half the vertical angle.
    public float HalfHeight { get; set; } = 10;
    // Frustum width / height.
    public float Aspect { get; set; } = 1.5f;

    public Camera Clone() => (Camera)MemberwiseClone();

    // A lens length in millimetres on 36×24 film.
    public static Camera Perspective(Vector3 location, Vector3 target, float lens) => new()
    {
        Location = location,
        Target = target,
        Up = Vector3.UnitZ,
        Parallel = false,
        HalfHeight = 12f / lens
    };

    public (Vector3 Right, Vector3 Up, Vector3 Forward) Axes()
    {
        var forward = Vector3.Normalize(Target - Location);
        var right = Vector3.Cross(forward, Up);
        if (right.LengthSquared() < 1e-10f) right = Vector3.Cross(forward, Vector3.UnitY);
        right = Vector3.Normalize(right);
        return (right, Vector3.Cross(right, forward), forward);
    }

    // Widens or heightens the frustum so it still holds everything it held.
    public void SetAspectContaining(float aspect)
    {
        if (aspect < Aspect) HalfHeight *= Aspect / aspect;
        Aspect = aspect;
    }
}
