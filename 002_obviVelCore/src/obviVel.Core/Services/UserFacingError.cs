/*
 * Picks a status-line text by exception type, and the first matching arm wins. An aggregate is
 * unwrapped recursively through its first inner exception, a backend error shows its own message
 * unless that message is blank, and any type without an arm shows its raw Message.
 */
namespace obviVel.Core.Services;

/// <summary>Turns a failure into the text shown in a status line.</summary>
public static class UserFacingError
{
    public static string Format(ILocalizer localizer, Exception ex) => ex switch
    {
        AggregateException { InnerException: { } inner } => Format(localizer, inner),
        UnauthorizedAccessException => localizer.Get("LoginRequired"),
        BackendApiException api when string.IsNullOrWhiteSpace(api.Message) => localizer.Get("ErrorServer"),
        BackendApiException api => api.Message,
        HttpRequestException => localizer.Get("ErrorNetwork"),
        TimeoutException or TaskCanceledException => localizer.Get("ErrorTimeout"),
        _ => ex.Message,
    };
}
