/*
 * Orders four quality tiers from Low to Ultra, Low being zero.
 */
namespace obviVel.Core.Models;

public enum QualityLevel
{
    Low,
    Medium,
    High,
    Ultra,
}
