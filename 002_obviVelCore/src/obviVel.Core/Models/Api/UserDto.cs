/*
 * Describes an account: id, email, active flag and creation time.
 */
namespace obviVel.Core.Models.Api;

public class UserDto
{
    public Guid Id { get; set; }
    public required string Email { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
