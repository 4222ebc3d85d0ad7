namespace obviVel.Core.Services;

public interface IRhinoRenderSettingsService
{
    /// <summary>
    /// SafeFrameEnabledChanged reports external changes to this value.
    /// </summary>
    bool GetSafeFrameEnabled();
    void SetSafeFrameEnabled(bool enabled);

    /// <summary>현재 Rhino 뷰포트의 출력 해상도 (픽셀).</summary>
    (int Width, int Height) GetImageSize();

    /// <summary>뷰포트 출력 해상도 설정 (픽셀).</summary>
    void SetImageSize(int width, int height);

    /// <summary>외부 변경 시 이벤트 발행.</summary>
    event EventHandler<bool>? SafeFrameEnabledChanged;
}
