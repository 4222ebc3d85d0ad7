namespace obviVel.Core.Utilities;

/// <summary>
/// 벡터 아이콘 비트맵 래스터 배율. 화면 DPI와 무관하게 macOS에서 최소 2배를 사용한다.
/// </summary>
public static class IconRasterScale
{
    public static float Resolve(float screenScale, bool isMac)
    {
        var scale = screenScale;
        if (isMac)
            scale = Math.Max(scale, 2f);
        // Never below 1. For example, 1.0 on macOS resolves to 2, and 0.5 elsewhere resolves to 1.
        return Math.Max(scale, 1f);
    }

    /// <summary>
    /// Rounds up and never below 1. For example, 15 px at 1.25 is 18.75, which becomes 19.
    /// </summary>
    public static int ScalePixels(int logicalPx, float screenScale, bool isMac) =>
        (int)Math.Max(1, Math.Ceiling(logicalPx * Resolve(screenScale, isMac)));
}
