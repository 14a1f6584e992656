using RalsaVia.WebUI.Models;
using System.Threading.Tasks;

namespace RalsaVia.WebUI.Interfaces
{
    public interface ILocalizationService
    {
        Task<string> GetLocalization(string culture);
        /// <summary>
        /// Get the culture configuration for localizations
        /// </summary>
        /// <returns></returns>
        CultureViewModel GetCultureConfig();
        void UpdateCulture(string culture);
        /// <summary>
        /// Tells whether the given culture is written right to left.
        /// </summary>
        bool IsRtlCulture(string culture);
    }
}
