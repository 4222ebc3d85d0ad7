/*
 * Holds access and refresh tokens with their lifetimes as integers; TokenType defaults to "bearer"
 * when unset.
 */
namespace obviVel.Core.Models.Api;

public class TokenPairResponseDto
{
    public bool Success { get; set; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public string TokenType { get; set; } = "bearer";
    public int ExpiresIn { get; set; }
    public int RefreshExpiresIn { get; set; }
}
