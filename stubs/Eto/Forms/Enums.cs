// Stand-in for the Eto.Forms enums the project uses (upstream numeric values).
namespace Eto.Forms;

public enum Orientation
{
    Horizontal = 0,
    Vertical = 1,
}

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Stretch = 3,
}

public enum VerticalAlignment
{
    Top = 0,
    Center = 1,
    Stretch = 3,
}

public enum TextAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum WrapMode
{
    Word = 1,
    Character = 2,
}

public enum BorderType
{
    Line = 1,
    None = 2,
}

public enum GridLines
{
    Horizontal = 1,
}

public enum DialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Yes = 3,
    No = 4,
}

public enum MessageBoxType
{
    Information = 0,
    Warning = 1,
    Error = 2,
    Question = 3,
}

public enum MessageBoxButtons
{
    OK = 0,
    YesNo = 2,
}

public enum MessageBoxDefaultButton
{
    Default = 0,
}

public enum Keys
{
    None = 0,
    Z = 26,
    Escape = 72,
}

[Flags]
public enum MouseButtons
{
    None = 0,
    Primary = 1,
    Alternate = 2,
    Middle = 4,
}

public enum WindowState
{
    Normal = 0,
    Maximized = 1,
    Minimized = 2,
}
