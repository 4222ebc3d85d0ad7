// Stand-in for Eto.Forms GridView, its columns, cells and bindings: one Avalonia Grid row per data item, rebuilt when the data changes.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq.Expressions;
using System.Reflection;
using Avalonia.Threading;
using Eto.Drawing;
using Av = Avalonia.Controls;
using AvLayout = Avalonia.Layout;
using AvMedia = Avalonia.Media;

namespace Eto.Forms;

public class GridView : Control
{
    private readonly Av.Grid _table = new();
    private IEnumerable<object> _dataStore;
    private bool _reloadPending;

    public GridView()
        : base(new Av.ScrollViewer { HorizontalScrollBarVisibility = Av.Primitives.ScrollBarVisibility.Auto })
    {
        ((Av.ScrollViewer)Native).Content = _table;
        Columns = new ObservedCollection<GridColumn>(Reload);
    }

    public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Stored only: this stub has no row selection, while an Eto GridView lets the user select
    /// rows, several at once when this is true.
    /// </summary>
    public bool AllowMultipleSelection { get; set; }

    public GridLines GridLines { get; set; }

    public int RowHeight { get; set; }

    public Collection<GridColumn> Columns { get; }

    // An observable data store reloads the rows whenever it changes.
    public IEnumerable<object> DataStore
    {
        get => _dataStore;
        set
        {
            if (_dataStore is INotifyCollectionChanged old)
            {
                old.CollectionChanged -= OnCollectionChanged;
            }
            _dataStore = value;
            if (value is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += OnCollectionChanged;
            }
            Reload();
        }
    }

    public event EventHandler<GridCellMouseEventArgs> CellDoubleClick;
    public event EventHandler<GridViewCellEventArgs> CellEdited;

    /// <summary>
    /// The range is ignored and every row is rebuilt, where Eto reloads only the rows in that
    /// range.
    /// </summary>
    public void ReloadData(Range<int> range) => Reload();

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Reload();

    private void Reload()
    {
        if (_reloadPending)
        {
            return;
        }
        _reloadPending = true;
        Dispatcher.UIThread.Post(Build);
    }

    private void Build()
    {
        _reloadPending = false;
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        _table.ColumnDefinitions.Clear();
        foreach (var column in Columns)
        {
            _table.ColumnDefinitions.Add(new Av.ColumnDefinition(column.AutoSize || column.Width <= 0 ? Av.GridLength.Auto : new Av.GridLength(column.Width)));
        }
        var row = 0;
        if (ShowHeader)
        {
            _table.RowDefinitions.Add(new Av.RowDefinition(Av.GridLength.Auto));
            for (var c = 0; c < Columns.Count; c++)
            {
                Place(new Av.TextBlock { Text = Columns[c].HeaderText, FontWeight = AvMedia.FontWeight.Bold }, row, c);
            }
            row++;
        }
        foreach (var item in _dataStore ?? [])
        {
            _table.RowDefinitions.Add(new Av.RowDefinition(RowHeight > 0 ? new Av.GridLength(RowHeight) : Av.GridLength.Auto));
            for (var c = 0; c < Columns.Count; c++)
            {
                var column = Columns[c];
                var view = column.DataCell?.CreateView(item, column.Editable, () => CellEdited?.Invoke(this, new GridViewCellEventArgs()));
                Place(view, row, c).DoubleTapped += (_, _) => CellDoubleClick?.Invoke(this, new GridCellMouseEventArgs(item, column));
            }
            row++;
        }
    }

    private Av.Border Place(Av.Control? content, int row, int column)
    {
        // Only GridLines.Horizontal draws a line, a light grey one under each cell; Eto also draws
        // vertical lines where they are asked for.
        var cell = new Av.Border
        {
            Child = content,
            Padding = new Avalonia.Thickness(4, 2),
            Background = AvMedia.Brushes.Transparent,
            BorderBrush = AvMedia.Brushes.LightGray,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, GridLines == GridLines.Horizontal ? 1 : 0),
        };
        Av.Grid.SetRow(cell, row);
        Av.Grid.SetColumn(cell, column);
        _table.Children.Add(cell);
        return cell;
    }
}

public class GridColumn
{
    public string HeaderText { get; set; }
    public Cell DataCell { get; set; }
    public bool Editable { get; set; }
    public int Width { get; set; }
    /// <summary>
    /// Stored only: columns cannot be resized here, unlike Eto.
    /// </summary>
    public bool Resizable { get; set; }
    public bool AutoSize { get; set; }
}

public abstract class Cell
{
    internal abstract Av.Control CreateView(object item, bool editable, Action edited);
}

public abstract class SingleValueCell<T> : Cell
{
    public IIndirectBinding<T> Binding { get; set; }
}

public class CheckBoxCell : SingleValueCell<bool?>
{
    // A click writes the new state through the binding, then reports the edit.
    internal override Av.Control CreateView(object item, bool editable, Action edited)
    {
        var box = new Av.CheckBox
        {
            IsChecked = Binding?.GetValue(item),
            IsEnabled = editable,
            HorizontalAlignment = AvLayout.HorizontalAlignment.Center,
        };
        box.Click += (_, _) =>
        {
            Binding?.SetValue(item, box.IsChecked);
            edited();
        };
        return box;
    }
}

public class TextBoxCell : SingleValueCell<string>
{
    /// <summary>
    /// The editable and edited arguments are ignored, so the text is read-only and never raises
    /// CellEdited, unlike Eto's TextBoxCell, which the user can edit in an editable column.
    /// </summary>
    internal override Av.Control CreateView(object item, bool editable, Action edited) => new Av.TextBlock
    {
        Text = Binding?.GetValue(item),
        VerticalAlignment = AvLayout.VerticalAlignment.Center,
        TextTrimming = AvMedia.TextTrimming.CharacterEllipsis,
    };
}

public class ImageViewCell : SingleValueCell<Image>
{
    internal override Av.Control CreateView(object item, bool editable, Action edited) => new Av.Image
    {
        Source = AvConvert.Bitmap(Binding?.GetValue(item)),
        Stretch = AvMedia.Stretch.Uniform,
    };
}

public interface IIndirectBinding<T>
{
    T GetValue(object dataItem);

    void SetValue(object dataItem, T value);
}

public sealed class IndirectBinding<T>(Func<object, T> getValue, Action<object, T> setValue) : IIndirectBinding<T>
{
    public T GetValue(object dataItem) => getValue(dataItem);

    public void SetValue(object dataItem, T value) => setValue(dataItem, value);
}

public static class Binding
{
    public static IndirectBinding<TValue> Delegate<T, TValue>(Func<T, TValue> getValue, Action<T, TValue> setValue = null) =>
        new(item => item is T t ? getValue(t) : default, (item, value) =>
        {
            if (item is T t)
            {
                setValue?.Invoke(t, value);
            }
        });

    // Reads the property the expression names; writes it when it has a setter.
    public static IndirectBinding<TValue> Property<T, TValue>(Expression<Func<T, TValue>> propertyExpression)
    {
        var getValue = propertyExpression.Compile();
        var property = (propertyExpression.Body as MemberExpression)?.Member as PropertyInfo;
        return new(item => item is T t ? getValue(t) : default, (item, value) =>
        {
            if (item is T && property?.CanWrite == true)
            {
                property.SetValue(item, value);
            }
        });
    }
}

public readonly record struct Range<T>(T Start, T End);

public class GridCellMouseEventArgs : EventArgs
{
    internal GridCellMouseEventArgs(object item, GridColumn gridColumn)
    {
        Item = item;
        GridColumn = gridColumn;
    }

    public object Item { get; }
    public GridColumn GridColumn { get; }
}

public class GridViewCellEventArgs : EventArgs;
