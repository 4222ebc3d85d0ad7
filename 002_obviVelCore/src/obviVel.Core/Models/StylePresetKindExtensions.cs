namespace obviVel.Core.Models;

public static class StylePresetKindExtensions
{
    public static string ToWireValue(this StylePresetKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The kind named by <paramref name="value"/> (any case); Category when it names none.</summary>
    public static StylePresetKind TryFromWireValue(string? value)
        => Enum.TryParse(value, ignoreCase: true, out StylePresetKind kind) && Enum.IsDefined(kind)
            ? kind
            : StylePresetKind.Category;
}
