/*
 * Names the three preset groups: Category, Scene and Style.
 */
namespace obviVel.Core.Models;

public enum StylePresetKind
{
    Category,
    Scene,
    Style,
}
