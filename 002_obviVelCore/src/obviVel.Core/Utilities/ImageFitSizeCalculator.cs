namespace obviVel.Core.Utilities;

/// <summary>
/// 원본 비율을 유지하며 지정된 최대 영역 안에 들어가는 크기를 계산합니다.
/// 플랫폼 비트맵 타입(Avalonia WriteableBitmap 등)에 의존하지 않는 순수 수학 유틸리티입니다.
/// </summary>
public static class ImageFitSizeCalculator
{
    public static (int Width, int Height) Calculate(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
    {
        // Any non-positive input yields (0, 0) instead of throwing.
        if (sourceWidth <= 0 || sourceHeight <= 0 || maxWidth <= 0 || maxHeight <= 0)
            return (0, 0);

        // using Math.Min ensures that the result does not exceed either dimension
        var ratio = Math.Min((double)maxWidth / sourceWidth, (double)maxHeight / sourceHeight);
        
        // For example, 4000×3000 into 1024×1024 gives a ratio of 0.256 and a size of 1024×768.
        // Clamping to 1 keeps extreme aspect ratios from giving a zero side.
        var w = Math.Max(1, (int)Math.Round(sourceWidth * ratio));
        var h = Math.Max(1, (int)Math.Round(sourceHeight * ratio));
        
        return (w, h);
    }
}
