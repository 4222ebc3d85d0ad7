/*
 * Tells whether a render completed or needs the user to log in.
 */
namespace obviVel.Core.Services;

public enum RenderOrchestrationOutcome
{
    Completed,
    RequiresLogin,
}
