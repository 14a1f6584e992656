/*
 * Request and view models for application settings. The request carries values to save, and the
 * view model carries current values plus flags for which of them may be set.
 */
using System.Web;

namespace RalsaVia.WebUI.Models
{
	public class SettingsRequest
	{
		public string ApiKey { get; set; }

		public int LicensingMode { get; set; }

		public string LFDSServer { get; set; }

		public string LFDSDatabase { get; set; }

		public string LocalReleaseFeed { get; set; }

		public bool Offline { get; set; }
	}

	public class SettingsViewModel
	{
		#region Normal Mode Fields

		public string ApiKey { get; set; }

		public int LicensingMode { get; set; }

		public string LFDSServer { get; set; }

		public string LFDSDatabase { get; set; }

		public bool UseSSL { get; set; }

		public string ReleaseFeedUrl { get; set; }

		public string SupportSiteApiUrl { get; set; }

		public string SupportSiteCdnUrl { get; set; }

		/// <summary>
		/// Nullable, unlike Offline on SettingsRequest, so the view model can leave the offline
		/// state unset.
		/// </summary>
		public bool? IsOffline { get; set; }

		#endregion

		#region Administrators Mode Fields

		public bool CanSetAPIKey { get; set; }

		public bool CanSetLicensingMode { get; set; }

		public bool CanSetLFDSServer { get; set; }

		public bool CanSetLFDSDatabase { get; set; }

		public bool FirstUse { get; set; }

		public string LocalReleaseFeed { get; set; }

		public bool CanSetOffline { get; set; }

		public bool CanSetLocalReleaseFeed { get; set; }

		#endregion
	}
}
