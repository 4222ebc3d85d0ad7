/*
 * Lists five states of a queue item, with Pending as zero.
 */
namespace obviVel.Core.Models;

public enum QueueItemStatus
{
    Pending,
    Running,
    Done,
    Failed,
    Cancelled,
}
