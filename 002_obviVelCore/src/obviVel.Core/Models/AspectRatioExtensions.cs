/*
 * Turns each AspectRatio into its "width:height" text, and any value not listed falls back to
 * "1:1".
 */
namespace obviVel.Core.Models;

public static class AspectRatioExtensions
{
    public static string ToAspectRatioString(this AspectRatio aspectRatio) => aspectRatio switch
    {
        AspectRatio.Wide => "16:9",
        AspectRatio.Tall => "9:16",
        AspectRatio.Standard => "4:3",
        AspectRatio.Portrait => "3:4",
        _ => "1:1",
    };
}
