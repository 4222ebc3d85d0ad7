// Stand-in for the Eto.Forms common controls (labels, buttons, text boxes, check/radio buttons, lists, images) on their Avalonia counterparts.
using System.Collections.ObjectModel;
using Avalonia.Controls.Primitives;
using Eto.Drawing;
using Av = Avalonia.Controls;
using AvLayout = Avalonia.Layout;
using AvMedia = Avalonia.Media;

namespace Eto.Forms;

public abstract class CommonControl : Control
{
    private Font _font;
    private Color _textColor = Colors.Black;

    internal CommonControl(Av.Control native)
        : base(native)
    {
    }

    public Font Font
    {
        get => _font;
        set
        {
            _font = value;
            if (value != null)
            {
                AvConvert.ApplyFont(TextTarget, value);
            }
        }
    }

    public Color TextColor
    {
        get => _textColor;
        set
        {
            _textColor = value;
            TextTarget.SetValue(Av.Documents.TextElement.ForegroundProperty, AvConvert.Brush(value));
        }
    }

    // A label draws its text in the TextBlock inside its border; other controls take text properties themselves.
    private Avalonia.AvaloniaObject TextTarget => Native is Av.Border { Child: Av.TextBlock text } ? text : Native;
}

public abstract class TextControl : CommonControl
{
    internal TextControl(Av.Control native)
        : base(native)
    {
        native.PropertyChanged += (_, e) =>
        {
            if (e.Property == Av.TextBox.TextProperty)
            {
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public virtual string Text
    {
        get => Native switch
        {
            Av.TextBox box => box.Text ?? "",
            Av.ContentControl { Content: Av.TextBlock text } => text.Text ?? "",
            Av.Border { Child: Av.TextBlock text } => text.Text ?? "",
            _ => "",
        };
        set
        {
            var old = Text;
            switch (Native)
            {
                case Av.TextBox box:
                    box.Text = value;
                    return;
                case Av.ContentControl content:
                    // A TextBlock shows the text as it is: Avalonia's button templates read "_" in a string as an access key.
                    content.Content = new Av.TextBlock { Text = value };
                    break;
                case Av.Border { Child: Av.TextBlock text }:
                    text.Text = value;
                    break;
            }
            if (old != (value ?? ""))
            {
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler<EventArgs> TextChanged;
}

public class Label : TextControl
{
    private readonly Av.TextBlock _text = new() { TextWrapping = AvMedia.TextWrapping.WrapWithOverflow };
    private TextAlignment _textAlignment;
    private VerticalAlignment _verticalAlignment;
    private WrapMode _wrap = WrapMode.Word;

    public Label()
        : base(new Av.Border { Background = AvMedia.Brushes.Transparent })
    {
        ((Av.Border)Native).Child = _text;
        VerticalAlignment = VerticalAlignment.Top;
    }

    public TextAlignment TextAlignment
    {
        get => _textAlignment;
        set
        {
            _textAlignment = value;
            _text.TextAlignment = value switch
            {
                TextAlignment.Center => AvMedia.TextAlignment.Center,
                TextAlignment.Right => AvMedia.TextAlignment.Right,
                _ => AvMedia.TextAlignment.Left,
            };
        }
    }

    // Where the text sits when the label is taller than its text.
    public VerticalAlignment VerticalAlignment
    {
        get => _verticalAlignment;
        set
        {
            _verticalAlignment = value;
            _text.VerticalAlignment = value switch
            {
                VerticalAlignment.Center => AvLayout.VerticalAlignment.Center,
                VerticalAlignment.Stretch => AvLayout.VerticalAlignment.Stretch,
                _ => AvLayout.VerticalAlignment.Top,
            };
        }
    }

    // Word wrapping lets an overlong word overflow; character wrapping breaks it.
    public WrapMode Wrap
    {
        get => _wrap;
        set
        {
            _wrap = value;
            _text.TextWrapping = value == WrapMode.Character ? AvMedia.TextWrapping.Wrap : AvMedia.TextWrapping.WrapWithOverflow;
        }
    }
}

public class Button : TextControl
{
    public Button()
        : base(new Av.Button
        {
            HorizontalContentAlignment = AvLayout.HorizontalAlignment.Center,
            VerticalContentAlignment = AvLayout.VerticalAlignment.Center,
        })
    {
        ((Av.Button)Native).Click += (_, _) => Click?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<EventArgs> Click;
}

public class LinkButton : TextControl
{
    public LinkButton()
        : base(new Av.HyperlinkButton())
    {
        ((Av.HyperlinkButton)Native).Click += (_, _) => Click?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<EventArgs> Click;
}

public class TextBox : TextControl
{
    public TextBox()
        : base(new Av.TextBox())
    {
    }

    public string PlaceholderText
    {
        get => ((Av.TextBox)Native).Watermark;
        set => ((Av.TextBox)Native).Watermark = value;
    }

    public bool ReadOnly
    {
        get => ((Av.TextBox)Native).IsReadOnly;
        set => ((Av.TextBox)Native).IsReadOnly = value;
    }
}

public class PasswordBox : TextControl
{
    /// <summary>
    /// The mask character is fixed to a bullet here. Eto's PasswordBox lets it be set through its
    /// PasswordChar property.
    /// </summary>
    public PasswordBox()
        : base(new Av.TextBox { PasswordChar = '\u2022' })
    {
    }
}

public class TextArea : TextControl
{
    public TextArea()
        : base(new Av.TextBox { AcceptsReturn = true, TextWrapping = AvMedia.TextWrapping.Wrap })
    {
    }

    public bool ReadOnly
    {
        get => Box.IsReadOnly;
        set => Box.IsReadOnly = value;
    }

    public bool Wrap
    {
        get => Box.TextWrapping != AvMedia.TextWrapping.NoWrap;
        set => Box.TextWrapping = value ? AvMedia.TextWrapping.Wrap : AvMedia.TextWrapping.NoWrap;
    }

    public int CaretIndex
    {
        get => Box.CaretIndex;
        set => Box.CaretIndex = value;
    }

    private Av.TextBox Box => (Av.TextBox)Native;
}

public class CheckBox : TextControl
{
    public CheckBox()
        : base(new Av.CheckBox())
    {
        Native.PropertyChanged += (_, e) =>
        {
            if (e.Property == ToggleButton.IsCheckedProperty)
            {
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    // null shows the indeterminate state.
    public bool? Checked
    {
        get => ((Av.CheckBox)Native).IsChecked;
        set => ((Av.CheckBox)Native).IsChecked = value;
    }

    public event EventHandler<EventArgs> CheckedChanged;
}

public class RadioButton : TextControl
{
    private readonly List<RadioButton> _group;

    // Radio buttons made with the same controller form one group: checking one unchecks the others, and each raises CheckedChanged.
    public RadioButton(RadioButton controller = null)
        : base(new Av.RadioButton())
    {
        _group = controller?._group ?? [];
        _group.Add(this);
        Radio.GroupName = controller?.Radio.GroupName ?? Guid.NewGuid().ToString("N");
        Native.PropertyChanged += (_, e) =>
        {
            if (e.Property != ToggleButton.IsCheckedProperty)
            {
                return;
            }
            if (Checked)
            {
                foreach (var other in _group.Where(o => o != this))
                {
                    other.Checked = false;
                }
            }
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public bool Checked
    {
        get => Radio.IsChecked == true;
        set => Radio.IsChecked = value;
    }

    public event EventHandler<EventArgs> CheckedChanged;

    private Av.RadioButton Radio => (Av.RadioButton)Native;
}

public abstract class ListControl : CommonControl
{
    private IEnumerable<object> _dataStore;

    internal ListControl(SelectingItemsControl native)
        : base(native)
    {
        native.PropertyChanged += (_, e) =>
        {
            if (e.Property == SelectingItemsControl.SelectedIndexProperty)
            {
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    // Items show as their text; a new data store clears the selection.
    public IEnumerable<object> DataStore
    {
        get => _dataStore;
        set
        {
            _dataStore = value;
            List.SelectedIndex = -1;
            // The item texts are copied once, when the store is assigned. A later change to the
            // store does not show in the list, even when the store reports its changes, unlike
            // Eto.
            List.ItemsSource = value?.Select(item => item?.ToString() ?? "").ToList();
        }
    }

    public int SelectedIndex
    {
        get => List.SelectedIndex;
        set => List.SelectedIndex = value;
    }

    public object SelectedValue => SelectedIndex >= 0 ? _dataStore?.ElementAtOrDefault(SelectedIndex) : null;

    public event EventHandler<EventArgs> SelectedIndexChanged;

    private SelectingItemsControl List => (SelectingItemsControl)Native;
}

public class DropDown : ListControl
{
    public DropDown()
        : base(new Av.ComboBox())
    {
    }
}

public class ListBox : ListControl
{
    private ContextMenu _contextMenu;

    // The items take the right button for selection, so the menu is opened here on its release, as Eto does.
    public ListBox()
        : base(new Av.ListBox())
    {
        Native.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right)
                _contextMenu?.Show(this);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
    }

    public ContextMenu ContextMenu
    {
        get => _contextMenu;
        set => _contextMenu = value;
    }
}

/// <summary>
/// Eto's NumericStepper has a public constructor and Value, MinValue, MaxValue and Increment. This
/// one can only be created inside the stub, and it offers no way to read or set the number shown in
/// its Avalonia NumericUpDown.
/// </summary>
public class NumericStepper : CommonControl
{
    internal NumericStepper()
        : base(new Av.NumericUpDown())
    {
    }
}

public class ImageView : Control
{
    private Image _image;

    public ImageView()
        : base(new Av.Image { Stretch = AvMedia.Stretch.Uniform })
    {
    }

    public Image Image
    {
        get => _image;
        set
        {
            _image = value;
            ((Av.Image)Native).Source = AvConvert.Bitmap(value);
        }
    }
}

public class ContextMenu : Widget
{
    internal readonly Av.ContextMenu Native = new();

    public ContextMenu()
    {
        Items = new MenuItemCollection(Native);
        Native.Opening += (_, _) => Opening?.Invoke(this, EventArgs.Empty);
    }

    public MenuItemCollection Items { get; }

    public event EventHandler<EventArgs> Opening;

    // Opens at the pointer, or at a location relative to the control.
    public void Show(Control relativeTo, PointF? location = null)
    {
        Opening?.Invoke(this, EventArgs.Empty);
        Native.Placement = location == null ? Av.PlacementMode.Pointer : Av.PlacementMode.BottomEdgeAlignedLeft;
        Native.PlacementRect = location is { } at ? new Avalonia.Rect(at.X, at.Y, 1, 1) : null;
        Native.Open(relativeTo.Native);
    }
}

public class MenuItemCollection : Collection<MenuItem>
{
    private readonly Av.ContextMenu _menu;

    internal MenuItemCollection(Av.ContextMenu menu)
    {
        _menu = menu;
    }

    /// <summary>
    /// Only insertion is passed on to the Avalonia menu. Removing, replacing or clearing items
    /// changes this collection but leaves the shown menu as it was, whereas Eto's menu follows each
    /// change.
    /// </summary>
    protected override void InsertItem(int index, MenuItem item)
    {
        base.InsertItem(index, item);
        _menu.Items.Insert(index, item.Native);
    }
}

public abstract class MenuItem : Widget
{
    internal readonly Av.MenuItem Native = new();

    internal MenuItem()
    {
        Native.Click += (_, _) => Click?.Invoke(this, EventArgs.Empty);
    }

    public string Text
    {
        get => Native.Header as string;
        set => Native.Header = value;
    }

    public bool Enabled
    {
        get => Native.IsEnabled;
        set => Native.IsEnabled = value;
    }

    public event EventHandler<EventArgs> Click;
}

public class ButtonMenuItem : MenuItem;
