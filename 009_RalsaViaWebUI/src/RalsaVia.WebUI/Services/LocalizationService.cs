/*
 * Chooses the UI culture for the current thread and serves translated strings to the browser. The
 * constructor resolves its services and builds a registry value name that depends on the release
 * feed execution context. It then applies any culture stored under that name. UpdateCulture writes
 * a supported culture to the same value but does not change the current thread's culture.
 * GetLocalization returns a JavaScript snippet that exposes both resource sets as one dictionary.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using RalsaVia.WebUI.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExecutionContext = RalsaVia.Abstraction.ExecutionContext;

namespace RalsaVia.WebUI.Services
{
    public class LocalizationService : ILocalizationService
    {
        private readonly IRegistryService _registryService;
        private readonly ICommandLineOptions _options;
        private readonly ILoggerService _logger;

        private const string REG_KEY_CULTURE = "culture";
        private const string DEFAULT_CULTURE = "en";
        private readonly string _cultureValueName;

        public LocalizationService()
        {
            _registryService = DependencyInjector.GetService<IRegistryService>();
            _options = DependencyInjector.GetService<ICommandLineOptions>();
            _logger = DependencyInjector.GetService<ILoggerService>();

            string opsSuffix = string.Empty;
            // Dev and Test share a suffix. For example, Staging gives the value name
            // "culture_Staging", Test gives "culture_Dev", and any unlisted context gives plain
            // "culture".
            switch (_options.ReleaseFeedExecutionContext)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    opsSuffix = "_Dev";
                    break;
                case ExecutionContext.Staging:
                    opsSuffix = "_Staging";
                    break;
                case ExecutionContext.OldProd:
                    opsSuffix = "_OldProd";
                    break;
                default:
                    opsSuffix = string.Empty;
                    break;
            }

            _cultureValueName = REG_KEY_CULTURE + opsSuffix;
            // Must run after _cultureValueName is set, because SetCulture reads the registry under
            // that name.
            SetCulture();

        }

        /// <summary>
        /// Generate localization content for UI.
        /// </summary>
        /// <param name="culture">Name of the Culture</param>
        public Task<string> GetLocalization(string culture)
        {
            // An empty or unsupported culture falls back to the thread's current UI culture, which
            // SetCulture may already have set.
            if (string.IsNullOrEmpty(culture) ||
               !CultureConstants.SupportedCultures.TryGetValue(culture, out _))
            {
                culture = CultureInfo.CurrentUICulture.Name;
            }

            var cultureInfo = new CultureInfo(culture);
            // With tryParents true, a culture with no resource set of its own uses its parent or
            // neutral resources instead.
            var resourceSet = Resources.ResourceManager.GetResourceSet(cultureInfo, true, true);

            var scriptBuilder = new StringBuilder();
            var dict = new JObject();

            if (resourceSet != null)
            {
                foreach (DictionaryEntry entry in resourceSet)
                {
                    // JObject.Add throws on a repeated key, so a key present in both Resources and
                    // NoTranslation makes this method throw.
                    dict.Add((string)entry.Key, entry.Value?.ToString());
                }
            }

            var defaultResourceSet = NoTranslation.ResourceManager.GetResourceSet(cultureInfo, true, true);
            if (defaultResourceSet != null)
            {
                foreach (DictionaryEntry entry in defaultResourceSet)
                {
                    // Keys starting with "default_value_path_", compared case-insensitively, have
                    // environment variables expanded. For example, "%ProgramFiles%\App" becomes
                    // the machine's real path.
                    if (((string)entry.Key).ToLower().StartsWith("default_value_path_"))
                    {
                        string defaultPath = Environment.ExpandEnvironmentVariables(entry.Value?.ToString() ?? string.Empty);
                        dict.Add((string)entry.Key, defaultPath);
                    }
                    else
                    {
                        dict.Add((string)entry.Key, entry.Value?.ToString());
                    }
                }
            }

            // The output is a self-invoking function assigned to a global localize, whose
            // getLocalization() returns the dictionary.
            scriptBuilder.Append("var localize = (function() {\n\t var dict = ");
            scriptBuilder.Append(dict.ToString(Formatting.Indented));
            scriptBuilder.Append(";");
            scriptBuilder.Append("\treturn {\n\t\tgetLocalization: function() {\n\t\t\treturn dict;\n\t\t}\n\t}\n})();");
            return Task.FromResult(scriptBuilder.ToString());
        }



        public CultureViewModel GetCultureConfig()
        {
            var selected = DEFAULT_CULTURE;
            var info = CultureInfo.CurrentUICulture;

            // Matches on the three-letter Windows language code, so fr-FR matches whichever
            // supported entry has WinCode "FRA". With no match, the default pair's Key is null and
            // selected stays "en".
            var matchedCulture = CultureConstants.SupportedCultures.Where(x => x.Value.WinCode == info.ThreeLetterWindowsLanguageName).FirstOrDefault().Key;
            if (matchedCulture != null)
            {
                selected = matchedCulture;
            }

            return new CultureViewModel()
            {
                SupportedCultures = CultureConstants.GetCulture(),
                Selected = selected
            };
        }

        public void UpdateCulture(string culture)
        {
            // An unsupported culture is ignored silently, leaving the stored value unchanged.
            if (CultureConstants.SupportedCultures.TryGetValue(culture, out _))
            {
                _registryService.SetRegistryValue(_cultureValueName, culture);
            }
        }

        private void SetCulture()
        {
            // A stored name that CultureInfo does not recognize throws from this constructor
            // chain.
            var culture = _registryService.GetRegistryValue(_cultureValueName, out _);

            if (!string.IsNullOrEmpty(culture))
            {
                var cultureInfo = new CultureInfo(culture);

                // The exact culture wins, then its parent. For example, a stored "fr-CA" with only
                // "fr" supported sets "fr".
                if (CultureConstants.SupportedCultures.TryGetValue(cultureInfo.Name, out _))
                {
                    Thread.CurrentThread.CurrentUICulture = cultureInfo;
                    return;
                }
                else if (cultureInfo.Parent != null &&
                    CultureConstants.SupportedCultures.TryGetValue(cultureInfo.Parent.Name, out _))
                {
                    Thread.CurrentThread.CurrentUICulture = cultureInfo.Parent;
                    return;
                }
                else
                {

                    // An unsupported stored culture leaves the thread's UI culture untouched.
                    _logger.LogMessage(
                        string.Format("Custom culture is not supported, use current culture instead."));
                    return;
                }

            }
            else
            {
                _logger.LogMessage(
                    string.Format("Custom culture is not found, use current culture instead."));

            }

            // Reached only when no culture is stored. It sets the UI culture to the thread's
            // formatting culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;

        }

        public bool IsRtlCulture(string culture)
        {
            // Only the exact string "ar" counts, so "ar-SA" returns false.
            return culture == "ar";
        }
    }
}
