/*
 * Wraps another IAPIKeyService and forwards each query and update to it unchanged, so callers can
 * work with this type while the wrapped instance supplies the key, release feed and offline-mode
 * answers.
 */
using System;
using System.Threading.Tasks;
using RalsaVia.Abstraction;

namespace RalsaVia.CLI
{
    public class APIKeyServiceAdapter : IAPIKeyService
    {
        private readonly IAPIKeyService _apiKeyService;
        /// <summary>
        /// Stores the given service without checking it, so a null argument surfaces only later, as
        /// a NullReferenceException on the first forwarded call.
        /// </summary>
        public APIKeyServiceAdapter(IAPIKeyService apiKeyService)
        {
            _apiKeyService = apiKeyService;
        }
        public event EventHandler APIKeyChanged;
        public void Reload()
        {
            _apiKeyService.Reload();
        }
        public bool CanSetAPIKey()
        {
            return _apiKeyService.CanSetAPIKey();
        }
        public bool CanSetLocalReleaseFeed()
        {
            return _apiKeyService.CanSetLocalReleaseFeed();
        }
        public bool CanSetOfflineMode()
        {
            return _apiKeyService.CanSetOfflineMode();
        }
        public string GetAPIKey()
        {
            return _apiKeyService.GetAPIKey();
        }
        public string GetLocalReleaseFeed()
        {
            return _apiKeyService.GetLocalReleaseFeed();
        }
        /// <summary>
        /// The nullable result passes through as is, so null stays distinct from false for callers.
        /// </summary>
        public bool? IsOfflineMode()
        {
            return _apiKeyService.IsOfflineMode();
        }
        /// <summary>
        /// Returns the wrapped Task without awaiting it, so any failure appears only when the
        /// caller awaits the result.
        /// </summary>
        public Task SetAPIKey(bool offlineMode, string apiKey, string localReleaseFeed)
        {
            return _apiKeyService.SetAPIKey(offlineMode, apiKey, localReleaseFeed);
        }
    }
}
