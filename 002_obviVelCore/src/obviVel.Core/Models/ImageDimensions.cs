/*
 * Width and height of an output image in pixels, compared by value.
 */
namespace obviVel.Core.Models;

public readonly record struct ImageDimensions(int Width, int Height);
