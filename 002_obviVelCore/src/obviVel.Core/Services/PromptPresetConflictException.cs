/*
 * Exception type that carries only a message, with no extra data.
 */
namespace obviVel.Core.Services;

public sealed class PromptPresetConflictException : Exception
{
    public PromptPresetConflictException(string message)
        : base(message)
    {
    }
}
