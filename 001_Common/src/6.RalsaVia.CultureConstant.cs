/*
 * Holds the supported cultures, keyed by culture name, each with a display name written in its own
 * language and a three-letter code. Also offers a map from key to display name.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalsaVia.Abstraction
{
	public static class CultureConstants
	{
        /// <summary>
        /// 11.3 Supported Culture
        /// </summary>
		public static Dictionary<string, CultureModel> SupportedCultures
		{
			// Each read builds a new dictionary, so callers may change the result without
			// affecting later reads, at the cost of one allocation per access.
			get
			{
				return new Dictionary<string, CultureModel>()
				{
					{ "en", new CultureModel(){DisplayName = "English", WinCode = "ENU"} },
					{ "es", new CultureModel(){DisplayName = "Español", WinCode = "ESP"} },
					{ "fr", new CultureModel(){DisplayName = "Français", WinCode = "FRA"} },
					{ "de", new CultureModel(){DisplayName = "Deutsch", WinCode = "DEU"} },
					{ "it", new CultureModel(){DisplayName = "Italiano", WinCode = "ITA"} },
					{ "pt-BR", new CultureModel(){DisplayName = "Português (Brasil)", WinCode = "PTB"} },
					{ "ar", new CultureModel(){DisplayName = "العربية", WinCode = "ARA"} },
					{ "th", new CultureModel(){DisplayName = "ภาษาไทย", WinCode = "THA"} },
					{ "ko", new CultureModel(){DisplayName = "한국어", WinCode = "KOR"} },
					{ "ja", new CultureModel(){DisplayName = "日本語", WinCode = "JPN"} },
					{ "zh-Hans", new CultureModel(){DisplayName = "中文 简体", WinCode = "CHS"} },
					{ "zh-Hant", new CultureModel(){DisplayName = "中文 繁體", WinCode = "CHT"} }
				};
			}
		}

		public static Dictionary<string, string> GetCulture()
		{
			// Projects the table to key and display name, so "de" maps to "Deutsch". Because
			// SupportedCultures is rebuilt on each call, this creates two dictionaries.
			return SupportedCultures.ToDictionary(item => item.Key, item => item.Value.DisplayName);
		}
	}

    /// <summary>
    /// Type of culture
    /// </summary>
    public class CultureModel
	{
		public string DisplayName { get; set; }
		public string WinCode { get; set; }
	}
}
