/*
 * Maps each login failure kind to the localizer key of its text. Host-unreachable and network
 * errors share "ErrorNetwork", and every kind without an arm (None and Canceled among them) gives
 * null, so the view then shows no message.
 */
namespace obviVel.Core.Services;

public static class LoginErrorMessage
{
    /// <summary>Translation key of the text shown for <paramref name="kind"/>; null when nothing is shown.</summary>
    public static string? ResourceKey(LoginErrorKind kind) => kind switch
    {
        LoginErrorKind.InvalidCredentials => "LoginErrorInvalidCredentials",
        LoginErrorKind.InactiveAccount => "LoginErrorInactiveAccount",
        LoginErrorKind.ValidationFailed => "LoginErrorValidationFailed",
        LoginErrorKind.InvalidAddress => "LoginErrorInvalidAddress",
        LoginErrorKind.HostUnreachable or LoginErrorKind.NetworkError => "ErrorNetwork",
        LoginErrorKind.Timeout => "ErrorTimeout",
        LoginErrorKind.ServerError => "ErrorServer",
        LoginErrorKind.Unknown => "LoginErrorUnknown",
        _ => null,
    };
}
