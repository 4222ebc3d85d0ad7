/*
 * Loads a key-to-text table for the user's Rhino interface language from a JSON resource embedded
 * in the assembly, and answers lookups from it. The static constructor runs the load once before
 * first use, and LoadTranslations can be called again to rebuild the table. A missing key yields
 * the key itself or the caller's default rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Rhino;

namespace obviVel.Rhino
{
    public static class Localization
    {
        /// <summary>
        /// Starts empty so lookups work even when loading fails or the resource is absent; a
        /// successful load replaces it wholesale.
        /// </summary>
        private static Dictionary<string, string> _translations;
        private static string _currentLang = "en";

        static Localization()
        {
            _translations = new Dictionary<string, string>();
            LoadTranslations();
        }

        public static void LoadTranslations()
        {
            try
            {
                // The language is read before the resource is opened, so _currentLang and IsKorean
                // follow Rhino's setting even when no resource is found.
                _currentLang = GetLanguageCode(global::Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);

                using (var stream = OpenTranslationsStream())
                {
                    if (stream == null)
                    {
                        global::Rhino.RhinoApp.WriteLine("[obviVel] translations.json resource not found.");
                        return;
                    }
                    using var doc = JsonDocument.Parse(stream);
                    _translations = TranslationMerge.BuildTranslations(doc.RootElement, _currentLang);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is only logged, and the previous table
                // stays in place.
                RhinoApp.WriteLine("[obviVel] Localization Load Error: " + ex.Message);
            }
        }

        private static Stream OpenTranslationsStream()
        {
            var asm = Assembly.GetExecutingAssembly();
            const string canonical = "obviVel.Rhino.Resources.translations.json";
            var stream = asm.GetManifestResourceStream(canonical);
            if (stream != null)
                return stream;

            // Falls back to any resource whose name ends in translations.json, case-insensitively,
            // covering a different root namespace or folder; the first match in listing order
            // wins.
            var match = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("translations.json", StringComparison.OrdinalIgnoreCase));
            return match == null ? null : asm.GetManifestResourceStream(match);
        }

        public static string Get(string key)
        {
            if (_translations.TryGetValue(key, out var val))
                return val;
            return key;
        }

        public static string Get(string key, string defaultValue)
        {
            if (_translations.TryGetValue(key, out var val))
                return val;
            return defaultValue;
        }

        public static string Format(string key, params object[] args)
        {
            // If the key maps to "Saved {0} items", Format(key, 3) gives "Saved 3 items"; a
            // missing key is used as the format string itself.
            return string.Format(Get(key), args);
        }

        private static string GetLanguageCode(int lcid)
        {
            switch (lcid)
            {
                case 1042: return "ko";
                case 1041: return "ja";
                case 2052: return "zh-cn";
                case 1028: return "zh-tw";
                case 1031: return "de";
                case 1034: return "es";
                case 1036: return "fr";
                case 1040: return "it";
                case 1029: return "cs";
                case 1045: return "pl";
                case 1046: return "pt";
                // Any identifier not listed above falls back to "en".
                default: return "en";
            }
        }
        
        public static bool IsKorean => _currentLang == "ko";
    }
}
