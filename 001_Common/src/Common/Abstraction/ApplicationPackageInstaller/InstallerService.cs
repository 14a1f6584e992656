/*
 * Contract for an installer service that takes an instance item together with its manifest,
 * package info, package folder, source package path and config. Progress is reported through
 * started, progress-changed and completed events. Further events cover prerequisite prompts,
 * activation-key, license-type and license ambiguity, license review and LFDS license failure,
 * reboots and additional notes. Reset and cancellation by instance item ID act on the queued work.
 * Two helper methods open a log folder and a download folder.
 */
using Microsoft.Win32;
using System;

namespace RalsaVia.Abstraction
{
	public interface IInstallerService
	{
		event EventHandler<InstallationEventArgs> InstallationStarted;
		event EventHandler<InstallationProgressChangedEventArgs> InstallationProgressChanged;
		event EventHandler<InstallationCompletedEventArgs> InstallationCompleted;
		event EventHandler<PromptForPrerequisitesEventArgs> PromptForPrerequisites;
		event EventHandler<ActivationKeyAmbiguityEventArgs> ActivationKeyAmbiguity;
		event EventHandler<LFDSLicenseFailureEventArgs> LFDSLicenseFailure;
		event EventHandler<RebootRequiredEventArgs> RebootRequired;
		event EventHandler<LicenseTypeAmbiguityEventArgs> LicenseTypeAmbiguity;
		event EventHandler<LicenseReviewEventArgs> LicenseReview;
		event EventHandler<LicenseAmbiguityEventArgs> LicenseAmbiguity;
		event EventHandler<AdditionalNotesEventArgs> NewAdditionalNotes;

		void QueueApplicationForInstallation(InstallationInstanceItem instanceItem, IApplicationPackageManifest manifest, ISupportSiteApplicationPackageInfo applicationPackage, string packageFolderPath, string sourcePackagePath, ApplicationConfig config);

		void Reset();

		void CancelToProcessApplication(Guid instanceItemId);

		void OpenInstallationLog(string logFolderPath);

		void OpenDownloadFolder(string path);
	}

}
