using System.Collections.Generic;
using System.Text.Json;

namespace obviVel.Rhino;

/// <summary>
/// en 기본값에 선택 언어 값이 덮어씁니다.
/// </summary>
internal static class TranslationMerge
{
    /// <summary>
    /// <c>en</c> 기본 레이어에 선택 언어(<c>ko</c> 등)가 덮어 씀.
    /// 잘못된 언어 코드면 <c>en</c>만 사용.
    /// </summary>
    internal static Dictionary<string, string> BuildTranslations(JsonElement root, string lang)
    {
        var target = new Dictionary<string, string>();
        if (root.TryGetProperty("en", out var enLayer))
            Overlay(target, enLayer);

        // When lang is "en" or has no layer in root, only the en layer applies. Skipping "en" here
        // avoids overlaying the same layer twice.
        if (lang != "en" && root.TryGetProperty(lang, out var selectedLayer))
            Overlay(target, selectedLayer);

        return target;
    }

    /// <summary>
    /// 선택 언어 레이어의 문자열 엔트리를 대상 딕셔너리에 덮어 씀.
    /// </summary>
    private static void Overlay(Dictionary<string, string> target, JsonElement node)
    {
        foreach (var prop in node.EnumerateObject())
        {
            var val = prop.Value.GetString();
            // Null or empty values are skipped, so a blank entry in the selected language keeps
            // the en text rather than erasing it.
            if (!string.IsNullOrEmpty(val))
                target[prop.Name] = val;
        }
    }
}
