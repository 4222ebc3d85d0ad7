/*
 * Lists the viewports and named views a user can choose from in the active document, along with
 * sorted display mode names and the active viewport and display mode. With no document, the
 * viewport list is empty and the active lookups return null. The list is deduplicated by exact
 * name, so the first source to supply a name wins. The order is active view, then the standard
 * set, then named views.
 */
using System.Collections.Generic;
using obviVel.Core.Models;
using obviVel.Core.Services;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace obviVel.Rhino.Services;

public class RhinoViewportService : IViewportService
{
    /// <summary>
    /// Fixed names in the order they appear after the active entry.
    /// </summary>
    private static readonly ViewportDescriptor[] StandardViewports =
    [
        new ViewportDescriptor("Top", ViewportKind.Top),
        new ViewportDescriptor("Bottom", ViewportKind.Bottom),
        new ViewportDescriptor("Left", ViewportKind.Left),
        new ViewportDescriptor("Right", ViewportKind.Right),
        new ViewportDescriptor("Front", ViewportKind.Front),
        new ViewportDescriptor("Back", ViewportKind.Back),
        new ViewportDescriptor("Perspective", ViewportKind.Perspective),
        new ViewportDescriptor("Two Point", ViewportKind.TwoPoint),
        new ViewportDescriptor("Isometric", ViewportKind.Isometric),
    ];

    public IReadOnlyList<ViewportDescriptor> GetViewports()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return Array.Empty<ViewportDescriptor>();

        // Build the list so the live active viewport is always visible.
        // Active-view name always leads (users pick what they actually
        // see), then standard viewports, then any saved named views in table order.
        var list = new List<ViewportDescriptor>();
        // Ordinal comparison treats names that differ only in case as separate entries.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        string? activeName = doc.Views.ActiveView?.ActiveViewport.Name;
        // For example, if the active viewport is "Perspective", it is added with kind Active, and
        // the standard Perspective entry is later dropped because seen.Add fails.
        if (!string.IsNullOrEmpty(activeName) && seen.Add(activeName))
        {
            list.Add(new ViewportDescriptor(activeName, ViewportKind.Active));
        }

        foreach (var v in StandardViewports)
        {
            if (seen.Add(v.Name)) list.Add(v);
        }

        NamedViewTable table = doc.NamedViews;
        for (int i = 0; i < table.Count; i++)
        {
            string name = table[i].Name;
            if (string.IsNullOrEmpty(name)) continue;
            // A named view that shares a name with the active or a standard viewport is skipped.
            if (!seen.Add(name)) continue;
            list.Add(new ViewportDescriptor(name, ViewportKind.Named));
        }

        return list;
    }

    /// <summary>
    /// Sorted by English name with the default string comparer, and duplicates are kept.
    /// </summary>
    public IReadOnlyList<string> GetDisplayModeNames() =>
        DisplayModeDescription.GetDisplayModes()
            .Select(dm => dm.EnglishName)
            .OrderBy(n => n)
            .ToList();

    public ViewportDescriptor? GetActiveViewport()
    {
        string? name = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport.Name;
        return string.IsNullOrEmpty(name)
            ? null
            : new ViewportDescriptor(name, ViewportKind.Active);
    }

    /// <summary>
    /// Null when there is no document, no active view or no display mode.
    /// </summary>
    public string? GetActiveDisplayModeName() =>
        RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport.DisplayMode?.EnglishName;
}
