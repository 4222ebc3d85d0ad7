using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;

namespace obviVel.Rhino.UI;

/// <summary>
/// Bridges Rhino host dark mode to Eto theme colors.
/// </summary>
public static class ThemeHelper
{
    /// <summary>
    /// Read from the host on every access and never cached, so colors follow the current host theme
    /// at the moment of each call.
    /// </summary>
    public static bool IsDarkMode => HostUtils.RunningInDarkMode;

    public static Color GetThemeColor(Color lightColor, Color darkColor) =>
        IsDarkMode ? darkColor : lightColor;

    /// <summary>Only request installed fonts (e.g. "Segoe UI") to avoid missing-font warnings.</summary>
    public static Font GetSafeFont(
        float size,
        FontStyle style = FontStyle.None,
        params string[] preferredFonts
    )
    {
        // The order of preferredFonts sets the priority and the first installed name wins. An
        // empty list goes straight to the Sans fallback.
        foreach (var fontName in preferredFonts)
        {
            // Names match without regard to case. The installed families are enumerated again for
            // each candidate.
            bool exists = System.Linq.Enumerable.Any(
                Eto.Drawing.Fonts.AvailableFontFamilies,
                f =>
                    f.Name.Equals(fontName, System.StringComparison.OrdinalIgnoreCase)
            );

            if (exists)
            {
                return new Font(fontName, size, style);
            }
        }

        return new Font(
            FontFamilies.Sans,
            size,
            style,
            FontDecoration.None
        );
    }

    /// <summary>
    /// Forces a repaint and layout invalidation for a control tree. Full-panel theme flips often leave
    /// Expanders / DynamicLayouts with stale gray backgrounds until the mouse re-enters.
    /// </summary>
    public static void InvalidateVisualTree(Control? control)
    {
        if (control is null)
            return;

        // The parent is invalidated before its children are walked.
        control.Invalidate();

        // Only these container kinds are descended into. Children of any other container are not
        // invalidated, and a Panel with no Content stops here.
        switch (control)
        {
            case Panel panel when panel.Content is { } child:
                InvalidateVisualTree(child);
                break;
            case DynamicLayout layout:
                foreach (var child in layout.Children)
                    InvalidateVisualTree(child);
                break;
            case StackLayout stack:
                foreach (var item in stack.Items)
                    InvalidateVisualTree(item.Control);
                break;
            case TableLayout table:
                foreach (var row in table.Rows)
                foreach (var cell in row.Cells)
                    InvalidateVisualTree(cell.Control);
                break;
        }
    }
}
