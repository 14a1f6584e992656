/*
 * Carries the applications, packages, installed state, action and options that a worker process
 * needs, as public settable properties so it can be serialized and read back. The arrays are what
 * gets serialized, while the explicit interface members hand out the same arrays as sequences of
 * the interface types to code that works through IDownloadAndInstallData.
 */
using RalsaVia.Abstraction;
using System.Collections.Generic;

namespace RalsaVia
{
    /// <summary>
    /// The data handed to a worker process (RalsaViaHelper.SerializeData / DeserializeData).
    /// </summary>
    public class DownloadAndInstallData : IDownloadAndInstallData
    {
        public ApplicationItem[] Applications { get; set; }

        public SupportSiteApplicationPackageInfo[] AvailablePackages { get; set; }

        public SupportSiteApplicationPackageInfo[] InstalledPackages { get; set; }

        public InstalledApplication[] InstalledApplications { get; set; }

        public InstallationAction Action { get; set; }

        public string[] CommandLineArgs { get; set; }

        public InstallationAction[] InstallationActions { get; set; }

        /// <summary>
        /// Null means the mode was never set, which is kept apart from false.
        /// </summary>
        public bool? IsOfflineMode { get; set; }

        public string LocalReleaseFeed { get; set; }

        public string APIKey { get; set; }

        IEnumerable<IApplicationItem> IDownloadAndInstallData.Applications => Applications;

        IEnumerable<ISupportSiteApplicationPackageInfo> IDownloadAndInstallData.AvailablePackages => AvailablePackages;

        IEnumerable<ISupportSiteApplicationPackageInfo> IDownloadAndInstallData.InstalledPackages => InstalledPackages;

        IEnumerable<IInstalledApplication> IDownloadAndInstallData.InstalledApplications => InstalledApplications;

        IEnumerable<InstallationAction> IDownloadAndInstallData.InstallationActions => InstallationActions;
    }
}
