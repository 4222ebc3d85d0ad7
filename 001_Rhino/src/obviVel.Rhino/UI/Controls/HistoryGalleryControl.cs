/*
 * Lays out the render history as rows of fixed-size thumbnail cells, with the column count taken
 * from the scroll view's width. Each Rebuild pulls a fresh list from the history delegate,
 * recreates every row and cell, and reuses cached thumbnails keyed by path plus last write time.
 * Keys not used in that pass are disposed and dropped, so the cache only holds entries for the
 * current list. A resize rebuilds only when the column count changes, and a theme change always
 * rebuilds.
 */
using obviVel.Core.Models;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Controls;

/// <summary>
/// Thumbnail grid of the render history inside a Scrollable. A primary click opens
/// the render; the alternate button shows the context menu built for that entry.
/// Thumbnails are cached per file and write time across rebuilds.
/// </summary>
internal sealed class HistoryGalleryControl
{
    private const int ThumbSize = 76;
    private const int CellSpacing = 4;

    /// <summary>
    /// Called on every Rebuild, so the grid reflects the list at that moment rather than at
    /// construction.
    /// </summary>
    private readonly Func<IReadOnlyList<RenderingMetadata>> _history;
    private readonly Action<RenderingMetadata> _open;
    private readonly Func<RenderingMetadata, ContextMenu?> _contextMenu;
    private readonly Scrollable _scrollable;
    private readonly StackLayout _rows;
    private readonly Dictionary<string, HistoryThumbnail> _thumbnails = new();
    /// <summary>
    /// Column count of the last Rebuild, compared on resize to skip rebuilds that would give the
    /// same layout.
    /// </summary>
    private int _columns;
    private bool _dark = ThemeHelper.IsDarkMode;

    public HistoryGalleryControl(
        Func<IReadOnlyList<RenderingMetadata>> history,
        Action<RenderingMetadata> open,
        Func<RenderingMetadata, ContextMenu?> contextMenu)
    {
        _history = history;
        _open = open;
        _contextMenu = contextMenu;
        _rows = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = CellSpacing,
            Padding = new Padding(2)
        };
        _scrollable = new Scrollable
        {
            Content = _rows,
            Border = BorderType.None,
            ExpandContentWidth = true,
            ExpandContentHeight = false
        };
        _scrollable.SizeChanged += (_, _) =>
        {
            if (ColumnCount() != _columns) Rebuild();
        };
    }

    public Control ScrollableView => _scrollable;

    public void Rebuild()
    {
        var items = _history();
        _columns = ColumnCount();
        _rows.Items.Clear();

        var used = new HashSet<string>();
        StackLayout? row = null;
        for (var i = 0; i < items.Count; i++)
        {
            // A new row starts every _columns items; 7 items in 3 columns give rows of 3, 3 and 1.
            if (i % _columns == 0)
            {
                row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = CellSpacing };
                _rows.Items.Add(row);
            }
            var key = ThumbnailKey(items[i].RenderPath);
            used.Add(key);
            row!.Items.Add(CreateCell(items[i], GetThumbnail(key, items[i].RenderPath)));
        }

        // The keys are copied with ToList first because the dictionary is modified inside the
        // loop.
        foreach (var stale in _thumbnails.Keys.Where(k => !used.Contains(k)).ToList())
        {
            _thumbnails[stale].Dispose();
            _thumbnails.Remove(stale);
        }
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        _scrollable.BackgroundColor = ThemePalette.InputBackground(dark);
        _rows.BackgroundColor = ThemePalette.InputBackground(dark);
        Rebuild();
    }

    private Drawable CreateCell(RenderingMetadata meta, HistoryThumbnail thumbnail)
    {
        // The pixel size is added to the tooltip only when the original width is known.
        var size = thumbnail.OriginalWidth > 0 ? $" ({thumbnail.OriginalWidth}×{thumbnail.OriginalHeight})" : "";
        var cell = new Drawable
        {
            Size = new Size(ThumbSize, ThumbSize),
            Cursor = Cursors.Pointer,
            ToolTip = Path.GetFileName(meta.RenderPath) + size
        };
        cell.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.FillRectangle(ThemePalette.PillBackground(_dark), new RectangleF(0, 0, ThumbSize, ThumbSize));
            // An unreadable file leaves just the background square.
            if (thumbnail.Bitmap is not { } bitmap) return;
            g.ImageInterpolation = ImageInterpolation.High;
            // The bitmap is centred in the square at its own size.
            g.DrawImage(bitmap, (ThumbSize - bitmap.Width) / 2f, (ThumbSize - bitmap.Height) / 2f, bitmap.Width, bitmap.Height);
        };
        cell.MouseDown += (_, e) =>
        {
            if (e.Buttons == MouseButtons.Primary)
                _open(meta);
            else if (e.Buttons == MouseButtons.Alternate)
                _contextMenu(meta)?.Show(cell);
        };
        return cell;
    }

    private HistoryThumbnail GetThumbnail(string key, string path)
    {
        if (!_thumbnails.TryGetValue(key, out var thumbnail))
        {
            thumbnail = HistoryThumbnailLoader.Load(path, ThumbSize, ThumbSize);
            _thumbnails[key] = thumbnail;
        }
        return thumbnail;
    }

    /// <summary>
    /// A rewritten file gets a new key, so its thumbnail is reloaded and the old one is disposed at
    /// the end of that Rebuild.
    /// </summary>
    private static string ThumbnailKey(string path) => $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}";

    private int ColumnCount()
    {
        // Before layout the width is 0 and 350 is assumed: (350 − 8) / 80 gives 4 columns, and
        // there is never fewer than 1.
        var width = _scrollable.Width > 0 ? _scrollable.Width : 350;
        return Math.Max(1, (width - 8) / (ThumbSize + CellSpacing));
    }
}
