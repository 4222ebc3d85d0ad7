using System;
using System.Collections.Generic;
using System.Linq;
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// Bridges <see cref="IModelCatalog"/>'s renderer-tier
/// <see cref="GetAvailableQualities"/> and the transport-layer
/// <see cref="QueueQuality"/> wire tokens stamped on each local queue job.
/// Dedupes per model because multiple <see cref="QualityLevel"/> values can
/// map to the same wire token; first match wins.
/// </summary>
public static class QueueQualityCatalogExtensions
{
    /// <summary>
    /// Returns the wire-level <see cref="QueueQuality"/> tokens the given model
    /// supports, in catalog order with duplicates removed. Empty when the model
    /// is not registered.
    /// </summary>
    public static IReadOnlyList<string> GetAvailableQueueQualities(this IModelCatalog catalog, string modelId)
    {
        // Distinct keeps each token at its first occurrence, so catalog order survives. Two
        // quality levels mapping to one token produce a single entry at the first one's position.
        return catalog.GetAvailableQualities(modelId)
            .Select(QueueQuality.FromQualityLevel)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
