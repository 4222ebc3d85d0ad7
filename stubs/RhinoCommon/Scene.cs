// Part of the RhinoCommon stand-in: reads the plain-text scene file that stands in for a .3dm model.
//
//   # a comment line
//   box      name=Ground min=-10,-10,-1 max=10,10,0      color=#A0A0A0
//   sphere   name=Ball   center=4,0,2   radius=2         color=#3C78D8
//   cylinder name=Tower  base=-5,3,0    radius=1 height=6 color=#6AA84F
//   cone     name=Spire  base=-5,3,6    radius=1 height=3 color=#CC4125
//   view     name=Street camera=25,-30,4 target=0,0,3 lens=35
using System.Drawing;
using System.Globalization;
using System.Numerics;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino;

internal sealed class Scene
{
    public List<RhinoObject> Objects { get; } = new();
    public List<ViewInfo> NamedViews { get; } = new();

    public static Scene Load(string path)
    {
        var scene = new Scene();
        var lineNumber = 0;
        foreach (var raw in File.ReadLines(path))
        {
            lineNumber++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var values = words.Skip(1).Select(w => w.Split('=', 2))
                .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "", StringComparer.OrdinalIgnoreCase);
            try
            {
                scene.Add(words[0].ToLowerInvariant(), values);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FormatException or IndexOutOfRangeException or ArgumentException)
            {
                throw new FormatException($"line {lineNumber}: {ex.Message}", ex);
            }
        }
        return scene;
    }

    private void Add(string kind, Dictionary<string, string> values)
    {
        var name = values.GetValueOrDefault("name", $"{kind} {Objects.Count + 1}");
        if (kind == "view")
        {
            var lens = values.TryGetValue("lens", out var l) ? Number(l) : 50f;
            NamedViews.Add(new ViewInfo(name, Camera.Perspective(Point(values["camera"]), Point(values["target"]), lens)));
            return;
        }
        var mesh = kind switch
        {
            "box" => Mesh.Box(Point(values["min"]), Point(values["max"])),
            "sphere" => Mesh.Sphere(Point(values["center"]), Number(values["radius"])),
            "cylinder" => Mesh.Revolved(Point(values["base"]), Number(values["radius"]), Number(values["radius"]), Number(values["height"])),
            "cone" => Mesh.Revolved(Point(values["base"]), Number(values["radius"]), 0, Number(values["height"])),
            _ => throw new FormatException($"unknown kind '{kind}'")
        };
        var color = values.TryGetValue("color", out var c) ? ColorTranslator.FromHtml(c) : Color.Gray;
        Objects.Add(new RhinoObject(Objects.Count, color, mesh));
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 Point(string text)
    {
        var parts = text.Split(',').Select(Number).ToArray();
        return new Vector3(parts[0], parts[1], parts[2]);
    }
}
