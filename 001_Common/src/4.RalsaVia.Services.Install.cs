using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
    #region Local Packages

    /// <summary>
    /// Plain data holder, and every property may be null. ProductId is a string here, while
    /// LicenseBlock.ProductId is an int.
    /// </summary>
    public class LocalPackageInfo
    {
        /// <summary>
        /// The product ID from the package.
        /// </summary>
        public string ProductId { get; set; }

        /// <summary>
        /// The version the package.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Product name.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Upgrade code.
        /// </summary>
        public string UpgradeCode { get; set; }

        /// <summary>
        /// The full path on disk to the package.
        /// </summary>
        public string FullPath { get; set; }
    }
    #endregion

    #region Install Manager Events

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class InstallationEventArgs : EventArgs
    {
        /// <summary>
        /// Base for the install-related event args. Application is fixed at construction.
        /// </summary>
        public IApplicationItem Application { get; private set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public InstallationEventArgs(IApplicationItem application)
        {
            this.Application = application;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class InstallationCompletedEventArgs
    {
        /// <summary>
        /// Does not derive from EventArgs, unlike the other event args in this file.
        /// </summary>
        public InstallationInstanceItem InstanceItem { get; private set; }

        public CompletedStatus Status { get; private set; }

        public string FailureReason { get; private set; }

        public string PackageFolderPath { get; private set; }

        /// <summary>
        /// Event args constructor
        /// </summary>
        /// <param name="instanceItem">The instance item that was installed or uninstalled.</param>
        /// <param name="status">How the install or uninstall was completed.</param>
        /// <param name="failureReason">The reason for a failure if applicable.</param>
        /// <param name="packageFolderPath">Path to the package folder.</param>
        public InstallationCompletedEventArgs(InstallationInstanceItem instanceItem, CompletedStatus status, string failureReason, string packageFolderPath)
        {
            this.InstanceItem = instanceItem;
            this.Status = status;
            this.FailureReason = failureReason;
            this.PackageFolderPath = packageFolderPath;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class InstallationProgressChangedEventArgs : InstallationEventArgs
    {
        public int Progress { get; private set; }
        public int ProgressMaximum { get; private set; }
        public string ProgressMessage { get; private set; }
        /// <summary>
        /// Reported with every progress event, so the latest event shows whether prerequisites were
        /// checked.
        /// </summary>
        public bool PrereqsChecked { get; private set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public InstallationProgressChangedEventArgs(IApplicationItem application, int progress, int progressMaximum, string progressMessage, bool prereqsChecked)
            : base(application)
        {
            this.Progress = progress;
            this.ProgressMaximum = progressMaximum;
            this.ProgressMessage = progressMessage;
            this.PrereqsChecked = prereqsChecked;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class PromptForPrerequisitesEventArgs : InstallationEventArgs
    {
        public IEnumerable<IPrereqManifest> Prereqs { get; private set; }

        public bool UserAgreedToPrerequisites { get; set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public PromptForPrerequisitesEventArgs(IApplicationItem application, IEnumerable<IPrereqManifest> prereqs)
            : base(application)
        {
            this.Prereqs = prereqs;
            // Starts declined, so a handler that does not answer leaves the prerequisites
            // rejected.
            this.UserAgreedToPrerequisites = false;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's event
    /// </summary>
    public class ActivationKeyAmbiguityEventArgs : InstallationEventArgs
    {
        public ISupportSiteApplicationPackageInfo PackageInfo { get; private set; }

        /// <summary>
        /// The candidates offered to the handler. SelectedKey must be one of these keys.
        /// </summary>
        public IReadOnlyCollection<ActivationKey> ActivationKeys { get; private set; }

        /// <summary>
        /// Set activationKey to install, must use key that's in <see cref="ActivationKeys"/>
        /// </summary>
        public string SelectedKey { get; set; }

        /// <summary>
        /// Starts false, and SelectedKey starts null, until a handler sets them.
        /// </summary>
        public bool CancelInstallation { get; set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public ActivationKeyAmbiguityEventArgs(IApplicationItem application, ISupportSiteApplicationPackageInfo packageInfo, IReadOnlyCollection<ActivationKey> activationKeys)
            : base(application)
        {
            this.PackageInfo = packageInfo;
            this.ActivationKeys = activationKeys;
        }
    }


    /// <summary>
    /// Event args constructor to pass to the service's event
    /// </summary>
    public class LFDSLicenseFailureEventArgs : InstallationEventArgs
    {
        /// <summary>
        /// Left for the handler to change. The constructor sets a cancel default.
        /// </summary>
        public LicensingFailureReaction UserDecision { set; get; }

        public ISupportSiteApplicationPackageInfo PackageInfo { get; private set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public LFDSLicenseFailureEventArgs(IApplicationItem application, ISupportSiteApplicationPackageInfo packageInfo) : base(application)
        {
            UserDecision = LicensingFailureReaction.CancelInstall;    // Defeault is to cancel
            PackageInfo = packageInfo;
        }
    }

    /// <summary>
    /// Names the one prerequisite whose installation needs a reboot.
    /// </summary>
    public class RebootRequiredEventArgs : InstallationEventArgs
    {
        public string Prerequisite { get; set; }

        public RebootRequiredEventArgs(IApplicationItem application, string prerequisite) : base(application)
        {
            Prerequisite = prerequisite;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's event
    /// </summary>
    public class LicenseTypeAmbiguityEventArgs : InstallationEventArgs
    {
        public IReadOnlyCollection<LicenseBlock> LicenseTypes { get; private set; }

        /// <summary>
        /// Set LicensedApplication ID for LFDS to install
        /// </summary>
        public Guid? SelectedAppLimitId { get; set; }

        /// <summary>
        /// Starts false, and SelectedAppLimitId starts null, until a handler sets them.
        /// </summary>
        public bool CancelInstallation { get; set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public LicenseTypeAmbiguityEventArgs(IApplicationItem application, IReadOnlyCollection<LicenseBlock> licenseTypes)
            : base(application)
        {
            this.LicenseTypes = licenseTypes;
        }
    }

    /// <summary>
    /// Returns the decision for one license block of the package.
    /// </summary>
    public delegate LicenseReviewReaction LFDSLicenseReviewHandler(ISupportSiteApplicationPackageInfo packageInfo, LicenseBlock license);

    /// <summary>
    /// Continue is the first member, so an unset LicenseReviewReaction reads as Continue.
    /// </summary>
    public enum LicenseReviewReaction
    {
        Continue,
        ContinueWithoutLicensing,
        Cancel,
    }

    /// <summary>
    /// Event args constructor to pass to the service's event
    /// </summary>
    public class LicenseReviewEventArgs : InstallationEventArgs
    {
        public LicenseBlock License { get; set; }
        /// <summary>
        /// Not set by the constructor, so it starts at Continue unless a handler changes it.
        /// </summary>
        public LicenseReviewReaction UserDecision { get; set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public LicenseReviewEventArgs(IApplicationItem application, LicenseBlock license)
            : base(application)
        {
            License = license;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's event
    /// </summary>
    public class LicenseAmbiguityEventArgs : InstallationEventArgs
    {
        public IReadOnlyCollection<LicenseBlock> Licenses { get; private set; }

        /// <summary>
        /// Set LicensedApplication ID for LFDS to install
        /// </summary>
        public Guid? SelectedAppId { get; set; }

        /// <summary>
        /// Starts false, and SelectedAppId starts null, until a handler sets them.
        /// </summary>
        public bool CancelInstallation { get; set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public LicenseAmbiguityEventArgs(IApplicationItem application, IReadOnlyCollection<LicenseBlock> licenses)
            : base(application)
        {
            this.Licenses = licenses;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class AdditionalNotesEventArgs : InstallationEventArgs
    {
        public IReadOnlyCollection<AdditionalNote> AdditionalNotes { get; private set; }

        /// <summary>
        /// Event args constructor.
        /// </summary>
        public AdditionalNotesEventArgs(IApplicationItem application, IReadOnlyCollection<AdditionalNote> additionalNotes)
            : base(application)
        {
            this.AdditionalNotes = additionalNotes;
        }

    }

    /// <summary>
    /// Type and Note are both settable and may be left at their defaults.
    /// </summary>
    public class AdditionalNote
    {
        /// <summary>
        /// Type of the message
        /// </summary>
        public AdditionalNoteType Type { get; set; }
        
        /// <summary>
        /// Content
        /// </summary>
        public string Note { get; set; }        
    }
    #endregion
}
