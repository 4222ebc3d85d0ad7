namespace obviVel.Core.Models;

public static class QueueItemStatusExtensions
{
    public static string ToWireValue(this QueueItemStatus status) => status.ToString().ToLowerInvariant();

    /// <summary>The status named by <paramref name="value"/> (any case); Pending when it names none.</summary>
    public static QueueItemStatus TryFromWireValue(this string? value)
        => Enum.TryParse(value, ignoreCase: true, out QueueItemStatus status) && Enum.IsDefined(status)
            ? status
            : QueueItemStatus.Pending;
}
