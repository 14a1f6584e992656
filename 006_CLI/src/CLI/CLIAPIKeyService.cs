/*
 * Answers API-key queries with the key and offline flag passed to the constructor, and reports
 * that none of these settings can be changed; a call to SetAPIKey throws NotSupportedException, so
 * the values stay fixed for the object's lifetime.
 */
using RalsaVia.Abstraction;
using System;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    internal class CLIAPIKeyService : IAPIKeyService
    {
        public event EventHandler APIKeyChanged;

        private readonly string _apiKey;

        private readonly bool _isOffline;

        public CLIAPIKeyService(bool offline, string apiKey)
        {
            _apiKey = apiKey;
            _isOffline = offline;
        }

        public void Reload()
        {
        }

        public bool CanSetAPIKey()
        {
            return false;
        }

        public bool CanSetLocalReleaseFeed()
        {
            return false;
        }

        public bool CanSetOfflineMode()
        {
            return false;
        }

        public string GetAPIKey()
        {
            return _apiKey;
        }

        public string GetLocalReleaseFeed()
        {
            return "";
        }

        /// <summary>
        /// Although the return type is nullable, this result is never null, because the flag comes
        /// from a non-nullable constructor argument.
        /// </summary>
        public bool? IsOfflineMode()
        {
            return _isOffline;
        }

       public  Task SetAPIKey(bool offlineMode, string apiKey, string localReleaseFeed)
        {
            throw new NotSupportedException();
        }
    }
}
