/*
 * Maps each supported culture code to its display name written in that language, mostly two-letter
 * codes plus region or script variants such as pt-BR, zh-Hans and zh-Hant.
 */
using System.Collections.Generic;

namespace DistributionPortal.Models.Constants
{
    public static class CultureConstants
    {
        /// <summary>
        /// Dictionary of supported two-letter cultures in Distribution Portal with their name in their respective language
        /// </summary>
        public static Dictionary<string, string> SupportedCultures
        {
            get
            {
                // A new dictionary is built on every get, so a caller that edits the result does
                // not change later reads, though each read allocates again.
                return new Dictionary<string, string>()
                {
                    { "en", "English" },
                    { "es", "Español" },
                    { "fr", "Français" },
                    { "de", "Deutsch" },
                    { "it", "Italiano" },
                    { "pt-BR", "Português (Brasil)" },
                    { "ar", "العربية" },
                    { "th", "ภาษาไทย" },
                    { "ko", "한국어" },
                    { "ja", "日本語" },
                    { "zh-Hans", "中文 简体" },
                    { "zh-Hant", "中文 繁體" }
                };
            }
        }
    }
}
