using System;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Data object used by IDownloadAndInstallService to track a single product that was involved in this instance of the process; there's an instance of this for every product that was either actively selected, or on the license-need-check list, no matter how far it gets in the installation/licensing process.
	/// </summary>
	[Serializable]
	public class InstallationInstanceItem
	{
		/// <summary>
		/// These defaults describe an untouched item: install it, not started, not selected, with
		/// every string empty rather than null.
		/// </summary>
		public InstallationAction Action { get; set; } = InstallationAction.Install;
		public InstallationInstanceItemStatus ActionStatus { get; set; } = InstallationInstanceItemStatus.NotStarted;
		public string ActionStatusDetail { get; set; } = string.Empty;
		public string ApplicationName { get; set; } = string.Empty;
		public string ApplicationDescription { get; set; } = string.Empty;
		public string AvailableVersionDisplay { get; set; } = string.Empty;
		/// <summary>
		/// This stays Guid.Empty until assigned. The installer cancels single items by this ID.
		/// </summary>
		public Guid ID { get; set; }
		public IInstalledApplication InstalledApplication { get; set; } = null;
		public string InstalledVersionDisplay { get; set; } = string.Empty;
		public bool IsAlreadyInstalled { get; set; }
		public bool IsMachineContext { get; set; } = false;
		public bool IsSelected { get; set; } = false;
		public bool NeedsLicense { get; set; } = false;
		public bool NeedsPrereqs { get; set; } = false;
		public string PackagePath { get; set; } = string.Empty;
		public string ProductID { get; set; } = string.Empty;
		public string SupportSiteChecksum { get; set; } = string.Empty;
		public string UpgradeCode { get; set; } = string.Empty;
		public string UserFacingErrors { get; set; } = string.Empty;
		public string VersionMessage { get; set; } = string.Empty;
		/// <summary>
		/// It has no initializer, so it starts as the enum's zero value.
		/// </summary>
		public EntryItemStatus EntryItemStatus { get; set; }
	}
}
