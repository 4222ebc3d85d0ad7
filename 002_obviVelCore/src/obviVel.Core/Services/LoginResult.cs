/*
 * Outcome of a login attempt: success flag, message, and an error kind defaulting to None.
 */
namespace obviVel.Core.Services;

public record LoginResult(bool Success, string ErrorMessage, LoginErrorKind ErrorKind = LoginErrorKind.None);
