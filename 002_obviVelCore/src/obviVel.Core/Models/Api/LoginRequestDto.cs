/*
 * Carries an email and password; both must be set when created.
 */
namespace obviVel.Core.Models.Api;

public class LoginRequestDto
{
    public required string Email { get; set; }
    public required string Password { get; set; }
}
