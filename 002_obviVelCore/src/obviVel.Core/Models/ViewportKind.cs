/*
 * Lists viewport kinds, from the active view through fixed projections to Named.
 */
namespace obviVel.Core.Models;

public enum ViewportKind
{
    Active,
    Top,
    Bottom,
    Left,
    Right,
    Front,
    Back,
    Perspective,
    TwoPoint,
    Isometric,
    Named,
}
