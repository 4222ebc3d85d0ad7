/*
 * Five fixed curve sample positions, rising from 0.15 to 0.95 in steps of 0.2.
 */
using System.Collections.Generic;

namespace obviVel.Core.Models;

public static class CurvePointMetrics
{
    public static IReadOnlyList<float> Positions { get; } = [0.15f, 0.35f, 0.55f, 0.75f, 0.95f];
}
