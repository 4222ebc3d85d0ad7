// Stand-in for RhinoCommon's RhinoDoc: a document of simple coloured solids read from a text scene file.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino;

public class DocumentEventArgs : EventArgs;

public class DocumentOpenEventArgs : DocumentEventArgs;

public sealed class RhinoDoc
{
    private RenderSettings _renderSettings = new();

    private RhinoDoc(string? name, IReadOnlyList<RhinoObject> objects, IEnumerable<ViewInfo> namedViews)
    {
        Name = name;
        Objects = new ObjectTable(objects);
        NamedViews = new NamedViewTable(namedViews);
        Views = new ViewTable(this);
    }

    public static RhinoDoc ActiveDoc { get; private set; }

    public string? Name { get; }
    public ViewTable Views { get; }
    public NamedViewTable NamedViews { get; }
    public ObjectTable Objects { get; }

    // The getter hands out a copy; assigning it back commits the change.
    public RenderSettings RenderSettings
    {
        get => _renderSettings.Copy();
        set
        {
            var safeFrameChanged = !_renderSettings.SafeFrame.SameAs(value.SafeFrame);
            _renderSettings = value.Copy();
            foreach (var view in Views) view.Redraw();
            if (safeFrameChanged) SafeFrame.RaiseChanged(this);
        }
    }

    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? NewDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;

    // An empty, untitled document.
    public static RhinoDoc Create(string? modelTemplateFileName)
    {
        // The template file name is ignored in this stub, so every new document starts empty; in
        // RhinoCommon, Create builds the new document from that template file.
        var doc = new RhinoDoc(null, Array.Empty<RhinoObject>(), Array.Empty<ViewInfo>());
        Activate(doc);
        NewDocument?.Invoke(doc, new DocumentEventArgs());
        ActiveDocumentChanged?.Invoke(doc, new DocumentEventArgs());
        return doc;
    }

    // Opens a scene file (see Scene) as the active document.
    public static bool OpenFile(string path)
    {
        Scene scene;
        try
        {
            scene = Scene.Load(path);
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            RhinoApp.WriteLine($"Unable to open {path}: {ex.Message}");
            return false;
        }
        var doc = new RhinoDoc(Path.GetFileNameWithoutExtension(path), scene.Objects, scene.NamedViews);
        Activate(doc);
        EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs());
        ActiveDocumentChanged?.Invoke(doc, new DocumentEventArgs());
        return true;
    }

    private static void Activate(RhinoDoc doc)
    {
        var previous = ActiveDoc;
        if (previous != null)
            foreach (var view in previous.Views) RhinoView.RaiseDestroy(view);
        ActiveDoc = doc;
        foreach (var view in doc.Views)
        {
            view.ActiveViewport.ZoomExtents();
            RhinoView.RaiseCreate(view);
        }
        // The active document's safe frame is now this document's.
        SafeFrame.RaiseChanged(doc);
    }

    internal RenderSettings CurrentRenderSettings => _renderSettings;
}
