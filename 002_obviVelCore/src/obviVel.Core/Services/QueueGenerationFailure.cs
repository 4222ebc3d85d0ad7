/*
 * A failure's name and reason, with an optional Guid for a recoverable item.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public sealed record QueueGenerationFailure(string Name, string Reason, Guid? RecoverableItemId = null);
