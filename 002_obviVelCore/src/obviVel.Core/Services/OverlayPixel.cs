namespace obviVel.Core.Services;

/// <summary>
/// A single overlay pixel classified by which asset layer produced it and the index of
/// the selectable region it belongs to.
/// </summary>
/// <param name="Layer">Asset layer that contributed the pixel (IDs or detected edges).</param>
/// <param name="RegionIndex">Index of the selectable region the pixel belongs to.</param>
public readonly record struct OverlayPixel(MaskOverlayLayer Layer, int RegionIndex);
