// Stand-in for RhinoCommon's Rhino.Geometry points and vectors.
using System.Numerics;

namespace Rhino.Geometry;

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// X, Y and Z cannot be set from outside here, unlike RhinoCommon's Vector3d and Point3d, whose
    /// coordinates are settable.
    /// </summary>
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }

    public static Vector3d ZAxis => new(0, 0, 1);

    public bool Unitize()
    {
        var length = Math.Sqrt(X * X + Y * Y + Z * Z);
        if (length <= 0) return false;
        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }

    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);

    internal Vector3 ToNumerics() => new((float)X, (float)Y, (float)Z);
}

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Point3d Origin => new(0, 0, 0);

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    internal Vector3 ToNumerics() => new((float)X, (float)Y, (float)Z);
}
