/*
 * Read-only inputs for a download-and-install run: applications, available and installed packages,
 * installed applications, the single action and the action list, and command-line arguments. It
 * also carries a nullable offline-mode flag, the local release feed and the API key.
 */
using System;
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public interface IDownloadAndInstallData
	{
		IEnumerable<IApplicationItem> Applications { get; }
		IEnumerable<ISupportSiteApplicationPackageInfo> AvailablePackages { get; }

		IEnumerable<ISupportSiteApplicationPackageInfo> InstalledPackages { get; }

		IEnumerable<IInstalledApplication> InstalledApplications { get; }

		InstallationAction Action { get; }

		string[] CommandLineArgs { get; }

		IEnumerable<InstallationAction> InstallationActions { get; }

		bool? IsOfflineMode { get; }

		string LocalReleaseFeed { get; }

		string APIKey { get; }
	}
}
