/*
 * Names six mask overlay layers, with None as the zero value.
 */
namespace obviVel.Core.Services;

public enum MaskOverlayLayer
{
    None,
    Fill,
    Halo,
    Core,
    Transparent,
    DarkHalo,
}
