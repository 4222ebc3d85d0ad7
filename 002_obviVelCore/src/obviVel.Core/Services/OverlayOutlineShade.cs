namespace obviVel.Core.Services;

/// <summary>
/// Pure per-channel shading math for the viewport overlay's outlines and fill. An outline is
/// drawn as a light/dark pair; the lit side is a fixed brightening of the dark side, applied
/// independently to each of R, G, B.
/// </summary>
public static class OverlayOutlineShade
{
    private const float DarkScale = 0.75f;
    private const float LightScale = 0.6f;
    /// <summary>Additive lift applied after the <see cref="LightScale"/> term.</summary>
    private const float LightLift = 0.4f;

    /// <summary>
    /// The black (dark) side of a light/dark pair for one color channel. This is the overlay's
    /// darker/black side and must stay strictly less than <see cref="Light"/>.
    /// </summary>
    public static float Dark(float channel)
    {
        return channel * DarkScale;
    }

    /// <summary>
    /// The bright side of a light/dark pair for one color channel, brightening
    /// <see cref="Dark"/> so the lit side reads against the dark side on any background.
    /// </summary>
    public static float Light(float channel)
    {
        // For channels in 0..1 this stays above Dark. At 1, Dark is 0.75 and Light is 1.0. At 0,
        // Dark is 0 and Light is 0.4. The two sides meet only at channel 8/3.
        return channel * LightScale + LightLift;
    }
}
