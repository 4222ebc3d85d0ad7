// Stand-in for Eto.Forms layouts and containers: TableLayout on an Avalonia Grid; StackLayout and DynamicLayout generate TableLayouts
// (as Eto does); Scrollable, Expander and GroupBox on their Avalonia counterparts.
using System.Collections.ObjectModel;
using Eto.Drawing;
using Av = Avalonia.Controls;
using AvLayout = Avalonia.Layout;
using AvMedia = Avalonia.Media;

namespace Eto.Forms;

public class TableLayout : Container
{
    private readonly Av.Grid _grid = new();
    private Size _spacing;

    public TableLayout()
        : base(new Av.Border { Background = AvMedia.Brushes.Transparent })
    {
        ((Av.Border)Native).Child = _grid;
        Rows = new ObservedCollection<TableRow>(MarkDirty);
    }

    public TableLayout(params TableRow[] rows)
        : this()
    {
        foreach (var row in rows)
        {
            Rows.Add(row);
        }
    }

    public Collection<TableRow> Rows { get; }

    public Size Spacing
    {
        get => _spacing;
        set
        {
            _spacing = value;
            _grid.ColumnSpacing = value.Width;
            _grid.RowSpacing = value.Height;
        }
    }

    // Eto: with no scaled column the last one takes the extra width, likewise rows. A StackLayout turns this off along its axis.
    internal bool ScaleLastColumn { get; init; } = true;
    internal bool ScaleLastRow { get; init; } = true;

    internal override IEnumerable<Control> LogicalControls =>
        Rows.SelectMany(r => r.Cells).Where(c => c?.Control != null).Select(c => c.Control);

    internal override void Build()
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _grid.ColumnDefinitions.Clear();
        var columns = Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Count);
        var scaledColumns = Enumerable.Range(0, columns)
            .Select(c => Rows.Any(r => c < r.Cells.Count && (r.Cells[c]?.ScaleWidth ?? true))).ToArray(); // Eto: a null cell is a scaled blank
        var anyColumnScaled = scaledColumns.Any(s => s);
        var anyRowScaled = Rows.Any(r => r.ScaleHeight);
        var starColumns = new bool[columns];
        for (var c = 0; c < columns; c++)
        {
            starColumns[c] = scaledColumns[c] || (!anyColumnScaled && ScaleLastColumn && c == columns - 1);
            _grid.ColumnDefinitions.Add(new Av.ColumnDefinition(starColumns[c] ? Av.GridLength.Star : Av.GridLength.Auto));
        }
        for (var r = 0; r < Rows.Count; r++)
        {
            var starRow = Rows[r].ScaleHeight || (!anyRowScaled && ScaleLastRow && r == Rows.Count - 1);
            _grid.RowDefinitions.Add(new Av.RowDefinition(starRow ? Av.GridLength.Star : Av.GridLength.Auto));
            for (var c = 0; c < Rows[r].Cells.Count; c++)
            {
                if (Rows[r].Cells[c] is not { Control: { } control } cell)
                {
                    continue;
                }
                var native = AvConvert.Adopt(control.Native);
                Av.Grid.SetRow(native, r);
                Av.Grid.SetColumn(native, c);
                AvConvert.Align(native, cell.HorizontalAlignment, cell.VerticalAlignment, starColumns[c], starRow);
                _grid.Children.Add(native);
                control.SetParent(this);
            }
        }
    }
}

public class TableRow
{
    public TableRow(params TableCell[] cells)
    {
        Cells = new Collection<TableCell>(cells.ToList());
    }

    public Collection<TableCell> Cells { get; set; }

    public bool ScaleHeight { get; set; }
}

public class TableCell
{
    public TableCell(Control control, bool scaleWidth = false)
    {
        Control = control;
        ScaleWidth = scaleWidth;
    }

    public Control Control { get; set; }

    internal bool ScaleWidth { get; }

    // Controls fill their cells; StackLayout narrows this to its content alignment.
    internal AvLayout.HorizontalAlignment HorizontalAlignment { get; init; } = AvLayout.HorizontalAlignment.Stretch;
    internal AvLayout.VerticalAlignment VerticalAlignment { get; init; } = AvLayout.VerticalAlignment.Stretch;

    public static implicit operator TableCell(Control control) => new(control);
}

public class StackLayout : Panel
{
    private Orientation _orientation = Orientation.Vertical;
    private int _spacing;
    private HorizontalAlignment _horizontalContentAlignment;
    private VerticalAlignment _verticalContentAlignment;

    public StackLayout()
    {
        Items = new ObservedCollection<StackLayoutItem>(MarkDirty);
    }

    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            MarkDirty();
        }
    }

    public int Spacing
    {
        get => _spacing;
        set
        {
            _spacing = value;
            MarkDirty();
        }
    }

    public HorizontalAlignment HorizontalContentAlignment
    {
        get => _horizontalContentAlignment;
        set
        {
            _horizontalContentAlignment = value;
            MarkDirty();
        }
    }

    public VerticalAlignment VerticalContentAlignment
    {
        get => _verticalContentAlignment;
        set
        {
            _verticalContentAlignment = value;
            MarkDirty();
        }
    }

    public Collection<StackLayoutItem> Items { get; }

    // Items sit in one row (or column); expanding items share the free space, others keep their size at the content alignment.
    internal override void Build()
    {
        var horizontal = Orientation == Orientation.Horizontal;
        var table = new TableLayout
        {
            Spacing = new Size(Spacing, Spacing),
            ScaleLastColumn = !horizontal,
            ScaleLastRow = horizontal,
        };
        var cells = Items.Select(item => new TableCell(item.Control, horizontal && item.Expand)
        {
            HorizontalAlignment = horizontal ? AvLayout.HorizontalAlignment.Stretch : ToAvalonia(item.HorizontalAlignment ?? HorizontalContentAlignment),
            VerticalAlignment = horizontal ? ToAvalonia(VerticalContentAlignment) : AvLayout.VerticalAlignment.Stretch,
        }).ToArray();
        if (horizontal)
        {
            table.Rows.Add(new TableRow(cells));
        }
        else
        {
            for (var i = 0; i < cells.Length; i++)
            {
                table.Rows.Add(new TableRow(cells[i]) { ScaleHeight = Items[i].Expand });
            }
        }
        Content = table;
    }

    private static AvLayout.HorizontalAlignment ToAvalonia(HorizontalAlignment alignment) => alignment switch
    {
        HorizontalAlignment.Center => AvLayout.HorizontalAlignment.Center,
        HorizontalAlignment.Right => AvLayout.HorizontalAlignment.Right,
        HorizontalAlignment.Stretch => AvLayout.HorizontalAlignment.Stretch,
        _ => AvLayout.HorizontalAlignment.Left,
    };

    /// <summary>
    /// Bottom matches no arm and falls through to Top, so bottom-aligned content sits at the top
    /// here, where Eto puts it at the bottom.
    /// </summary>
    private static AvLayout.VerticalAlignment ToAvalonia(VerticalAlignment alignment) => alignment switch
    {
        VerticalAlignment.Center => AvLayout.VerticalAlignment.Center,
        VerticalAlignment.Stretch => AvLayout.VerticalAlignment.Stretch,
        _ => AvLayout.VerticalAlignment.Top,
    };
}

public class StackLayoutItem
{
    public StackLayoutItem(Control control, bool expand = false)
    {
        Control = control;
        Expand = expand;
    }

    public StackLayoutItem(Control control, HorizontalAlignment? alignment, bool expand = false)
        : this(control, expand)
    {
        HorizontalAlignment = alignment;
    }

    public Control Control { get; set; }

    public bool Expand { get; set; }

    internal HorizontalAlignment? HorizontalAlignment { get; }

    public static implicit operator StackLayoutItem(Control control) => new(control);
}

public class DynamicLayout : Panel
{
    private DynamicRow? _horizontal;
    private Size? _spacing;

    public DynamicLayout()
    {
        Rows = new ObservedCollection<DynamicRow>(MarkDirty);
    }

    public Size? Spacing
    {
        get => _spacing;
        set
        {
            _spacing = value;
            MarkDirty();
        }
    }

    public Collection<DynamicRow> Rows { get; }

    // Outside a horizontal row each Add starts a new row; a blank control is an expanding spacer along the current direction.
    public void Add(Control control, bool? xscale = null, bool? yscale = null)
    {
        if (_horizontal != null)
        {
            _horizontal.Add(new DynamicItem(control, xscale ?? control == null, yscale ?? false));
            MarkDirty();
        }
        else
        {
            Rows.Add(new DynamicRow(new DynamicItem(control, xscale ?? false, yscale ?? control == null)));
        }
    }

    public void AddRow(params Control[] controls) =>
        Rows.Add(new DynamicRow((controls ?? [null]).Select(c => new DynamicItem(c, c == null, false)).ToArray()));

    public void BeginHorizontal(bool? yscale = null)
    {
        _horizontal = new DynamicRow { YScale = yscale == true };
        Rows.Add(_horizontal);
    }

    public void EndHorizontal() => _horizontal = null;

    public void Clear()
    {
        _horizontal = null;
        Rows.Clear();
    }

    public void Create()
    {
        MarkDirty();
        EnsureBuilt();
    }

    // One vertical table; a row of several items becomes a nested one-row table, as in Eto.
    internal override void Build()
    {
        var spacing = Spacing ?? Size.Empty;
        var table = new TableLayout { Spacing = spacing };
        foreach (var row in Rows)
        {
            var cell = row.Count == 1
                ? new TableCell(row[0].Control)
                : new TableCell(new TableLayout(new TableRow(row.Select(i => new TableCell(i.Control, i.XScale)).ToArray())) { Spacing = spacing });
            table.Rows.Add(new TableRow(cell) { ScaleHeight = row.YScale || row.Any(i => i.YScale) });
        }
        Content = table;
    }
}

public class DynamicRow : Collection<DynamicItem>
{
    public DynamicRow(params DynamicItem[] items)
        : base(items.ToList())
    {
    }

    internal bool YScale { get; init; }
}

public class DynamicItem
{
    internal DynamicItem(Control control, bool xscale, bool yscale)
    {
        Control = control;
        XScale = xscale;
        YScale = yscale;
    }

    internal Control Control { get; }
    internal bool XScale { get; }
    internal bool YScale { get; }

    public static implicit operator DynamicItem(Control control) => new(control, false, false);
}

public class Scrollable : Panel
{
    private readonly Av.ScrollViewer _scroll = new()
    {
        HorizontalScrollBarVisibility = Av.Primitives.ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = Av.Primitives.ScrollBarVisibility.Auto,
    };
    private BorderType _border;
    private bool _expandContentWidth = true;
    private bool _expandContentHeight = true;

    public Scrollable()
    {
        var native = (Av.Border)Native;
        native.Child = _scroll;
        native.BorderBrush = AvMedia.Brushes.Gray;
        Border = BorderType.Line;
        // As on Eto's platforms, a shown vertical scroll bar takes room of its own beside the content instead of covering it.
        _scroll.PropertyChanged += (_, e) =>
        {
            if (e.Property == Av.ScrollViewer.ExtentProperty || e.Property == Av.ScrollViewer.ViewportProperty)
                _scroll.Padding = new Avalonia.Thickness(0, 0, _scroll.Extent.Height > _scroll.Viewport.Height + 0.5 ? 12 : 0, 0);
        };
    }

    public BorderType Border
    {
        get => _border;
        set
        {
            _border = value;
            ((Av.Border)Native).BorderThickness = new Avalonia.Thickness(value == BorderType.None ? 0 : 1);
        }
    }

    // Expanding the content width means no horizontal scrolling: the content is as wide as the view.
    public bool ExpandContentWidth
    {
        get => _expandContentWidth;
        set
        {
            _expandContentWidth = value;
            _scroll.HorizontalScrollBarVisibility = value ? Av.Primitives.ScrollBarVisibility.Disabled : Av.Primitives.ScrollBarVisibility.Auto;
            AlignContent();
        }
    }

    public bool ExpandContentHeight
    {
        get => _expandContentHeight;
        set
        {
            _expandContentHeight = value;
            AlignContent();
        }
    }

    internal override void SetNativeContent(Av.Control? child)
    {
        _scroll.Content = child;
        AlignContent();
    }

    private void AlignContent()
    {
        if (_scroll.Content is Av.Control child)
        {
            AvConvert.Align(child,
                _expandContentWidth ? AvLayout.HorizontalAlignment.Stretch : AvLayout.HorizontalAlignment.Left,
                _expandContentHeight ? AvLayout.VerticalAlignment.Stretch : AvLayout.VerticalAlignment.Top,
                _expandContentWidth, _expandContentHeight);
        }
    }
}

public class Expander : Panel
{
    private Control? _header;

    public Expander()
        : base(new Av.Expander { HorizontalAlignment = AvLayout.HorizontalAlignment.Stretch, HorizontalContentAlignment = AvLayout.HorizontalAlignment.Stretch })
    {
        Native.PropertyChanged += (_, e) =>
        {
            if (e.Property == Av.Expander.IsExpandedProperty)
            {
                ExpandedChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public Control? Header
    {
        get => _header;
        set
        {
            _header = value;
            value?.SetParent(this);
            ((Av.Expander)Native).Header = value == null ? null : AvConvert.Adopt(value.Native);
        }
    }

    public bool Expanded
    {
        get => ((Av.Expander)Native).IsExpanded;
        set => ((Av.Expander)Native).IsExpanded = value;
    }

    public event EventHandler<EventArgs> ExpandedChanged;

    internal override IEnumerable<Control> LogicalControls => base.LogicalControls.Prepend(_header).OfType<Control>();

    internal override void SetNativeContent(Av.Control? child) => ((Av.Expander)Native).Content = child;
}

/// <summary>
/// Only a grey rounded border around the content is drawn, with no caption, where an Eto GroupBox
/// shows its Text as a title.
/// </summary>
public class GroupBox : Panel
{
    public GroupBox()
        : base(new Av.Border
        {
            Background = AvMedia.Brushes.Transparent,
            BorderBrush = AvMedia.Brushes.Gray,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
        })
    {
    }
}
