/*
 * Gives each queue image kind an explicit integer from zero to four.
 */
namespace obviVel.Core.Models;

public enum QueueImageType
{
    Viewport = 0,
    Edges = 1,
    Depth = 2,
    IdPass = 3,
    Reference = 4,
}
