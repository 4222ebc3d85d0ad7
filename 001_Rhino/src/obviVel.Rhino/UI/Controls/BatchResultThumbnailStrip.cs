/*
 * Shows a horizontal, scrollable row of 64-pixel thumbnails for a list of render results, with
 * previous/next buttons and an "n / total" label. LoadItems builds one placeholder tile per item
 * and starts a background load. That load reads each RenderPath, scales the image down and hands
 * the bitmap to the UI thread, which stores it and repaints the matching tile. Clicks and buttons
 * never change the selection themselves; they raise IndexChangeRequested, and the owner must call
 * SetCurrentIndex to move the highlight. A generation counter makes results from an older load be
 * thrown away once a newer LoadItems call has started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using obviVel.Core.Models;
using obviVel.Core.Utilities;

namespace obviVel.Rhino.UI.Controls;

public sealed class BatchResultThumbnailStrip : Panel
{
    private const int ThumbnailSize = 64;
    private const int ThumbnailSpacing = 6;
    private const int StripHeight = 84;

    private readonly StackLayout _thumbStrip;
    private readonly Label _pageLabel;
    private readonly RoundedButton _prevButton;
    private readonly RoundedButton _nextButton;

    /// <summary>
    /// Starts empty so that SetCurrentIndex and MoveBy return early until LoadItems has run.
    /// </summary>
    private IReadOnlyList<RenderingMetadata> _items = Array.Empty<RenderingMetadata>();
    private int _currentIndex;
    /// <summary>
    /// Incremented by each LoadItems call. A load task keeps the value it started with and installs
    /// bitmaps only while that value still matches; otherwise it disposes them.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Kept index-aligned with _items and _thumbnailDrawables. A null entry means the image has not
    /// loaded or could not be loaded, and the tile then paints only its placeholder.
    /// </summary>
    private readonly List<Bitmap> _thumbnails = new();
    private readonly List<Drawable> _thumbnailDrawables = new();

    /// <summary>
    /// Raised when the user asks to change the selection (click/buttons).
    /// The strip only surfaces the request — it never mutates its own index.
    /// The owner responds with <see cref="SetCurrentIndex"/> to update the highlight.
    /// </summary>
    public event Action<int>? IndexChangeRequested;

    public BatchResultThumbnailStrip()
    {
        // The theme is read once here, so the colours chosen in the constructor stay fixed for the
        // life of the control.
        bool isDark = ThemeHelper.IsDarkMode;

        BackgroundColor = isDark 
            ? new Color(0.18f, 0.18f, 0.18f, 1f) 
            : new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f);
        Padding = new Padding(8, 8);

        Height = StripHeight;

        Color borderColor = isDark 
            ? new Color(0.3f, 0.3f, 0.3f, 1f) 
            : new Color(0.8f, 0.8f, 0.8f, 1f);
        Color buttonBg = isDark
            ? new Color(0.25f, 0.25f, 0.25f, 1f)
            : Colors.White;

        _prevButton = new RoundedButton
        {
            Text = "◀",
            Width = 28,
            Height = ThumbnailSize,
            BackgroundColor = buttonBg,
            BorderColor = borderColor,
            Radius = 6,
        };
        _prevButton.Click += (_, _) => MoveBy(-1);

        _nextButton = new RoundedButton
        {
            Text = "▶",
            Width = 28,
            Height = ThumbnailSize,
            BackgroundColor = buttonBg,
            BorderColor = borderColor,
            Radius = 6,
        };
        _nextButton.Click += (_, _) => MoveBy(1);

        _thumbStrip = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = ThumbnailSpacing,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        var scrollable = new Scrollable
        {
            Content = _thumbStrip,
            Border = BorderType.None,
            ExpandContentWidth = false,
            ExpandContentHeight = false,
        };
        // Match the strip background so the scroll area blends in.
        scrollable.BackgroundColor = BackgroundColor;

        _pageLabel = new Label
        {
            Text = "",
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Width = 60,
            TextColor = isDark ? Colors.White : Colors.Black,
        };

        // One row: previous button, then the scroll area, which is the only cell that takes the
        // spare width, then the next button and the page label.
        var root = new TableLayout
        {
            Padding = Padding.Empty,
            Spacing = new Size(8, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_prevButton, scaleWidth: false),
                    new TableCell(scrollable, scaleWidth: true),
                    new TableCell(_nextButton, scaleWidth: false),
                    new TableCell(_pageLabel, scaleWidth: false)),
            },
        };

        Content = root;
    }

    public void LoadItems(IReadOnlyList<RenderingMetadata> items, int currentIndex)
    {
        // The generation is bumped before the old bitmaps are disposed, so any load still running
        // for the previous list will discard its results.
        int gen = ++_loadGeneration;
        DisposeThumbnails();
        _items = items;
        // Example: with 5 items, currentIndex 7 becomes 4 and -2 becomes 0; an empty list forces
        // 0.
        _currentIndex = items.Count == 0 ? 0 : Math.Clamp(currentIndex, 0, items.Count - 1);

        _thumbnailDrawables.Clear();
        _thumbStrip.Items.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            var drawable = CreateThumbnailDrawable(i);
            _thumbnailDrawables.Add(drawable);
            _thumbStrip.Items.Add(drawable);
            // The null slot keeps _thumbnails the same length as items so the load task can assign
            // bitmaps by index.
            _thumbnails.Add(null!);
        }

        UpdatePageLabel();
        UpdateButtonsEnabled();
        // The task is not awaited; each item's read and decode failures are caught inside it, and
        // LoadItems returns at once.
        _ = LoadThumbnailsAsync(items, gen);
    }

    /// <summary>
    /// Meant as the owner's reply to IndexChangeRequested. It raises no event itself, so answering
    /// the request cannot loop, and an out-of-range index is clamped.
    /// </summary>
    public void SetCurrentIndex(int newIndex)
    {
        if (_items.Count == 0)
        {
            return;
        }
        int clamped = Math.Clamp(newIndex, 0, _items.Count - 1);
        if (clamped == _currentIndex)
        {
            return;
        }

        _currentIndex = clamped;
        UpdatePageLabel();
        UpdateButtonsEnabled();
        // Every tile is repainted because each Paint handler compares its own index with
        // _currentIndex, which clears the old highlight and draws the new one.
        foreach (var drawable in _thumbnailDrawables)
        {
            drawable.Invalidate();
        }
    }

    /// <summary>
    /// Example: at index 0 of 3 items, MoveBy(-1) clamps to 0, which equals the current index, so
    /// no request is raised.
    /// </summary>
    private void MoveBy(int delta)
    {
        if (_items.Count == 0)
        {
            return;
        }
        int target = Math.Clamp(_currentIndex + delta, 0, _items.Count - 1);
        if (target == _currentIndex)
        {
            return;
        }
        IndexChangeRequested?.Invoke(target);
    }

    /// <summary>
    /// Each tile's handlers capture idx and look up _thumbnails at paint time. A bitmap that
    /// arrives later therefore shows on the next Invalidate.
    /// </summary>
    private Drawable CreateThumbnailDrawable(int idx)
    {
        bool isDark = ThemeHelper.IsDarkMode;
        Color placeholderColor = isDark
            ? new Color(0.3f, 0.3f, 0.3f, 1f)
            : new Color(0.85f, 0.85f, 0.85f, 1f);
        Color highlightColor = new Color(0.45f, 0.65f, 0.95f, 1f);

        var drawable = new Drawable
        {
            Size = new Size(ThumbnailSize, ThumbnailSize),
            BackgroundColor = placeholderColor,
            Cursor = Cursors.Pointer,
        };

        drawable.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // The bounds check covers the case where _thumbnails has been cleared by
            // DisposeThumbnails while tiles can still paint.
            var bitmap = idx < _thumbnails.Count ? _thumbnails[idx] : null;
            g.FillRectangle(placeholderColor, new RectangleF(0f, 0f, ThumbnailSize, ThumbnailSize));

            if (bitmap != null)
            {
                // The scaled bitmap is centred in the tile; for example, a 64×40 bitmap gets dx 0
                // and dy 12.
                int dx = (ThumbnailSize - bitmap.Width) / 2;
                int dy = (ThumbnailSize - bitmap.Height) / 2;
                g.ImageInterpolation = ImageInterpolation.High;
                g.DrawImage(bitmap, new RectangleF(dx, dy, bitmap.Width, bitmap.Height));
            }

            if (idx == _currentIndex)
            {
                using var pen = new Pen(highlightColor, 2);
                // The 2-pixel pen is inset by 1 so the whole stroke stays inside the 64-pixel
                // tile.
                g.DrawRectangle(pen, new RectangleF(1, 1, ThumbnailSize - 2, ThumbnailSize - 2));
            }
        };

        drawable.MouseDown += (_, e) =>
        {
            // A click on the tile that is already selected raises nothing.
            if (e.Buttons == MouseButtons.Primary && idx != _currentIndex)
            {
                IndexChangeRequested?.Invoke(idx);
            }
        };

        return drawable;
    }

    /// <summary>
    /// Items are handled one at a time in order, and only the file read is pushed onto Task.Run.
    /// Any item that is skipped keeps its placeholder.
    /// </summary>
    private async Task LoadThumbnailsAsync(IReadOnlyList<RenderingMetadata> items, int generation)
    {
        for (int i = 0; i < items.Count; i++)
        {
            int idx = i;
            string path = items[idx].RenderPath;
            // An empty or missing path leaves that tile as a placeholder.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                continue;
            }

            byte[]? fileBytes;
            try
            {
                fileBytes = await Task.Run(() => File.ReadAllBytes(path));
            }
            catch
            {
                continue;
            }

            Bitmap? bitmap;
            try
            {
                using var stream = new MemoryStream(fileBytes);
                // The full-size decode is disposed when this block ends; only the scaled copy made
                // below survives.
                using var full = new Bitmap(stream);
                // The target size inside the 64×64 box comes from ImageFitSizeCalculator. A zero
                // width or height skips the item.
                var (w, h) = ImageFitSizeCalculator.Calculate(full.Width, full.Height, ThumbnailSize, ThumbnailSize);
                if (w == 0 || h == 0)
                {
                    continue;
                }
                bitmap = new Bitmap(w, h, PixelFormat.Format32bppRgba);
                using var graphics = new Graphics(bitmap);
                graphics.ImageInterpolation = ImageInterpolation.High;
                graphics.DrawImage(full, 0, 0, w, h);
            }
            catch
            {
                continue;
            }

            // Storing the bitmap and invalidating the tile both happen inside
            // Application.Instance.Invoke, on the UI thread.
            Application.Instance.Invoke(() =>
            {
                // Results from an outdated generation, for an index past the current list, or
                // arriving after disposal are disposed here instead of being stored.
                if (generation != _loadGeneration || idx >= _thumbnails.Count || IsDisposed)
                {
                    bitmap!.Dispose();
                    return;
                }
                // Any bitmap already in the slot is disposed before it is replaced.
                _thumbnails[idx]?.Dispose();
                _thumbnails[idx] = bitmap!;
                if (idx < _thumbnailDrawables.Count)
                {
                    _thumbnailDrawables[idx].Invalidate();
                }
            });
        }
    }

    private void UpdatePageLabel()
    {
        // Example: index 2 of 5 shows "3 / 5".
        _pageLabel.Text = _items.Count == 0
            ? ""
            : $"{_currentIndex + 1} / {_items.Count}";
    }

    /// <summary>
    /// With one item, both buttons are disabled. With zero items, both are also disabled, since 0
    /// &gt; 0 and 0 &lt; -1 are both false.
    /// </summary>
    private void UpdateButtonsEnabled()
    {
        _prevButton.Enabled = _currentIndex > 0;
        _nextButton.Enabled = _currentIndex < _items.Count - 1;
    }

    private void DisposeThumbnails()
    {
        foreach (var thumb in _thumbnails)
        {
            thumb?.Dispose();
        }
        _thumbnails.Clear();
    }

    /// <summary>
    /// Only the thumbnail bitmaps are disposed here; base.Dispose handles the rest.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeThumbnails();
        }
        base.Dispose(disposing);
    }
}
