using obviVel.Core.Models;
namespace obviVel.Core.Services;

/// <summary>
/// 출력 이미지 파생 작업(RE-RENDER·FAST EDIT)의 디스크 저장 (MVVM 분리).
/// UI(ViewModel) 코드에서 처리하던 PNG·JSON 파일 생성을 본 클래스로 격리.
/// ViewModel 은 결과 Base64·원본 출력 Payload·이전 결과 메타를 request 로 전달하고,
/// 반환된 <see cref="RenderingMetadata"/> 로 ResultImage 를 갱신한다.
/// </summary>
public sealed class DerivedResultPersister
{
    private readonly IImageConformService _conform;

    public DerivedResultPersister(IImageConformService conform)
        => _conform = conform;

    /// <summary>
    /// 출력 이미지 파생 작업: PNG·(있으면) JSON 저장 후 새 메타데이터 반환.
    /// API 출력이 잘못된 포맷 (BMP 등) 이면 PNG 로 보정된 결과를 저장.
    /// </summary>
    public async Task<RenderingMetadata> SaveAsync(
        DerivedResultSaveRequest request,
        CancellationToken ct = default)
    {
        var previous = request.Previous;
        // GetDirectoryName returns null for a null path, for example when there is no previous
        // result. Output then falls back to Documents/Rhino_AIRenders.
        var folder = Path.GetDirectoryName(previous?.RenderPath) ??
                     Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                         "Rhino_AIRenders");
        Directory.CreateDirectory(folder);

        var baseName = Path.GetFileNameWithoutExtension(previous?.RenderPath);
        var baseStem = baseName ?? request.DefaultStem;
        // The same timestamp goes into the file name and the metadata.
        var timestamp = DateTime.Now;
        // For example, stem "render", suffix "edit" at 14:32:05 gives "render_edit_143205".
        var stem = $"{baseStem}_{request.StemSuffix}_{timestamp:HHmmss}";

        var path = Path.Combine(folder, stem + ".png");
        // Converted before writing so the .png extension matches the bytes.
        var pngBase64 = _conform.EnsurePng(request.ImageBase64);
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(pngBase64), ct);

        if (!string.IsNullOrEmpty(request.Payload))
        {
            // Same stem as the PNG, so each image and its payload stay paired by name.
            var jsonPath = Path.Combine(folder, stem + ".json");
            try
            {
                await File.WriteAllTextAsync(jsonPath, request.Payload!, ct);
            }
            catch
            {
                // JSON 저장 실패는 결과 이미지 저장을 막지 않음
            }
        }

        // A result derived from the previous result gets that render as its source. Otherwise it
        // inherits the original source. The other input paths carry over unchanged.
        return new RenderingMetadata
        {
            RenderPath  = path,
            SourcePath  = request.SourceIsPreviousResult
                ? previous?.RenderPath
                : previous?.SourcePath,
            MapPath     = previous?.MapPath,
            DepthPath   = previous?.DepthPath,
            IdPassPath  = previous?.IdPassPath,
            StylePath   = previous?.StylePath,
            Prompt      = request.Prompt,
            Payload     = request.Payload,
            Timestamp   = timestamp,
        };
    }
}
