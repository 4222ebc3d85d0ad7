/*
 * Pairs a pixel width and height; both are zero when unset.
 */
namespace obviVel.Core.Models.Api;

public class ImageDimensionsDto
{
    public int Width { get; set; }
    public int Height { get; set; }
}
