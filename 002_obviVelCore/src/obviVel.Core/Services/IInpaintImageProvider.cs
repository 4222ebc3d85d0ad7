namespace obviVel.Core.Services;

/// <summary>
/// Rhino의 ActiveView/mask 캡처를 Core와 분리하기 위한 추상화.
/// </summary>
public interface IInpaintImageProvider
{
    /// <summary>
    /// 현재 액티브 뷰포트를 base64 PNG 2개로 캡처.
    /// 반환: (imageBase64, maskBase64). 캡처 불가 시 null.
    /// </summary>
    (string imageBase64, string maskBase64)? Capture(IReadOnlyList<string> regionColorHexes);
}
