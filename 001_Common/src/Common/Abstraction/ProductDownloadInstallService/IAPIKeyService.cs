/*
 * Holds the API key, the nullable offline-mode flag and the local release feed path, which
 * SetAPIKey sets together. The CanSet methods report which of these may change, and APIKeyChanged
 * signals updates.
 */
using System;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IAPIKeyService
	{
		event EventHandler APIKeyChanged;

		void Reload();

		bool? IsOfflineMode();

		string GetLocalReleaseFeed();

		string GetAPIKey();

		Task SetAPIKey(bool offlineMode, string apiKey, string localReleaseFeed);

		bool CanSetAPIKey();

		bool CanSetOfflineMode();

		bool CanSetLocalReleaseFeed();
	}
}
