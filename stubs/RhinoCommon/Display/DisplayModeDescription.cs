// Stand-in for RhinoCommon's display-mode table: built-in modes plus modes imported from plain INI files.
using System.Drawing;
using System.Globalization;

namespace Rhino.Display;

internal enum SurfaceFill
{
    None,
    Object,
    Id,
    Fixed
}

// How a display mode draws: background, surfaces, visible edges and wires.
public sealed class DisplayPipelineAttributes
{
    public Guid RealtimeDisplayId { get; internal init; }

    /// <summary>
    /// These drawing settings are internal here, so plug-in code can read only RealtimeDisplayId,
    /// unlike RhinoCommon, where the display settings are public properties.
    /// </summary>
    internal Color Background { get; init; } = Color.FromArgb(160, 160, 160);
    internal SurfaceFill Surface { get; init; } = SurfaceFill.Object;
    internal Color SurfaceColor { get; init; } = Color.White;
    internal bool Lighting { get; init; } = true;
    internal float Transparency { get; init; }
    internal Color? EdgeColor { get; init; }
    internal int EdgeThickness { get; init; } = 1;
    internal bool Wires { get; init; }
    internal bool Grid { get; init; } = true;
}

public sealed class DisplayModeDescription
{
    internal static readonly Guid WireframeId = new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a001");
    private static readonly Guid _shadedId = new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a002");
    private static readonly Color _grey = Color.FromArgb(160, 160, 160);
    private static readonly List<DisplayModeDescription> _modes =
    [
        BuiltIn(WireframeId, "Wireframe", new() { Surface = SurfaceFill.None, Wires = true }),
        BuiltIn(_shadedId, "Shaded", new() { EdgeColor = Color.FromArgb(40, 40, 40) }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a003"), "Rendered", new() { Background = Color.FromArgb(236, 236, 236), Grid = false }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a004"), "Ghosted", new() { Transparency = 0.5f, Wires = true }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a005"), "X-Ray", new() { Transparency = 0.75f, Wires = true }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a006"), "Technical", new()
        {
            Background = Color.White, Surface = SurfaceFill.Fixed, Lighting = false, EdgeColor = Color.Black, EdgeThickness = 2
        }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a007"), "Artistic", new()
        {
            Background = Color.FromArgb(242, 235, 221), Surface = SurfaceFill.Fixed, SurfaceColor = Color.FromArgb(242, 235, 221),
            EdgeColor = Color.FromArgb(58, 52, 46), EdgeThickness = 2, Grid = false
        }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a008"), "Pen", new()
        {
            Background = Color.White, Surface = SurfaceFill.Fixed, Lighting = false, EdgeColor = Color.Black, Grid = false
        }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a009"), "Arctic", new()
        {
            Background = Color.White, Surface = SurfaceFill.Fixed, Grid = false
        }),
        BuiltIn(new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a00a"), "Raytraced", new()
        {
            Background = Color.FromArgb(236, 236, 236), Grid = false, RealtimeDisplayId = new("52e72b9f-e4a8-4e3a-9f4b-1b2a64c3a0ff")
        })
    ];
    private static readonly HashSet<Guid> _builtInIds = _modes.Select(m => m.Id).ToHashSet();

    private DisplayModeDescription(Guid id, string name, DisplayPipelineAttributes attributes)
    {
        Id = id;
        EnglishName = name;
        DisplayAttributes = attributes;
    }

    public Guid Id { get; }
    public string EnglishName { get; }
    /// <summary>
    /// LocalName always returns the English name here, whereas in RhinoCommon it is the name in the
    /// interface language.
    /// </summary>
    public string LocalName => EnglishName;
    public DisplayPipelineAttributes DisplayAttributes { get; }
    public bool InMenu { get; set; } = true;
    public bool SupportsShadeCommand { get; set; } = true;

    /// <summary>
    /// Only ShadedId is public here; RhinoCommon also exposes public ids for the other built-in
    /// modes, such as WireframeId and RenderedId.
    /// </summary>
    public static Guid ShadedId => _shadedId;

    private static DisplayModeDescription BuiltIn(Guid id, string name, DisplayPipelineAttributes attributes) => new(id, name, attributes);

    public static DisplayModeDescription[] GetDisplayModes()
    {
        lock (_modes) return _modes.ToArray();
    }

    public static DisplayModeDescription GetDisplayMode(Guid id)
    {
        lock (_modes) return _modes.FirstOrDefault(m => m.Id == id);
    }

    // Built-in modes cannot be deleted.
    public static bool DeleteDisplayMode(Guid id)
    {
        if (_builtInIds.Contains(id)) return false;
        lock (_modes) return _modes.RemoveAll(m => m.Id == id) > 0;
    }

    public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
    {
        lock (_modes)
        {
            var index = _modes.FindIndex(m => m.Id == displayMode.Id);
            if (index < 0) return false;
            _modes[index] = displayMode;
            return true;
        }
    }

    // Reads a plain INI file ("On"/"Off" or true/false for switches):
    //   [DisplayMode]
    //   Name=obviVel_EdgePass            (or EnglishName; the file name when missing)
    //   Id=<guid>                        (a new id when missing)
    //   Background=#FFFFFF
    //   Surfaces=Shaded|Flat|None        (Flat: unlit unless Lighting says otherwise)
    //   SurfaceColor=Object|ObjectId|#RRGGBB
    //   Lighting=On|Off
    //   Transparency=0..1
    //   Edges=On|Off, EdgeColor=#000000, EdgeThickness=1   (silhouettes and creases)
    //   Wires=On|Off                     (all edges and isocurves, hidden ones too)
    //   Grid=On|Off
    // Returns the id of the imported mode, or Guid.Empty when the file cannot be read.
    public static Guid ImportFromFile(string filename)
    {
        Dictionary<string, string> keys;
        try
        {
            keys = File.ReadLines(filename)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && l[0] is not (';' or '#' or '['))
                .Select(l => l.Split('=', 2))
                .Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RhinoApp.WriteLine($"Display mode import failed for {filename}: {ex.Message}");
            return Guid.Empty;
        }

        string? Key(string key) => keys.TryGetValue(key, out var value) ? value : null;
        bool Is(string? value, params string[] words) => value != null && words.Contains(value, StringComparer.OrdinalIgnoreCase);
        bool Switch(string key, bool fallback) => Key(key) is { } v ? Is(v, "On", "True", "Yes", "1") : fallback;
        try
        {
            var surfaces = Key("Surfaces");
            var surfaceColor = Key("SurfaceColor") ?? "Object";
            var fill = Is(surfaces, "None", "Off") ? SurfaceFill.None
                : Is(surfaceColor, "Object") ? SurfaceFill.Object
                : Is(surfaceColor, "ObjectId", "Id") ? SurfaceFill.Id
                : SurfaceFill.Fixed;
            var attributes = new DisplayPipelineAttributes
            {
                Background = Key("Background") is { } background ? ColorTranslator.FromHtml(background) : _grey,
                Surface = fill,
                SurfaceColor = fill == SurfaceFill.Fixed ? ColorTranslator.FromHtml(surfaceColor) : Color.White,
                Lighting = Switch("Lighting", !Is(surfaces, "Flat")),
                Transparency = float.TryParse(Key("Transparency"), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : 0,
                EdgeColor = Switch("Edges", false) ? ColorTranslator.FromHtml(Key("EdgeColor") ?? "#000000") : null,
                EdgeThickness = int.TryParse(Key("EdgeThickness"), out var thickness) ? thickness : 1,
                Wires = Switch("Wires", false),
                Grid = Switch("Grid", true)
            };
            var name = Key("Name") ?? Key("EnglishName") ?? Path.GetFileNameWithoutExtension(filename);
            var id = Guid.TryParse(Key("Id"), out var parsed) && !_builtInIds.Contains(parsed) ? parsed : Guid.NewGuid();
            var mode = new DisplayModeDescription(id, name, attributes);
            lock (_modes)
            {
                _modes.RemoveAll(m => m.Id == mode.Id);
                _modes.Add(mode);
            }
            return mode.Id;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Display mode import failed for {filename}: {ex.Message}");
            return Guid.Empty;
        }
    }
}
