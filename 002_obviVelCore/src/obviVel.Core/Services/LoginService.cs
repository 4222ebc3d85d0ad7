namespace obviVel.Core.Services;

public enum LoginErrorKind
{
    None,
    InvalidAddress,
    HostUnreachable,
    InvalidCredentials,
    ValidationFailed,
    Timeout,
    Canceled
}

public record LoginResult(bool Success, string ErrorMessage, LoginErrorKind ErrorKind = LoginErrorKind.None);
