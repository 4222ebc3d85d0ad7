/*
 * Shows the image files of a shared reference collection as rows of thumbnails that are 70 px high
 * and wrap to the available width, and tracks a set of selected items. Theme changes, clicks,
 * selection clearing and collection changes all go through Refresh, which disposes the previous
 * thumbnails and rebuilds every row from scratch. Collection changes run on the UI thread and drop
 * selected items that are no longer in the collection. Dispose unsubscribes from the collection
 * and frees the thumbnails.
 */
using System.Collections.ObjectModel;
using obviVel.Core.Models;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// Grid of thumbnail reference images where a click toggles selection
/// and a double click notifies listeners.
/// </summary>
internal sealed class ReferenceGalleryControl : Panel
{
    /// <summary>
    /// The owner's collection; the control only reads it and listens for its changes.
    /// </summary>
    private readonly ObservableCollection<ReferenceItem> _references;
    private readonly StackLayout _panel;
    private readonly HashSet<ReferenceItem> _selected = new();
    /// <summary>
    /// Bitmaps created by the latest Refresh, kept so the next rebuild or Dispose can free them.
    /// </summary>
    private readonly List<Bitmap> _thumbnails = new();

    public ReferenceGalleryControl(ObservableCollection<ReferenceItem> references)
    {
        ArgumentNullException.ThrowIfNull(references);
        _references = references;
        _panel = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            Padding = new Padding(0, 4, 0, 4)
        };
        Content = _panel;
        ApplyTheme(ThemeHelper.IsDarkMode);

        _references.CollectionChanged += OnReferencesCollectionChanged;
        Refresh();
    }

    /// <summary>Raised with the file name when the user double clicks an image.</summary>
    public event Action<string>? ImageReferenceDoubleClicked;

    /// <summary>
    /// Exposes the live set, not a copy, so its contents change as the user clicks.
    /// </summary>
    public IReadOnlyCollection<ReferenceItem> SelectedReferences => _selected;

    public void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.InputBackground(dark);
        _panel.BackgroundColor = ThemePalette.InputBackground(dark);
        Refresh();
    }

    /// <summary>
    /// Clears the visual selection state of the gallery.
    /// </summary>
    public void ClearSelection()
    {
        if (_selected.Count == 0)
            return;

        _selected.Clear();
        Refresh();
    }

    private void OnReferencesCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The update runs through the UI thread's Invoke, and the check covers a control that was
        // disposed before the callback ran.
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed)
                return;

            _selected.RemoveWhere(item => !_references.Contains(item));
            Refresh();
        });
    }

    private void Refresh()
    {
        if (IsDisposed)
            return;

        // The old bitmaps are freed here because the drawables that painted them are removed on
        // the next line.
        DisposeThumbnails();
        _panel.Items.Clear();

        var row = NewRow();
        float rowWidth = 0;
        var maxWidth = ResolveMaxWidth();

        foreach (var r in _references)
        {
            // The width follows the aspect ratio. For example, a 1600×900 image gives (int)(70 ×
            // 1.777…) = 124 px. A file that is missing or fails to load keeps the 70 px default,
            // leaves resizedBmp null, and later paints a grey placeholder.
            var thumbWidth = 70;
            Bitmap? resizedBmp = null;

            try
            {
                if (File.Exists(r.FullPath))
                {
                    using var loaded = new Bitmap(r.FullPath);
                    var aspect = (float)loaded.Width / loaded.Height;
                    thumbWidth = (int)(70f * aspect);
                    resizedBmp = new Bitmap(thumbWidth, 70, PixelFormat.Format32bppRgba);
                    using var g = new Graphics(resizedBmp);
                    g.ImageInterpolation = ImageInterpolation.High;
                    g.DrawImage(loaded, new RectangleF(0, 0, thumbWidth, 70));
                    _thumbnails.Add(resizedBmp);
                }
            }
            catch { }

            // These copies give each handler its own item, bitmap and width.
            var item = r;
            var localThumb = resizedBmp;
            var localWidth = thumbWidth;

            var drawable = new Drawable
            {
                Size = new Size(localWidth, 70),
                Cursor = Cursors.Pointer,
                ToolTip = r.FileName
            };

            drawable.Paint += (_, pe) =>
            {
                if (localThumb is not null)
                {
                    pe.Graphics.ImageInterpolation = ImageInterpolation.High;
                    pe.Graphics.DrawImage(localThumb, new RectangleF(0, 0, localWidth, 70));
                }
                else
                {
                    var dk = ThemeHelper.IsDarkMode;
                    pe.Graphics.FillRectangle(
                        dk ? new(0.28f, 0.28f, 0.28f) : new(0.86f, 0.86f, 0.86f),
                        new RectangleF(0, 0, localWidth, 70));
                }
            };
            // A single press toggles membership and rebuilds the gallery so the cell backgrounds
            // show the new selection.
            drawable.MouseDown += (_, _) =>
            {
                if (_selected.Contains(item))
                    _selected.Remove(item);
                else
                    _selected.Add(item);
                Refresh();
            };
            drawable.MouseDoubleClick += (_, _) =>
            {
                if (IsDisposed)
                    return;
                ImageReferenceDoubleClicked?.Invoke(item.FileName);
            };

            // A 2 px padding on each side makes the cell 74 px high and 4 px wider than the
            // thumbnail. A selected item's blue background shows as a frame around the image.
            var cell = new Panel
            {
                Content = drawable,
                Padding = new Padding(2),
                Height = 74,
                Width = localWidth + 4,
                BackgroundColor = _selected.Contains(item)
                    ? Color.FromRgb(0x0078D4)
                    : Colors.Transparent
            };

            // Each cell counts as its width plus 12: 4 of padding and 8 of row spacing. A new row
            // starts only when the current row is not empty, so a thumbnail wider than maxWidth
            // still gets a row of its own. For example, with maxWidth 330 and 124 px cells, the
            // third cell gives 272 + 124 + 12 = 408, so it starts a new row.
            if (rowWidth + localWidth + 12f > maxWidth && rowWidth > 0)
            {
                _panel.Items.Add(row);
                row = NewRow();
                rowWidth = 0;
            }
            row.Items.Add(cell);
            rowWidth += localWidth + 12;
        }

        // The final row is added even when it is empty, as with an empty collection.
        _panel.Items.Add(row);
        _panel.Invalidate();
    }

    /// <summary>
    /// Uses the control's own width, then the parent's, each minus 20. It falls back to 350 before
    /// layout, when neither has a width yet.
    /// </summary>
    private float ResolveMaxWidth()
    {
        if (Width > 0)
            return Width - 20;

        var parent = _panel.Parent;
        if (parent is { Width: > 0 })
            return parent.Width - 20;

        return 350;
    }

    private static StackLayout NewRow() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Padding = new Padding(2),
        VerticalContentAlignment = VerticalAlignment.Top
    };

    private void DisposeThumbnails()
    {
        foreach (var bmp in _thumbnails)
            bmp.Dispose();
        _thumbnails.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing stops the shared collection from keeping this control alive or calling
            // into it after disposal.
            _references.CollectionChanged -= OnReferencesCollectionChanged;
            DisposeThumbnails();
        }
        base.Dispose(disposing);
    }
}
