using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RalsaVia.Abstraction
{
    #region Download Service

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class DownloadStartedEventArgs : EventArgs
    {
        /// <summary>
        /// The application whose download started. It is set only by the constructor.
        /// </summary>
        public IApplicationItem Application { get; private set; }

        /// <summary>
        /// Default event args.
        /// </summary>
        /// <param name="application">The application being downloaded.</param>
        public DownloadStartedEventArgs(IApplicationItem application)
        {
            this.Application = application;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Every value is fixed at construction, so each event is a snapshot of progress at that
        /// moment.
        /// </summary>
        public IApplicationItem Application { get; private set; }
        /// <summary>
        /// Read together with ProgressMaximum.
        /// </summary>
        public int Progress { get; private set; }
        public int ProgressMaximum { get; private set; }
        public string ProgressMessage { get; private set; }
        /// <summary>
        /// TotalSize, DownloadedSize and DownloadingSpeed are nullable, so a report without size
        /// data can pass null instead of a number.
        /// </summary>
        public long? TotalSize { get; private set; }
        public long? DownloadedSize { get; private set; }
        public long? DownloadingSpeed { get; private set; }

        /// <summary>
        /// Event args constructor for <see cref="IDownloadManager.ProgressChanged"/> event
        /// </summary>
        /// <param name="application">The application whose progress has changed.</param>
        /// <param name="progress">The current progress when the download event occurred.</param>
        /// <param name="progressMaximum">The maximum possible progress value.</param>
        /// <param name="progressMessage">The progress message.</param>
        /// <param name="totalSize">Total size the event.</param>
        /// <param name="downloadedSize">Downloaded size the event.</param>
        /// <param name="downloadingSpeed">Downloading speed the event.</param>
        public DownloadProgressEventArgs(IApplicationItem application, int progress, int progressMaximum, string progressMessage, long? totalSize, long? downloadedSize, long? downloadingSpeed)
        {
            this.Application = application;
            this.Progress = progress;
            this.ProgressMaximum = progressMaximum;
            this.ProgressMessage = progressMessage;
            this.TotalSize = totalSize;
            this.DownloadedSize = downloadedSize;
            this.DownloadingSpeed = downloadingSpeed;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class DownloadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The logger travels with the event so that the handler can write to the same log as the
        /// download.
        /// </summary>
        public ILoggerService Logger { get; private set; }
        /// <summary>
        /// The instance item, rather than just the application, so the handler can update its
        /// status and token.
        /// </summary>
        public InstallationInstanceItem InstanceItem { get; private set; }
        /// <summary>
        /// Per the constructor docs, this path is set even when the download failed: it is where
        /// the file was meant to go.
        /// </summary>
        public string DownloadedFilePath { get; private set; }
        /// <summary>
        /// Canceled and Failed are separate flags, and both default to false. A caller that passes
        /// neither reports a successful completion.
        /// </summary>
        public bool Canceled { get; private set; }
        public bool Failed { get; private set; }
        /// <summary>
        /// Defaults to an empty string rather than null when no reason is given.
        /// </summary>
        public string FailureReason { get; private set; }

        /// <summary>
        /// Event args constructor for <see cref="IDownloadManager.PackageDownloaded"/> event
        /// </summary>
        /// <param name="logger">The logger for the download.</param>
        /// <param name="instanceItem">The instance item being downloaded.</param>
        /// <param name="downloadedFilePath">Path to the downloaded file. (or where the download tried to create a file)</param>
        /// <param name="canceled">Whether or not the download was canceled.</param>
        /// <param name="failed">Whether or not the download failed.</param>
        /// <param name="failureReason">The reason for a download failure if applicable.</param>
        public DownloadCompletedEventArgs(ILoggerService logger, InstallationInstanceItem instanceItem, string downloadedFilePath, bool canceled = false, bool failed = false, string failureReason = "")
        {
            this.Logger = logger;
            this.InstanceItem = instanceItem;
            this.DownloadedFilePath = downloadedFilePath;
            this.Canceled = canceled;
            this.Failed = failed;
            this.FailureReason = failureReason;
        }
    }
    #endregion

    #region Extraction Service

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class ExtractionStartedEventArgs : EventArgs
    {
        /// <summary>
        /// The application whose extraction started. It is set only by the constructor.
        /// </summary>
        public IApplicationItem Application { get; private set; }

        /// <summary>
        /// Event args constructor for <see cref="IExtractionManager.ExtractionStarted"/> event
        /// </summary>
        /// <param name="application">The application whose progress has changed.</param>
        public ExtractionStartedEventArgs(IApplicationItem application)
        {
            this.Application = application;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class ExtractionProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Same shape as DownloadProgressEventArgs but without size or speed values. All values are
        /// fixed at construction.
        /// </summary>
        public IApplicationItem Application { get; private set; }
        public int Progress { get; private set; }
        public int ProgressMaximum { get; private set; }
        public string ProgressMessage { get; private set; }

        /// <summary>
        /// Event args constructor for <see cref="IExtractionManager.ProgressChanged"/> event
        /// </summary>
        /// <param name="application">The application whose progress has changed.</param>
        /// <param name="progress">The current progress when the extract event occurred.</param>
        /// <param name="progressMaximum">The maximum possible progress value.</param>
        /// <param name="progressMessage">The progress message.</param>
        public ExtractionProgressEventArgs(IApplicationItem application, int progress, int progressMaximum, string progressMessage)
        {
            this.Application = application;
            this.Progress = progress;
            this.ProgressMaximum = progressMaximum;
            this.ProgressMessage = progressMessage;
        }
    }

    /// <summary>
    /// Event args constructor to pass to the service's events
    /// </summary>
    public class ExtractionCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Status carries the outcome. Unlike DownloadCompletedEventArgs, there are no separate
        /// Canceled or Failed flags.
        /// </summary>
        public CompletedStatus Status { get; private set; }
        public InstallationInstanceItem InstanceItem { get; private set; }
        public IApplicationPackageManifest Manifest { get; private set; }
        public ISupportSiteApplicationPackageInfo ApplicationPackage { get; private set; }
        /// <summary>
        /// PackageFolderPath is the extracted folder, and SourcePackagePath is the package it was
        /// extracted from.
        /// </summary>
        public string PackageFolderPath { get; private set; }
        public string SourcePackagePath { get; private set; }
        /// <summary>
        /// Stored exactly as passed. There is no default here, so it may be null.
        /// </summary>
        public string FailureReason { get; private set; }

        /// <summary>
        /// Event args constructor for a completed extraction.
        /// </summary>
        /// <param name="instanceItem">The instance item that was extracted.</param>
        /// <param name="status">How the extraction completed.</param>
        /// <param name="manifest">The manifest of the extracted package.</param>
        /// <param name="applicationPackage">The package that was extracted.</param>
        /// <param name="packageFolderPath">Path to the extracted package folder.</param>
        /// <param name="sourcePackagePath">Path to the source package.</param>
        /// <param name="failureReason">The reason for a failure if applicable.</param>
        public ExtractionCompletedEventArgs(InstallationInstanceItem instanceItem, CompletedStatus status, IApplicationPackageManifest manifest, ISupportSiteApplicationPackageInfo applicationPackage, string packageFolderPath, string sourcePackagePath, string failureReason)
        {
            this.InstanceItem = instanceItem;
            this.Status = status;
            this.Manifest = manifest;
            this.ApplicationPackage = applicationPackage;
            this.PackageFolderPath = packageFolderPath;
            this.SourcePackagePath = sourcePackagePath;
            this.FailureReason = failureReason;
        }
    }
    #endregion

    #region Preamble Manager

    /// <summary>
    /// Includes information that's needed to properly find a preamble to execute.
    /// </summary>
    public class PreambleInfo
    {
        /// <summary>
        /// The path of the extracted package containing the preamble.
        /// </summary>
        public string PackageFolderPath { get; set; }
        
        /// <summary>
        /// The package that's being prepared
        /// </summary>
        public ISupportSiteApplicationPackageInfo PackageInfo { get; set; }

        /// <summary>
        /// The installed version of the application if available
        /// </summary>
        public IInstalledApplication InstalledApplication { get; set; }

        /// <summary>
        /// A collection of activation keys that was returned from <see cref="IActivationService.GetKeysAsync(IEnumerable{int}, System.Threading.CancellationToken)"/>
        /// </summary>
        public IReadOnlyCollection<ActivationKey> ActivationKeys { get; set; }

        /// <summary>
        /// Configuration or settings that have been supplied by the user for the installation.
        /// </summary>
        public ApplicationConfig Config { get; set; }

        /// <summary>
        /// Called when <see cref="IPreambleManager.HandleActivationKeyAmbiguity(PreambleInfo)"/> is called, providing facilities for the user to select a key.
        /// </summary>
        public ActivationKeyAmbiguityResolver ResolveActivationKeyAmbiguity { get; set; }

        /// <summary>
        /// Called when <see cref="IPreambleManager.HandleLFDSLicenseFailure(PreambleInfo)"/> is called, allowing user to handle insufficient license.
        /// </summary>
        public LFDSLicenseFailureHandler HandleLFDSLicenseFailure { get; set; }

        /// <summary>
        /// Called when <see cref="IPreambleManager.HandleLicenseTypeAmbiguity(PreambleInfo)"/> is called, providing facilities for the user to select a license.
        /// </summary>
        public LicenseTypeAmbiguityResolver ResolveLicenseTypeAmbiguity { get; set; }

        /// <summary>
        /// Called when <see cref="IPreambleManager.HandleLFDSLicenseReview(PreambleInfo)"/> is called, providing facilities for the user to review the license.
        /// </summary>
        public LFDSLicenseReviewHandler HandleLFDSLicenseReview { get; set; }

        /// <summary>
        /// Called when <see cref="IPreambleManager.HandleLicenseAmbiguity(PreambleInfo)"/> is called, providing facilities for the user to select a license.
        /// </summary>
        public LicenseAmbiguityResolver ResolveLicenseAmbiguity { get; set; }
    }

    /// <summary>
    /// Contains what was resulted from running a preamble package.
    /// </summary>
    public class PreambleResult
    {
        /// <summary>
        /// Leaves PreambleType and MsiParameters null.
        /// </summary>
        public PreambleResult()
        {
        }

        /// <summary>
        /// Sets only PreambleType. MsiParameters stays null.
        /// </summary>
        public PreambleResult(string preambleType)
        {
            PreambleType = preambleType;
        }

        /// <summary>
        /// MsiParameters has no setter, so this constructor is the only way to supply it. The
        /// dictionary reference is kept as given.
        /// </summary>
        public PreambleResult(IDictionary<string, string> msiParameters)
        {
            MsiParameters = msiParameters;
        }

        /// <summary>
        /// Settable after construction, unlike MsiParameters.
        /// </summary>
        public string PreambleType { get; set; }

        /// <summary>
        /// MSI parameters (name, value) to be supplied to the MSI to install
        /// </summary>
        public IDictionary<string, string> MsiParameters { get; }

        /// <summary>
        /// An MSI parameter key to be supplied to the MSI to install
        /// </summary>
        public string MsiParameterKey
        {
            // Carries a single parameter apart from the MsiParameters dictionary. Both can be set
            // on the same result.
            get;
            set;
        }

        /// <summary>
        /// The value that goes with <see cref="MsiParameterKey"/>
        /// </summary>
        public string MsiParameterValue
        {
            get;
            set;
        }

        /// <summary>
        /// Server-generated; Returned if license validation was successful, else throw an error
        /// </summary>
        public int? LFDSProductId { get; set; }

        /// <summary>
        /// License serial that passes from preamble to engine
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// An License error that prevented the installation from continuing.
        /// If null or empty, the installation will continue
        /// </summary>
        public string LicenseError { get; set; }

        /// <summary>
        /// Cancels the installation before continuing. <see cref="LicenseError"/> may also be supplied to provide a reason as to why it canceled.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// An Error that prevented the LicensedOrders preamble from uninstalling.
        /// </summary>
        public string UninstallPackageError { get; set; }
    }

    /// <summary>
    /// A collection of multiple preamble results
    /// </summary>
    public class PreambleResults : System.Collections.ObjectModel.Collection<PreambleResult> { }
    #endregion
}
