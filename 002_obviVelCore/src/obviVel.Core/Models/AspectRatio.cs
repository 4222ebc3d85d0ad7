/*
 * Lists five named aspect ratio choices; Square is the zero value.
 */
namespace obviVel.Core.Models;

public enum AspectRatio
{
    Square,
    Wide,
    Tall,
    Standard,
    Portrait,
}
