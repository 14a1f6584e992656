/*
 * Bundles what is needed to install, repair or uninstall one queued application: its queue entry,
 * package manifest, package info, the extracted and source package paths, and its configuration.
 * The constructor sets those six values once and their setters are private, so only
 * CanceledWhenQueue can change afterwards. IsUninstall and IsRepair read the queue entry's action
 * on every call.
 */
using RalsaVia.Abstraction;

namespace RalsaVia
{
    /// <summary>
    /// An application queued for installation, with its extracted package and configuration.
    /// </summary>
    class ApplicationInstallInfo
    {
        public ApplicationInstallInfo(InstallationInstanceItem instanceItem,
                                      IApplicationPackageManifest manifest,
                                      ISupportSiteApplicationPackageInfo packageInfo,
                                      string packageFolderPath,
                                      string sourcePackagePath,
                                      ApplicationConfig config)
        {
            InstanceItem = instanceItem;
            Manifest = manifest;
            PackageInfo = packageInfo;
            PackageFolderPath = packageFolderPath;
            SourcePackagePath = sourcePackagePath;
            Config = config;
        }

        public InstallationInstanceItem InstanceItem { get; private set; }

        public IApplicationPackageManifest Manifest { get; private set; }

        public ISupportSiteApplicationPackageInfo PackageInfo { get; private set; }

        public string PackageFolderPath { get; private set; }

        public string SourcePackagePath { get; private set; }

        public ApplicationConfig Config { get; private set; }

        /// <summary>
        /// Set when the item was canceled while it was still waiting in the queue.
        /// </summary>
        public bool CanceledWhenQueue { get; set; }

        /// <summary>
        /// Throws NullReferenceException if the queue entry was passed as null; every action other
        /// than Uninstall gives false here, and likewise for Repair below.
        /// </summary>
        public bool IsUninstall => InstanceItem.Action == InstallationAction.Uninstall;

        public bool IsRepair => InstanceItem.Action == InstallationAction.Repair;
    }
}
