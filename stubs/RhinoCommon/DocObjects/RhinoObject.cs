// Stand-in for RhinoCommon's RhinoObject: one solid (box, sphere, cylinder, cone) with its colour and render mesh.
using System.Drawing;
using System.Numerics;

namespace Rhino.DocObjects;

public sealed class RhinoObject
{
    internal RhinoObject(int index, Color color, Mesh mesh)
    {
        Index = index;
        Color = color;
        Mesh = mesh;
    }

    public Guid Id { get; } = Guid.NewGuid();

    internal int Index { get; }
    internal Color Color { get; }
    internal Mesh Mesh { get; }
    internal bool IsSelected { get; set; }

    // Flat colour of the object in an ID pass: evenly spread, saturated hues.
    internal Color IdColor
    {
        get
        {
            var hue = (Index * 0.618034) % 1.0 * 6.0;
            var x = (int)Math.Round(255 * (1 - Math.Abs(hue % 2 - 1)));
            return (int)hue switch
            {
                0 => Color.FromArgb(255, x, 0),
                1 => Color.FromArgb(x, 255, 0),
                2 => Color.FromArgb(0, 255, x),
                3 => Color.FromArgb(0, x, 255),
                4 => Color.FromArgb(x, 0, 255),
                _ => Color.FromArgb(255, 0, x)
            };
        }
    }
}

// Triangles with per-vertex normals; each triangle belongs to a smooth part (a box face, a cylinder cap...),
// and wires are the edges and isocurves a wireframe view shows.
internal sealed class Mesh
{
    public List<Vector3> Positions { get; } = new();
    public List<Vector3> Normals { get; } = new();
    public List<(int A, int B, int C, int Part)> Triangles { get; } = new();
    public List<Vector3[]> Wires { get; } = new();

    private const int Segments = 32;

    private int Vertex(Vector3 p, Vector3 n)
    {
        Positions.Add(p);
        Normals.Add(Vector3.Normalize(n));
        return Positions.Count - 1;
    }

    private void Quad(int a, int b, int c, int d, int part)
    {
        Triangles.Add((a, b, c, part));
        Triangles.Add((a, c, d, part));
    }

    public static Mesh Box(Vector3 min, Vector3 max)
    {
        var m = new Mesh();
        Vector3 P(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        Vector3[] normals = [-Vector3.UnitZ, Vector3.UnitZ, -Vector3.UnitY, Vector3.UnitY, -Vector3.UnitX, Vector3.UnitX];
        for (int f = 0; f < 6; f++)
        {
            var v = faces[f].Select(i => m.Vertex(P(i), normals[f])).ToArray();
            m.Quad(v[0], v[1], v[2], v[3], f);
        }
        foreach (var (a, b) in new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) })
            m.Wires.Add([P(a), P(b)]);
        return m;
    }

    public static Mesh Sphere(Vector3 center, float radius)
    {
        var m = new Mesh();
        const int rings = Segments / 2;
        Vector3 Dir(int i, int j)
        {
            double lon = 2 * Math.PI * i / Segments, lat = Math.PI * j / rings - Math.PI / 2;
            return new((float)(Math.Cos(lat) * Math.Cos(lon)), (float)(Math.Cos(lat) * Math.Sin(lon)), (float)Math.Sin(lat));
        }
        var index = new int[Segments + 1, rings + 1];
        for (int i = 0; i <= Segments; i++)
            for (int j = 0; j <= rings; j++)
                index[i, j] = m.Vertex(center + Dir(i, j) * radius, Dir(i, j));
        for (int i = 0; i < Segments; i++)
            for (int j = 0; j < rings; j++)
                m.Quad(index[i, j], index[i + 1, j], index[i + 1, j + 1], index[i, j + 1], 0);
        m.Wires.Add(Enumerable.Range(0, Segments + 1).Select(i => center + Dir(i, rings / 2) * radius).ToArray());
        for (int i = 0; i < Segments; i += Segments / 4)
            m.Wires.Add(Enumerable.Range(0, rings + 1).Select(j => center + Dir(i, j) * radius).ToArray());
        return m;
    }

    // A cylinder (topRadius == radius) or a cone (topRadius == 0) standing on its base along +Z.
    public static Mesh Revolved(Vector3 baseCenter, float radius, float topRadius, float height)
    {
        var m = new Mesh();
        var top = baseCenter + new Vector3(0, 0, height);
        Vector3 Dir(int i) => new((float)Math.Cos(2 * Math.PI * i / Segments), (float)Math.Sin(2 * Math.PI * i / Segments), 0);
        var slope = (radius - topRadius) / height;
        for (int i = 0; i < Segments; i++)
        {
            Vector3 n0 = Dir(i) + new Vector3(0, 0, slope), n1 = Dir(i + 1) + new Vector3(0, 0, slope);
            m.Quad(m.Vertex(baseCenter + Dir(i) * radius, n0), m.Vertex(baseCenter + Dir(i + 1) * radius, n1),
                m.Vertex(top + Dir(i + 1) * topRadius, n1), m.Vertex(top + Dir(i) * topRadius, n0), 0);
            m.Triangles.Add((m.Vertex(baseCenter, -Vector3.UnitZ), m.Vertex(baseCenter + Dir(i + 1) * radius, -Vector3.UnitZ),
                m.Vertex(baseCenter + Dir(i) * radius, -Vector3.UnitZ), 1));
            if (topRadius > 0)
                m.Triangles.Add((m.Vertex(top, Vector3.UnitZ), m.Vertex(top + Dir(i) * topRadius, Vector3.UnitZ),
                    m.Vertex(top + Dir(i + 1) * topRadius, Vector3.UnitZ), 2));
        }
        m.Wires.Add(Enumerable.Range(0, Segments + 1).Select(i => baseCenter + Dir(i) * radius).ToArray());
        if (topRadius > 0)
            m.Wires.Add(Enumerable.Range(0, Segments + 1).Select(i => top + Dir(i) * topRadius).ToArray());
        for (int i = 0; i < Segments; i += Segments / 4)
            m.Wires.Add([baseCenter + Dir(i) * radius, top + Dir(i) * topRadius]);
        return m;
    }
}
