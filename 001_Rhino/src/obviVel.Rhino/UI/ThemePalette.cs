/*
 * Maps a dark-mode flag to fixed color pairs. Controls call these functions with
 * ThemeHelper.IsDarkMode when they are built and with an explicit flag in ApplyTheme, so each
 * color is recomputed on every theme switch, never cached.
 */
using Eto.Drawing;

namespace obviVel.Rhino.UI;

/// <summary>Named colors for Rhino docked panel dark/light themes.</summary>
internal static class ThemePalette
{
    public static Color PanelBackground(bool dark) =>
        dark ? new Color(0.15f, 0.15f, 0.15f) : new Color(0.9607843f, 0.9607843f, 0.9607843f);

    public static Color InputBackground(bool dark) =>
        dark ? new Color(0.18f, 0.18f, 0.18f) : Colors.White;

    public static Color PillBackground(bool dark) =>
        dark ? new Color(0.22f, 0.22f, 0.22f) : new Color(0.93f, 0.93f, 0.93f);

    public static Color ButtonBackground(bool dark) =>
        dark ? new Color(0.25f, 0.25f, 0.25f) : Colors.White;

    public static Color ButtonBorder(bool dark) =>
        dark
            ? new Color(0.35f, 0.35f, 0.35f)
            : new Color(0.78431373f, 0.78431373f, 0.78431373f);

    public static Color PrimaryText(bool dark) => dark ? Colors.White : Colors.Black;

    public static Color SecondaryText(bool dark) =>
        dark ? new Color(0.6f, 0.6f, 0.6f) : Colors.DimGray;

    public static Color MutedText(bool dark) =>
        dark ? new Color(0.7f, 0.7f, 0.7f) : Colors.DimGray;

    public static Color Separator(bool dark) =>
        dark ? new Color(0.25f, 0.25f, 0.25f) : Colors.LightGrey;

    /// <summary>
    /// The dark variant passes a fourth component, alpha 0.35, making the highlight a translucent
    /// blue tint over whatever is beneath it; the light variant is opaque.
    /// </summary>
    public static Color Selected(bool dark) =>
        dark ? new Color(0f, 0.47f, 0.83f, 0.35f) : new Color(0.9f, 0.95f, 1f);
}
