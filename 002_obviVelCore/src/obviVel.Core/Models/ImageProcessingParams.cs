/*
 * Holds a mutable set of image adjustments, where zero (or false for the curve flag) means no
 * change. Reset, Clone and CopyFrom each touch every property, so a new property must be added to
 * all three. If it should count as an edit, it must also be added to HasAnyAdjustment.
 */
namespace obviVel.Core.Models;

public class ImageProcessingParams
{
    public float Brightness { get; set; }
    public float Contrast { get; set; }
    public float BasicToneShadows { get; set; }
    public float Temperature { get; set; }
    public float Tint { get; set; }
    public float Vibrance { get; set; }
    public float Saturation { get; set; }
    public float BloomIntensity { get; set; }
    public float BloomRadius { get; set; }
    public float VignetteAmount { get; set; }
    public bool CurveEnabled { get; set; }
    public float Shadows { get; set; }
    public float Midtones { get; set; }
    public float Lights { get; set; }
    public float Whites { get; set; }
    public float Highlights { get; set; }

    /// <summary>
    /// Curve point values are ignored here and count only through CurveEnabled, so a nonzero
    /// Midtones with the curve off reports no adjustment. The comparisons are exact, so 0.0001
    /// counts as an adjustment and -0 does not.
    /// </summary>
    public bool HasAnyAdjustment =>
        Brightness != 0 || Contrast != 0 || BasicToneShadows != 0 ||
        Temperature != 0 || Tint != 0 || Vibrance != 0 || Saturation != 0 ||
        BloomIntensity != 0 || BloomRadius != 0 || VignetteAmount != 0 ||
        CurveEnabled;

    public void Reset()
    {
        Brightness = 0f;
        Contrast = 0f;
        BasicToneShadows = 0f;
        Temperature = 0f;
        Tint = 0f;
        Vibrance = 0f;
        Saturation = 0f;
        BloomIntensity = 0f;
        BloomRadius = 0f;
        VignetteAmount = 0f;
        CurveEnabled = false;
        Shadows = 0f;
        Midtones = 0f;
        Lights = 0f;
        Whites = 0f;
        Highlights = 0f;
    }

    /// <summary>
    /// Returns an independent copy; since every property is a value type, later edits to either
    /// object leave the other unchanged.
    /// </summary>
    public ImageProcessingParams Clone() => new()
    {
        Brightness = Brightness,
        Contrast = Contrast,
        BasicToneShadows = BasicToneShadows,
        Temperature = Temperature,
        Tint = Tint,
        Vibrance = Vibrance,
        Saturation = Saturation,
        BloomIntensity = BloomIntensity,
        BloomRadius = BloomRadius,
        VignetteAmount = VignetteAmount,
        CurveEnabled = CurveEnabled,
        Shadows = Shadows,
        Midtones = Midtones,
        Lights = Lights,
        Whites = Whites,
        Highlights = Highlights,
    };

    /// <summary>
    /// Overwrites every property in place, so existing references to this object see the new
    /// values. A null source throws NullReferenceException on the first read.
    /// </summary>
    public void CopyFrom(ImageProcessingParams source)
    {
        Brightness = source.Brightness;
        Contrast = source.Contrast;
        BasicToneShadows = source.BasicToneShadows;
        Temperature = source.Temperature;
        Tint = source.Tint;
        Vibrance = source.Vibrance;
        Saturation = source.Saturation;
        BloomIntensity = source.BloomIntensity;
        BloomRadius = source.BloomRadius;
        VignetteAmount = source.VignetteAmount;
        CurveEnabled = source.CurveEnabled;
        Shadows = source.Shadows;
        Midtones = source.Midtones;
        Lights = source.Lights;
        Whites = source.Whites;
        Highlights = source.Highlights;
    }
}
