/*
 * Flattens text to one line and cuts it by text elements, so combining marks and surrogate pairs
 * stay whole.
 */
using System.Globalization;

namespace obviVel.Core.Utilities;

public static class TextPreview
{
    public static string SingleLine(string? text, int maxLength = 80, int truncateAt = 77, string ellipsis = "...")
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Each CR and LF becomes its own space, so "a\r\nb" gives "a  b".
        var oneLine = text.Replace('\r', ' ').Replace('\n', ' ');
        var info = new StringInfo(oneLine);
        if (info.LengthInTextElements <= maxLength)
            return oneLine;

        // With defaults, an 81-element line gives its first 77 elements plus "...", 80 in all.
        return info.SubstringByTextElements(0, truncateAt) + ellipsis;
    }
}
