// Stand-in for RhinoCommon's document tables: views, named views and objects.
using System.Collections;
using Rhino.Display;

namespace Rhino.DocObjects.Tables;

public sealed class ViewTable : IEnumerable<RhinoView>
{
    private readonly List<RhinoView> _views;

    internal ViewTable(RhinoDoc doc)
    {
        // The table always holds these same four views, not the views saved in the document as in
        // RhinoCommon.
        _views = new[]
        {
            ("Top", DefinedViewportProjection.Top),
            ("Front", DefinedViewportProjection.Front),
            ("Right", DefinedViewportProjection.Right),
            ("Perspective", DefinedViewportProjection.Perspective)
        }.Select(v => new RhinoView(new RhinoViewport(doc, v.Item1, v.Item2))).ToList();
        ActiveView = _views[^1];
    }

    public RhinoView ActiveView { get; set; }

    public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NamedViewTable
{
    private readonly List<ViewInfo> _views;

    internal NamedViewTable(IEnumerable<ViewInfo> views)
    {
        _views = views.ToList();
    }

    public int Count => _views.Count;

    public ViewInfo this[int index] => _views[index];

    public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    // Applies the saved camera, widening its frustum to the viewport's shape.
    public bool RestoreWithAspectRatio(int index, RhinoViewport viewport)
    {
        if (index < 0 || index >= _views.Count) return false;
        viewport.RestoreCamera(_views[index].Camera);
        return true;
    }
}

public sealed class ObjectTable
{
    internal ObjectTable(IReadOnlyList<RhinoObject> objects)
    {
        All = objects;
    }

    internal IReadOnlyList<RhinoObject> All { get; }

    /// <summary>
    /// includeLights and includeGrips are ignored here; in RhinoCommon they decide whether selected
    /// lights and grips are returned.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        All.Where(o => o.IsSelected).ToList();

    public int UnselectAll() => Select(All.Where(o => o.IsSelected).Select(o => o.Id).ToList(), false);

    public int Select(IEnumerable<Guid> objectIds, bool select)
    {
        var ids = objectIds.ToHashSet();
        var changed = All.Where(o => ids.Contains(o.Id) && o.IsSelected != select).ToList();
        changed.ForEach(o => o.IsSelected = select);
        return changed.Count;
    }
}
