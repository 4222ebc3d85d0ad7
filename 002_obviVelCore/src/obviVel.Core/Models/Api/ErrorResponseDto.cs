/*
 * Holds an optional error detail text, which stays null when absent.
 */
namespace obviVel.Core.Models.Api;

public class ErrorResponseDto
{
    public string? Detail { get; set; }
}
