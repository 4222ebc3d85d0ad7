/*
 * Names the two upscale factors, X2 and X4, X2 being zero.
 */
namespace obviVel.Core.Models;

public enum UpscaleLevel
{
    X2,
    X4,
}
