namespace obviVel.Core.Services;

/// <summary>
/// 어셈블리에 스탬프된 플러그인 버전 정보(약속된 <c>AssemblyInformationalVersion</c> 계약).
/// <para>
/// <c>{PluginVersion}-{RhinoVersion}+{BuildDate}.{Platform}</c> 형태로 스탬프된다.
/// </para>
/// </summary>
public sealed record AssemblyVersionInfo(
    string PluginVersion,
    string RhinoVersion,
    DateTime BuildDate,
    string Platform = "windows");
