/*
 * Runs one installation run at a time over a set of applications. It moves each application
 * through download, package verification and extraction, and installer queueing, by reacting to
 * events raised by the three injected services. CreateInstance builds the instance and a map from
 * each application to its progress item. ContinueInstance then sets the paths and configuration,
 * marks ineligible items as skipped or failed, and starts downloads or queues uninstalls. Each
 * stage's completion handler either hands the item to the next stage or calls
 * MarkApplicationAsComplete, which shrinks the to-process list under a lock and flags the instance
 * complete once the list is empty. Every state change goes out through ItemChanged and every log
 * entry through NewMessage, each stamped with an increasing order number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using Newtonsoft.Json.Linq;

namespace RalsaVia
{
    /// <summary>
    /// Implements Obnevio installation and download serivce which provides interfaces to all Installer features to user interface.
    /// </summary>
    public class DownloadAndInstallService : IDownloadAndInstallService, IDisposable
    {
        /// <summary>
        /// These services are resolved once in the constructor, which attaches handlers to their
        /// events; Dispose(true) detaches the same handlers.
        /// </summary>
        private readonly IDownloadService downloadService;
        private readonly IApplicationPackageService packageService;
        private readonly IInstallerService installerService;
        private readonly ILoggerService _logger;

        /// <summary>
        /// Applications whose work has not yet ended. ContinueInstance removes those it resolves
        /// immediately, and MarkApplicationAsComplete removes the rest; when the list becomes
        /// empty, CheckIfAllApplicationsComplete finishes the instance.
        /// </summary>
        private List<IApplicationItem> applicationsStillToProcess = new List<IApplicationItem>();
        /// <summary>
        /// Maps each selected application to its progress item. Every service event handler looks
        /// the item up here by the event's application object, so events for applications outside
        /// the current instance find nothing and are ignored.
        /// </summary>
        private ConcurrentDictionary<IApplicationItem, InstallationInstanceItem> installationProgressControlMap = new ConcurrentDictionary<IApplicationItem, InstallationInstanceItem>();
        /// <summary>
        /// Serializes MarkApplicationAsComplete, so the remove, dispose and completion check run as
        /// one step per item even when completion events arrive on different threads.
        /// </summary>
        private readonly object completionLock = new object();
        /// <summary>
        /// Incremented atomically by OnNewMessage to give each message its Order; Initialize resets
        /// it to 0, so the first message of a new instance gets Order 1.
        /// </summary>
        private int NewLogCounter;
        /// <summary>
        /// Counterpart of NewLogCounter for OnInstallationItemChanged. It is stamped onto the item
        /// itself, so a later update of any item carries a larger Order.
        /// </summary>
        private int ItemChangedEventCounter;
        /// <summary>
        /// The single current instance: null before CreateInstance and after DeleteInstance, and
        /// replaced by each successful CreateInstance.
        /// </summary>
        private InstallationInstance installationInstance = null;
        private bool disposedValue;

        /// <summary>
        /// NewMessage is raised after the message has been appended to the instance's Messages.
        /// ItemChanged is raised with the live item object after its fields have been updated.
        /// </summary>
        public event EventHandler<InstallationInstanceNewMessageEventArgs> NewMessage;
        public event EventHandler<InstallationInstanceItemChangedEventArgs> ItemChanged;

        /// <summary>
        /// Initialize the download and installation service.
        /// </summary>
        public DownloadAndInstallService()
        {
            // The handlers stay attached for this object's whole lifetime, across instances, so
            // each handler must filter events through installationProgressControlMap.
            downloadService = DependencyInjector.GetService<IDownloadService>();
            downloadService.DownloadStarted += DownloadService_DownloadStarted;
            downloadService.DownloadProgressChanged += DownloadService_DownloadProgressChanged;
            downloadService.DownloadCompleted += DownloadService_DownloadCompleted;

            packageService = DependencyInjector.GetService<IApplicationPackageService>();
            packageService.ExtractionStarted += PackageService_ExtractionStarted;
            packageService.ExtractionProgressChanged += PackageService_ExtractionProgressChanged;
            packageService.ExtractionCompleted += PackageService_ExtractionCompleted;

            installerService = DependencyInjector.GetService<IInstallerService>();
            installerService.InstallationStarted += InstallerService_InstallationStarted;
            installerService.InstallationProgressChanged += InstallerService_InstallationProgressChanged;
            installerService.InstallationCompleted += InstallerService_InstallationCompleted;
            // The prompt events subscribed from here down are answered only by setting fields on
            // the event arguments inside the handler; none of these handlers raises anything of
            // its own.
            installerService.PromptForPrerequisites += InstallerService_PromptForPrerequisites;
            installerService.ActivationKeyAmbiguity += InstallerService_ActivationKeyAmbiguity;
            installerService.LFDSLicenseFailure += InstallerService_LFDSLicenseFailure;
            installerService.RebootRequired += InstallerService_RebootRequired;
            installerService.LicenseTypeAmbiguity += InstallerService_LicenseTypeAmbiguity;
            installerService.LicenseReview += InstallerService_LicenseReview;
            installerService.LicenseAmbiguity += InstallerService_LicenseAmbiguity;
            installerService.NewAdditionalNotes += InstallerService_NewAdditionalNotes;

            _logger = DependencyInjector.GetService<ILoggerService>();
        }

        /// <summary>
        /// Returns an identifier for the installation instance.
        /// </summary>
        /// <returns>Current installation instance; null if not exists.</returns>
        public InstallationInstance GetInstance()
        {
            // Returns the live reference, so a caller sees later status, item and message changes
            // without calling again.
            return installationInstance;
        }

        /// <summary>
        /// Creates an installation instance. Throws if the current instance has started and is incomplete.
        /// </summary>
        /// <param name="id">New instance ID.</param>
        /// <param name="installActions">Same length as selectedApplications parameter - corresponds</param>
        /// <param name="selectedApplications">Selected applications for the new instance.</param>
        public InstallationInstance CreateInstance(Guid id, IEnumerable<InstallationAction> installActions, IEnumerable<IApplicationItem> selectedApplications)
        {
            // The instance is created but not started; nothing is downloaded until
            // ContinueInstance is called with the same id. Initialize throws
            // InvalidOperationException while an earlier instance is started and incomplete.
            Initialize(selectedApplications, id, installActions);
            return installationInstance;
        }

        /// <summary>
        /// Cancel an existing installation instance that is currently running.
        /// </summary>
        /// <param name="id">Identifier of the installation instance to cancel.</param>
        /// <param name="items">Array of items to cancel, all applications are cancelled if this parameter is null.</param>
        public void CancelInstance(Guid id, List<Guid> items = null)
        {
            // A mismatched or absent instance is ignored silently rather than reported.
            if (installationInstance is null || installationInstance.Id != id)
                return;

            // A null list cancels every item that has not reached a terminal status.
            if (items is null)
            {
                foreach (var item in installationInstance.Items)
                {
                    // Terminal items are skipped. Their token sources may already have been
                    // disposed by MarkApplicationAsComplete, and Cancel on a disposed source
                    // throws ObjectDisposedException.
                    if (item.IsStatusTerminal()) continue;

                    // The two checks make repeated cancellation a no-op: a second call neither
                    // cancels again nor raises another ItemChanged. The status itself is not
                    // changed here; Canceled is set only by the completion handlers further down.
                    if (!item.CancellationTokenSource.IsCancellationRequested && !item.IsCanceling)
                    {
                        item.CancellationTokenSource.Cancel();
                        item.IsCanceling = true;
                        // Besides the token, the installer service is told by item id, which
                        // reaches items already handed to it by QueueApplicationForInstallation.
                        installerService.CancelToProcessApplication(item.Id);
                        OnInstallationItemChanged(item);
                    }
                }
            }
            else
            {
                foreach (var itemId in items)
                {
                    // Ids that match no item are skipped, as are items already in a terminal
                    // status.
                    var itemProgress = installationInstance.Items.FirstOrDefault(x => x.Id == itemId);
                    if (itemProgress is null || itemProgress.IsStatusTerminal()) continue;

                    if (!itemProgress.CancellationTokenSource.IsCancellationRequested && !itemProgress.IsCanceling)
                    {
                        // Signal cancellation to the downloading and installation operation.
                        itemProgress.CancellationTokenSource.Cancel();
                        itemProgress.IsCanceling = true;
                        installerService.CancelToProcessApplication(itemProgress.Id);
                        OnInstallationItemChanged(itemProgress);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes an existing instance.
        /// </summary>
        /// <param name="id">Identifier of the installation instance to delete.</param>
        /// <exception cref="DeleteRunningInstallationInstanceException"> the instance is still running</exception>
        public void DeleteInstance(Guid id)
        {
            // A non-matching id, or no instance at all, leaves everything untouched without
            // throwing.
            if (installationInstance?.Id == id)
            {
                // Deletion is allowed only for an instance that never started or has completed. In
                // between it throws DeleteRunningInstallationInstanceException, so active
                // downloads never lose their token sources or folder.
                if (installationInstance.IsComplete || !installationInstance.Started)
                {
                    foreach (var instanceItem in installationInstance.Items)
                    {
                        // Disposes every item's token source, including those already disposed by
                        // MarkApplicationAsComplete; clearing installationInstance below makes
                        // CancelInstance return before it could touch them again.
                        instanceItem.CancellationTokenSource.Dispose();
                    }

                    // TempSessionFolder is assigned only in ContinueInstance, so an instance that
                    // was never continued normally has none, and the delete is skipped.
                    var tempFolder = installationInstance?.TempSessionFolder;

                    try
                    {
                        // Deletes the session folder recursively; Install and Repair downloads are
                        // written there, while DownloadOnly output under DownloadPath is left
                        // alone.
                        if (!string.IsNullOrEmpty(tempFolder) && Directory.Exists(tempFolder))
                        {
                            Directory.Delete(tempFolder, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged, so the instance is still cleared below and a
                        // new one can be created.
                        _logger.LogError(ex, "Failed to clean up (i.e., delete) the temporary folder " + tempFolder + " because: " + ex.Message);
                        // Continue with the rest of the cleanup.
                    }
                    // After this, GetInstance returns null and Initialize has no running instance
                    // to refuse.
                    installationInstance = null;
                }
                else
                {
                    throw new DeleteRunningInstallationInstanceException(id);
                }
            }
        }

        /// <summary>
        /// Continue an existing instance that has not been started.
        /// </summary>
        /// <param name="id">Identifier of the installation instance to continue.</param>
        /// <param name="options">Download path, temporary path and per-product configuration for the instance.</param>
        public InstallationInstance ContinueInstance(Guid id, InstanceCreationOptions options)
        {
            // Each instance can be continued only once: Started is set below, so a second call
            // with the same id throws.
            if (installationInstance is null || installationInstance.Id != id || installationInstance.Started)
                throw new InvalidOperationException();

            // An empty or null DownloadPath keeps the instance's existing value.
            if (!string.IsNullOrEmpty(options.DownloadPath))
            {
                installationInstance.DownloadPath = options.DownloadPath;
            }

            // The configuration is replaced as a whole, and a null one becomes an empty
            // dictionary, so the lookups in this method and in the licensing handlers never meet a
            // null dictionary after this point.
            if (options.Configuration != null)
            {
                installationInstance.Configuration = options.Configuration;
            }
            else
            {
                installationInstance.Configuration = new Dictionary<string, ApplicationConfig>();
            }        

            // For example, a TempPath of "C:\Work" and an instance id g give a session folder of
            // "C:\Work\" followed by g.ToString(); an empty TempPath uses PathConstants.TempFolder
            // as the root instead.
            var tempPath = string.IsNullOrEmpty(options.TempPath)
                ? PathConstants.TempFolder
                : options.TempPath;

            installationInstance.TempSessionFolder = Path.Combine(tempPath, installationInstance.Id.ToString());
            // Set before any download starts, so DeleteInstance and Initialize refuse to discard
            // the instance while its work is in flight.
            installationInstance.Started = true;

            // Collects applications resolved immediately (skipped or failed). They are removed
            // only after the loop, because removing from a List during foreach makes the
            // enumerator throw InvalidOperationException.
            List<IApplicationItem> removeApps = new List<IApplicationItem>();
            foreach (var app in this.applicationsStillToProcess)
            {
                if(!installationProgressControlMap.TryGetValue(app, out InstallationInstanceItem instanceItem))
                    continue;

                InstallationAction action = instanceItem.Action;
                // Install has three outcomes: skipped as not eligible, skipped because it is
                // already up to date, or failed over an invalid custom location; otherwise its
                // package download starts.
                if (action == InstallationAction.Install)
                {
                    // Not eligible only when there is neither a version to download nor a local
                    // package path; either one alone lets the item proceed.
                    if (instanceItem.Application.AvailableVersion == null && string.IsNullOrEmpty(instanceItem.Application.PackagePath))
                    {
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = string.Format(Properties.Resources.Exception_Not_Eligible_Application, instanceItem.Application.ApplicationName);
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                    else if (instanceItem.Application.InstalledVersion != null && instanceItem.Application.AvailableVersion != null && instanceItem.Application.InstalledVersion.CompareTo(instanceItem.Application.AvailableVersion) >= 0)
                    {
                        // Reached when both versions exist and the installed one compares equal or
                        // greater; for example, installed 2.1 against available 2.1 gives
                        // CompareTo 0, so the item is skipped as having no update.
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NoUpdate;
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                    else
                    {
                        // The custom install location is checked only when the product has a
                        // configuration entry. A thrown exception marks the item Failed with the
                        // exception's message and skips its download through the continue.
                        if (installationInstance.Configuration.TryGetValue(app.ProductID, out ApplicationConfig config))
                        {
                            try
                            {
                                InstallLocationUtil.ValidateAndNormalize(config.CustomInstallLocation);
                            }
                            catch (Exception ex)
                            {
                                instanceItem.Status = InstallationInstanceItemStatus.Failed;
                                instanceItem.FailureReason = ex.Message;
                                OnInstallationItemChanged(instanceItem);
                                OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionFailed, instanceItem);
                                removeApps.Add(instanceItem.Application);
                                continue;
                            }
                        }
                        
                        // Install and Repair download into the session temp folder with true as
                        // the last argument, while DownloadOnly uses DownloadPath with false.
                        // Processing continues in DownloadService_DownloadCompleted.
                        downloadService.DownloadApplicationPackages(instanceItem, installationInstance.TempSessionFolder, true);
                    }
                }
                else if (action == InstallationAction.Repair)
                {
                    // Repair needs an installed version, a product id and a cached installer. For
                    // example, product P1 at installed version 3.0 requires the file
                    // InstallMediaCache\P1\3.0.exe, built from InstalledVersion's string form plus
                    // ".exe".
                    if (instanceItem.Application.InstalledVersion != null)
                    {
                        if (string.IsNullOrEmpty(instanceItem.Application.ProductID))
                        {
                            instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                            instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NotProducts;
                            OnInstallationItemChanged(instanceItem);
                            OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                            removeApps.Add(instanceItem.Application);
                        }
                        else if (!File.Exists(Path.Combine(new string[] { PathConstants.InstallMediaCache, instanceItem.Application.ProductID, instanceItem.Application.InstalledVersion + ".exe" })))
                        {
                            instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                            instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NoPackageCache;
                            OnInstallationItemChanged(instanceItem);
                            OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                            removeApps.Add(instanceItem.Application);
                        }
                        else
                        {
                            downloadService.DownloadApplicationPackages(instanceItem, installationInstance.TempSessionFolder, true);
                        }
                    }
                    else
                    {
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NotInstalled;
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                }
                else if (action == InstallationAction.DownloadOnly)
                {
                    // DownloadOnly needs an available version and a product id; unlike Install, a
                    // local PackagePath does not make it eligible.
                    if (instanceItem.Application.AvailableVersion == null)
                    {
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = string.Format(Properties.Resources.Exception_Not_Eligible_Application, instanceItem.Application.ApplicationName);
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                    else if (string.IsNullOrEmpty(instanceItem.Application.ProductID))
                    {
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NotProducts;
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                    else
                    {
                        // Files go to the instance's DownloadPath instead of the session folder,
                        // so the folder cleanup in DeleteInstance and Dispose does not remove
                        // them.
                        var downloadPath = installationInstance.DownloadPath;
                        downloadService.DownloadApplicationPackages(instanceItem, downloadPath, false);
                    }
                }
                else if(action == InstallationAction.Uninstall)
                {
                    // Uninstall skips download and extraction and goes straight to the installer
                    // queue, with no manifest or package and empty paths. The config stays null
                    // when the product has no entry, because TryGetValue's result is ignored.
                    if (instanceItem.Application.InstalledVersion != null)
                    {
                        var productId = app.ProductID;

                        installationInstance.Configuration.TryGetValue(productId, out ApplicationConfig config);

                        installerService.QueueApplicationForInstallation(instanceItem, null, null, string.Empty, string.Empty, config);
                    }
                    else
                    {
                        instanceItem.Status = InstallationInstanceItemStatus.Skipped;
                        instanceItem.FailureReason = Properties.Resources.InstallLog_Skipped_NotInstalled;
                        OnInstallationItemChanged(instanceItem);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionSkipped, instanceItem);
                        removeApps.Add(instanceItem.Application);
                    }
                }
            }

            // Removes the applications collected in the loop now that enumeration is over.
            foreach (var app in removeApps)
            {
                applicationsStillToProcess.Remove(app);
            }

            // If every item was skipped or failed above, the list is already empty, and the
            // instance completes here before the method returns.
            CheckIfAllApplicationsComplete();

            return installationInstance;
        }

        /// <summary>
        /// Initialize the internal control map and control list from the selected application list and installation instance ID.
        /// </summary>
        /// <param name="selectedApplications">Selected products to process.</param>
        /// <param name="installActions">Installation action corresponding to each selected product.</param>
        /// <param name="id">Installation Instance ID.</param>
        private void Initialize(IEnumerable<IApplicationItem> selectedApplications, Guid id, IEnumerable<InstallationAction> installActions)
        {
            // Only a started, incomplete instance blocks a new one; one that was created but never
            // continued is simply replaced.
            if (installationInstance is not null && installationInstance.Started && !installationInstance.IsComplete)
                throw new InvalidOperationException();

            // The counters restart so the new instance's message and item orders begin at 1.
            NewLogCounter = 0;
            ItemChangedEventCounter = 0;
            applicationsStillToProcess.Clear();

            // The install logs are reset before the loop below asks the logger for each item's log
            // folder.
            _logger.ResetInstallLogs();

            installationProgressControlMap.Clear();

            installerService.Reset();

            // The instance must exist before the first OnNewMessage, which reads its Id and
            // appends to its Messages.
            installationInstance = new InstallationInstance(id);
            OnNewMessage(InstallationInstanceMessageType.InstallLog_Initializing);

            var applications = new List<IApplicationItem>();

            // Zip pairs applications with actions by position and stops at the shorter sequence;
            // for example, three applications with two actions produce only two items, and the
            // third application is dropped.
            foreach (var pair in selectedApplications.Zip(installActions, (app, action) => new {Application = app, InstallAction = action}))
            {
                var installLogFolder = _logger.GetInstallLogsFolderPath(pair.Application, pair.InstallAction);

                var instanceItem = new InstallationInstanceItem(installationInstance.Id, pair.Application, pair.InstallAction, installLogFolder, installationInstance.CreatedTime);
                installationInstance.Items.Add(instanceItem);
                // If the same application appears twice, TryAdd keeps the first item, so events
                // update only that one while Items holds both.
                installationProgressControlMap.TryAdd(pair.Application, instanceItem);
                applications.Add(pair.Application);
            }

            // Replaces the cleared list with a fresh copy of the applications in selection order,
            // duplicates included.
            this.applicationsStillToProcess = new List<IApplicationItem>(applications);
        }

        /// <summary>
        /// Check if all applications are complete in download and installation step.
        /// </summary>
        private void CheckIfAllApplicationsComplete()
        {
            // The IsComplete check makes the completion messages go out at most once per instance,
            // however many callers find the list empty.
            if (applicationsStillToProcess.Count == 0 && installationInstance is not null && !installationInstance.IsComplete)
            {
                OnNewMessage(InstallationInstanceMessageType.InstallLog_AllActionsComplete);

                // Counts every item whose action is Install, including skipped and failed ones, so
                // the manual-licensing reminder depends on what was requested, not on what
                // succeeded.
                var numDeployed = installationInstance.Items.Where(item => item.Action == InstallationAction.Install).Count();

                if (numDeployed > 0 && DependencyInjector.GetService<ILFDSConfigService>().GetLicensingMode() == LicensingMode.UseManual)
                    OnNewMessage(InstallationInstanceMessageType.InstallLog_ManualLicensingReminder);

                // Set after the messages, so listeners receive AllActionsComplete while IsComplete
                // is still false.
                installationInstance.IsComplete = true;
            }
        }

        #region Events for Licensing and Prerequisites

        /// <summary>
        /// Select the license of the configured application instance, or the first license if none is configured.
        /// </summary>
        private void InstallerService_LicenseAmbiguity(object sender, LicenseAmbiguityEventArgs e)
        {
            // The product's configuration decides the license. If LicenseAppInstanceId is set but
            // matches no offered license, SelectedLicenseNotFoundException propagates to the
            // raiser of the event.
            var productId = e.Application.ProductID;

            if (installationInstance.Configuration.TryGetValue(productId, out ApplicationConfig config) && config.LicenseAppInstanceId.HasValue)
            {
                var license = e.Licenses.Where(x => config.LicenseAppInstanceId == x.ApplicationId).FirstOrDefault();
                if (license is null)
                    throw new SelectedLicenseNotFoundException(config.LicenseAppInstanceId.Value);

                e.SelectedAppId = license.ApplicationId;
                e.CancelInstallation = false;
                return;
            }

            // With no configured choice, the first license offered wins; an empty Licenses
            // sequence makes ElementAt(0) throw ArgumentOutOfRangeException.
            e.SelectedAppId = e.Licenses.ElementAt(0).ApplicationId;
            e.CancelInstallation = false;
        }

        /// <summary>
        /// Accept the license review without user interaction.
        /// </summary>
        private void InstallerService_LicenseReview(object sender, LicenseReviewEventArgs e)
        {
            // Always continues past the license review, with no configuration check.
            e.UserDecision = LicenseReviewReaction.Continue;
        }

        /// <summary>
        /// Select the license type of the configured application, a known application name, or the first license type.
        /// </summary>
        private void InstallerService_LicenseTypeAmbiguity(object sender, LicenseTypeAmbiguityEventArgs e)
        {
            // A fallback table from product id to license-type name; names are compared after
            // ToLower on both sides, so case does not matter.
            var knownApplicationNames = new Dictionary<string, string> { { "FormsSetup", "Obnevio Forms" } };
            var productId = e.Application.ProductID;

            // A configured LicenseAppId must match some ApplicationLimitId; if none matches,
            // LFDSSelectedApplicationNotFoundException propagates to the raiser of the event.
            if (installationInstance.Configuration.TryGetValue(productId, out ApplicationConfig config) && config.LicenseAppId.HasValue)
            {
                var licenseType = e.LicenseTypes.Where(x => config.LicenseAppId == x.ApplicationLimitId).FirstOrDefault();
                if (licenseType is null)
                    throw new LFDSSelectedApplicationNotFoundException(config.LicenseAppId.Value);

                e.SelectedAppLimitId = licenseType.ApplicationLimitId;
                e.CancelInstallation = false;
                return;
            }

            // For example, product id FormsSetup with no configured id selects the license type
            // whose lowercased name equals the mapped name; if none matches, it falls through to
            // the first license type.
            if (knownApplicationNames.TryGetValue(productId, out string applicationName))
            {
                var licenseType = e.LicenseTypes.Where(x => string.Equals(x.ApplicationName.ToLower(), applicationName.ToLower())).FirstOrDefault();
                if (licenseType is not null)
                {
                    e.SelectedAppLimitId = licenseType.ApplicationLimitId;
                    e.CancelInstallation = false;
                    return;
                }
            }

            e.SelectedAppLimitId = e.LicenseTypes.ElementAt(0).ApplicationLimitId;
            e.CancelInstallation = false;
        }

        /// <summary>
        /// Record a prerequisite that requires a reboot.
        /// </summary>
        private void InstallerService_RebootRequired(object sender, RebootRequiredEventArgs e)
        {
            // Prerequisites accumulate on the item and are attached to each later message about
            // that item by OnNewMessage.
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress))
            {
                itemProgress.RebootRequiredPrereqs.Add(e.Prerequisite);
            }
        }

        /// <summary>
        /// Answer a licensing failure without user interaction.
        /// </summary>
        private void InstallerService_LFDSLicenseFailure(object sender, LFDSLicenseFailureEventArgs e)
        {
            // A licensing failure always lets installation continue unlicensed.
            e.UserDecision = LicensingFailureReaction.ContinueUnlicensed;
        }

        /// <summary>
        /// Agree to install the prerequisites without user interaction.
        /// </summary>
        private void InstallerService_PromptForPrerequisites(object sender, PromptForPrerequisitesEventArgs e)
        {
            // Prerequisites are always accepted.
            e.UserAgreedToPrerequisites = true;
        }

        /// <summary>
        /// Select the first available activation key.
        /// </summary>
        private void InstallerService_ActivationKeyAmbiguity(object sender, ActivationKeyAmbiguityEventArgs e)
        {
            // The first key offered is taken; an empty sequence makes ElementAt(0) throw
            // ArgumentOutOfRangeException.
            e.SelectedKey = e.ActivationKeys.ElementAt(0).Key;
        }

        #endregion Events for Licensing and Prerequisites

        #region Events for Package Installation

        /// <summary>
        /// Mark the product installation with corresponding result.
        /// </summary>
        private void InstallerService_InstallationCompleted(object sender, InstallationCompletedEventArgs e)
        {
            // This is the final stage for every action that reaches the installer, Uninstall
            // included: the end status is recorded first and the application is then counted as
            // complete.
            if (installationProgressControlMap.ContainsKey(e.InstanceItem.Application))
            {
                ReportInstallationEndStatus(e.Status, e.InstanceItem.Application, e.FailureReason);
                MarkApplicationAsComplete(e.InstanceItem);
            }
        }

        /// <summary>
        /// Report the installation progress on the progress bar.
        /// </summary>
        private void InstallerService_InstallationProgressChanged(object sender, InstallationProgressChangedEventArgs e)
        {
            // Progress for an item already in a terminal status is ignored, so a late progress
            // event cannot overwrite a final result shown to listeners.
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress)
                && !itemProgress.IsStatusTerminal())
            {
                itemProgress.ProgressMaximum = e.ProgressMaximum;
                itemProgress.Progress = e.Progress;
                itemProgress.ProgressMessage = e.ProgressMessage;
                // PrereqsChecked is carried only by installation progress; download and extraction
                // progress leave it untouched.
                itemProgress.PrereqsChecked = e.PrereqsChecked;
                OnInstallationItemChanged(itemProgress);
            }
        }

        /// <summary>
        /// Mark the installation of a product has started.
        /// </summary>
        private void InstallerService_InstallationStarted(object sender, InstallationEventArgs e)
        {
            // The map check makes the indexer in ReportInstallationStartStatus safe from
            // KeyNotFoundException.
            if (installationProgressControlMap.ContainsKey(e.Application))
            {
                ReportInstallationStartStatus(e.Application);
            }
        }

        #endregion Events for Package Installation

        #region Events for Package Extraction

        /// <summary>
        /// Mark the product extraction with appropriate result and queue the installation of different products.
        /// </summary>
        private void PackageService_ExtractionCompleted(object sender, ExtractionCompletedEventArgs e)
        {
            // Success queues the item with the extraction results, and the item stays in the
            // to-process list until InstallationCompleted arrives. Canceled and failed extractions
            // end the item here.
            if (installationProgressControlMap.TryGetValue(e.InstanceItem.Application, out InstallationInstanceItem itemProgress))
            {
                if (e.Status == CompletedStatus.Successful)
                {
                    var productId = e.InstanceItem.Application.ProductID;

                    // The config stays null when the product has no entry; TryGetValue's result is
                    // not needed.
                    installationInstance.Configuration.TryGetValue(productId, out ApplicationConfig config);

                    OnInstallationItemChanged(itemProgress);
                    installerService.QueueApplicationForInstallation(e.InstanceItem, e.Manifest, e.ApplicationPackage, e.PackageFolderPath, e.SourcePackagePath, config);
                }
                else if (e.Status == CompletedStatus.Canceled)
                {
                    itemProgress.Status = InstallationInstanceItemStatus.Canceled;
                    OnInstallationItemChanged(itemProgress);
                    OnNewMessage(InstallationInstanceMessageType.InstallLog_ExtractingCanceled, itemProgress);
                    MarkApplicationAsComplete(e.InstanceItem);
                }
                else
                {
                    itemProgress.Status = InstallationInstanceItemStatus.Failed;
                    // A non-empty reason replaces any earlier one; an empty one keeps whatever
                    // reason the item already had.
                    if (!string.IsNullOrEmpty(e.FailureReason))
                    {
                        itemProgress.FailureReason = e.FailureReason;
                    }
                    OnInstallationItemChanged(itemProgress);
                    OnNewMessage(InstallationInstanceMessageType.InstallLog_ExtractingFailed, itemProgress);
                    MarkApplicationAsComplete(e.InstanceItem);
                }
            }
        }

        /// <summary>
        /// Report the extraction progress on the progress bar.
        /// </summary>
        private void PackageService_ExtractionProgressChanged(object sender, ExtractionProgressEventArgs e)
        {
            // Same terminal-status guard as download and installation progress, updating only the
            // progress fields.
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress)
                && !itemProgress.IsStatusTerminal())
            {
                itemProgress.ProgressMaximum = e.ProgressMaximum;
                itemProgress.Progress = e.Progress;
                itemProgress.ProgressMessage = e.ProgressMessage;
                OnInstallationItemChanged(itemProgress);
            }
        }

        /// <summary>
        /// Mark the product extraction has started.
        /// </summary>
        private void PackageService_ExtractionStarted(object sender, ExtractionStartedEventArgs e)
        {
            // Extraction start only logs and notifies; the item's status remains as
            // DownloadService_DownloadCompleted left it.
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress))
            {
                OnNewMessage(InstallationInstanceMessageType.InstallLog_ExtractingStarted, itemProgress);
                OnInstallationItemChanged(itemProgress);
            }
        }

        #endregion Events for Package Extraction

        #region Events for Package Download

        /// <summary>
        /// Mark the product download with appropriate result and start the extraction of the downloaded package.
        /// </summary>
        private async void DownloadService_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
            // As an async void handler, everything before the await runs on the raising thread, so
            // exceptions must be handled by the catch below, since the raiser cannot observe them.
            InstallationInstanceItem progressControl;

            try
            {
                if (installationProgressControlMap.TryGetValue(e.InstanceItem.Application, out progressControl))
                {
                    // Failed is checked before Canceled, so arguments flagged both ways are
                    // reported as a failed download.
                    if (e.Failed)
                    {
                        progressControl.Status = InstallationInstanceItemStatus.Failed;
                        if (!string.IsNullOrEmpty(e.FailureReason))
                        {
                            progressControl.FailureReason = e.FailureReason;
                        }
                        OnInstallationItemChanged(progressControl);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_DownloadFailed, progressControl);
                        MarkApplicationAsComplete(e.InstanceItem);
                        return;
                    }
                    else if (e.Canceled)
                    {
                        progressControl.Status = InstallationInstanceItemStatus.Canceled;
                        OnInstallationItemChanged(progressControl);
                        OnNewMessage(InstallationInstanceMessageType.InstallLog_DownloadCanceled, progressControl);
                        MarkApplicationAsComplete(e.InstanceItem);
                        return;
                    }

                    // Only a download that neither failed nor was canceled reaches this point;
                    // what follows depends on the item's action.
                    OnNewMessage(InstallationInstanceMessageType.InstallLog_DownloadFinished, progressControl);
                    if (progressControl.Action == InstallationAction.Install || progressControl.Action == InstallationAction.Repair)
                    {
                        // Extract the downloaded package irregardless if it is installation and deactivation,
                        // because the installer package is also required to deactivate a product
                        progressControl.Status = InstallationInstanceItemStatus.ActionPreparing;
                        OnInstallationItemChanged(progressControl);
                        // Extraction runs on a thread-pool thread. If the item's token is already
                        // canceled, Task.Run never starts it and the await throws
                        // TaskCanceledException, which the catch turns into a failed download.
                        await Task.Run(() => packageService.VerifyAndExtractPackage(e.InstanceItem, e.DownloadedFilePath, progressControl.Action), e.InstanceItem.CancellationTokenSource.Token);
                    }
                    else if (progressControl.Action == InstallationAction.DownloadOnly)
                    {
                        // Mark as completed
                        progressControl.Status = InstallationInstanceItemStatus.Actioned;
                        OnInstallationItemChanged(progressControl);
                        // A DownloadOnly item ends once its file is downloaded, so it is completed
                        // here without extraction.
                        MarkApplicationAsComplete(e.InstanceItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first exception re-enters this handler with Failed set and the exception
                // message, so the item takes the normal failed path. The re-entry cannot repeat,
                // because its arguments already have Failed true.
                if (!e.Failed)
                {
                    DownloadService_DownloadCompleted(sender, new DownloadCompletedEventArgs(e.Logger, e.InstanceItem, e.DownloadedFilePath, e.Canceled, true, ex.Message));
                }
                else
                {
                    // If the failed path itself threw, the item is logged and completed directly,
                    // without setting its status, so the instance can still finish.
                    e.Logger.LogError(ex, "Download complete event failed because: " + ex.Message);
                    {
                        if (installationProgressControlMap.TryGetValue(e.InstanceItem.Application, out InstallationInstanceItem item))
                        {
                            item.FailureReason = ex.Message;
                            OnNewMessage(InstallationInstanceMessageType.InstallLog_DownloadFailed, item);
                            MarkApplicationAsComplete(e.InstanceItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Report the download progress on the progress bar.
        /// </summary>
        private void DownloadService_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // The download-only fields (sizes and speed) are copied here alongside the common
            // progress values, subject to the same terminal-status guard.
            if (installationProgressControlMap.TryGetValue(e.Application,
                                                               out InstallationInstanceItem itemProgress)
                && !itemProgress.IsStatusTerminal())
            {
                itemProgress.ProgressMaximum = e.ProgressMaximum;
                itemProgress.Progress = e.Progress;
                itemProgress.ProgressMessage = e.ProgressMessage;
                itemProgress.TotalSize = e.TotalSize;
                itemProgress.DownloadedSize = e.DownloadedSize;
                itemProgress.DownloadingSpeed = e.DownloadingSpeed;
                OnInstallationItemChanged(itemProgress);
            }
        }

        /// <summary>
        /// Mark the product download has started.
        /// </summary>
        private void DownloadService_DownloadStarted(object sender, DownloadStartedEventArgs e)
        {
            // Download start resets the progress scale to 0 of 100 before any progress event
            // supplies its own maximum.
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress))
            {
                itemProgress.Status = InstallationInstanceItemStatus.Downloading;
                itemProgress.ProgressMaximum = 100;
                itemProgress.Progress = 0;
                OnNewMessage(InstallationInstanceMessageType.InstallLog_DownloadStarted, itemProgress);
                OnInstallationItemChanged(itemProgress);
            }
        }

        #endregion Events for Package Download

        /// <summary>
        /// Mark the installation of an application as started and report it.
        /// </summary>
        private void ReportInstallationStartStatus(IApplicationItem application)
        {
            // The indexer throws KeyNotFoundException for an unmapped application; the only caller
            // checks ContainsKey first.
            var itemProgress = installationProgressControlMap[application];
            itemProgress.Progress = 0;
            itemProgress.Status = InstallationInstanceItemStatus.Actioning;
            OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionStarted, itemProgress);

            OnInstallationItemChanged(itemProgress);
        }

        /// <summary>
        /// Set the end status of an application's installation and report it.
        /// </summary>
        /// <param name="status">Installation result status.</param>
        /// <param name="application">Application whose installation ended.</param>
        /// <param name="failureReason">Failures reason of the application.</param>
        private void ReportInstallationEndStatus(CompletedStatus status, IApplicationItem application,
                                                 string failureReason)
        {
            var itemProgress = installationProgressControlMap[application];
            // Sorts notes with the most severe first: Error 100, Warning 50, Info 20, anything
            // else 1. For example, Info, Error, Warning becomes Error, Warning, Info.
            // OrderByDescending is stable, and ToList assigns a new list, so equal types keep
            // their arrival order.
            itemProgress.AdditionalNotes = itemProgress.AdditionalNotes
                .OrderByDescending(x => GetAdditionalTypeWeight(x.Type)).ToList();
            // A status other than the three handled leaves the item unchanged and sends no
            // message, though InstallationCompleted still completes it.
            if (status == CompletedStatus.Successful)
            {
                itemProgress.Status = InstallationInstanceItemStatus.Actioned;
                OnInstallationItemChanged(itemProgress);
                OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionFinished, itemProgress);
            }
            else if (status == CompletedStatus.Failed)
            {
                itemProgress.Status = InstallationInstanceItemStatus.Failed;
                if (!string.IsNullOrEmpty(failureReason))
                {
                    itemProgress.FailureReason = failureReason;
                }
                OnInstallationItemChanged(itemProgress);
                OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionFailed, itemProgress);
            }
            else if (status == CompletedStatus.Canceled)
            {
                itemProgress.Status = InstallationInstanceItemStatus.Canceled;
                if (!string.IsNullOrEmpty(failureReason))
                {
                    itemProgress.FailureReason = failureReason;
                }
                OnInstallationItemChanged(itemProgress);
                OnNewMessage(InstallationInstanceMessageType.InstallLog_ActionCanceled, itemProgress);
            }
        }

        /// <summary>
        /// Mark an application as complete in download and installation process and remove it from the current application list.
        /// </summary>
        /// <param name="instanceItem">The item whose application completes the installation.</param>
        private void MarkApplicationAsComplete(InstallationInstanceItem instanceItem)
        {
            // Completion handlers from different services can run on different threads; the lock
            // keeps the remove-and-check sequence from interleaving.
            lock (completionLock)
            {
                applicationsStillToProcess.Remove(instanceItem.Application);
                // The token source is disposed once the item ends; the terminal-status checks in
                // CancelInstance are what keep cancellation away from it afterwards.
                instanceItem.CancellationTokenSource.Dispose();
                CheckIfAllApplicationsComplete();
            }
        }

        /// <summary>
        /// Send installation messages to the associated event.
        /// </summary>
        /// <param name="log">Message to send.</param>
        /// <param name="itemProgress">A control related to the message.</param>
        private void OnNewMessage(InstallationInstanceMessageType log,
                                  InstallationInstanceItem itemProgress = null)
        {
            // With no item, Action, Application, FailureReason, AdditionalNotes and
            // RebootRequiredPrereqs are null, which marks an instance-wide message. A null
            // installationInstance would throw NullReferenceException here.
            var message = new InstallationInstanceMessage(installationInstance.Id, itemProgress?.Action)
            {
                Order = Interlocked.Increment(ref NewLogCounter),
                FailureReason = itemProgress?.FailureReason,
                AdditionalNotes = itemProgress?.AdditionalNotes,
                Application = itemProgress?.Application,
                MessageType = log,
                RebootRequiredPrereqs = itemProgress?.RebootRequiredPrereqs
            };
            // The message is appended before the event is raised, so subscribers already find it
            // in the instance's Messages.
            installationInstance.Messages.Add(message);
            if (NewMessage != null)
            {
                NewMessage.Invoke(this, new InstallationInstanceNewMessageEventArgs(message));
            }
        }

        /// <summary>
        /// Send installation progresses to the associated event.
        /// </summary>
        /// <param name="item">An control containing the installation status.</param>
        private void OnInstallationItemChanged(InstallationInstanceItem item)
        {
            // The Order stamp goes on the shared item, so every listener reads the latest value
            // through the same object.
            item.Order = Interlocked.Increment(ref ItemChangedEventCounter);
            if (ItemChanged != null)
            {
                ItemChanged.Invoke(this, new InstallationInstanceItemChangedEventArgs(item));
            }
        }

        /// <summary>
        /// Notes from the installer accumulate on the item; ReportInstallationEndStatus sorts them
        /// by severity when the installation ends.
        /// </summary>
        private void InstallerService_NewAdditionalNotes(object sender, AdditionalNotesEventArgs e)
        {
            if (installationProgressControlMap.TryGetValue(e.Application, out InstallationInstanceItem itemProgress))
            {
                // A null or empty list is ignored: the null-conditional Count yields null, and
                // null > 0 is false.
                if (e.AdditionalNotes?.Count > 0)
                {
                    itemProgress.AdditionalNotes.AddRange(e.AdditionalNotes);
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern with only managed cleanup. disposedValue makes a second call a
        /// no-op, and the current instance is kept, so GetInstance still returns it afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Clear all the references of the attached event handlers in other objects' event.
                    downloadService.DownloadStarted -= DownloadService_DownloadStarted;
                    downloadService.DownloadProgressChanged -= DownloadService_DownloadProgressChanged;
                    downloadService.DownloadCompleted -= DownloadService_DownloadCompleted;

                    packageService.ExtractionStarted -= PackageService_ExtractionStarted;
                    packageService.ExtractionProgressChanged -= PackageService_ExtractionProgressChanged;
                    packageService.ExtractionCompleted -= PackageService_ExtractionCompleted;

                    installerService.InstallationStarted -= InstallerService_InstallationStarted;
                    installerService.InstallationProgressChanged -= InstallerService_InstallationProgressChanged;
                    installerService.InstallationCompleted -= InstallerService_InstallationCompleted;
                    installerService.PromptForPrerequisites -= InstallerService_PromptForPrerequisites;
                    installerService.ActivationKeyAmbiguity -= InstallerService_ActivationKeyAmbiguity;
                    installerService.LFDSLicenseFailure -= InstallerService_LFDSLicenseFailure;
                    installerService.RebootRequired -= InstallerService_RebootRequired;
                    installerService.LicenseTypeAmbiguity -= InstallerService_LicenseTypeAmbiguity;
                    installerService.LicenseReview -= InstallerService_LicenseReview;
                    installerService.LicenseAmbiguity -= InstallerService_LicenseAmbiguity;
                    installerService.NewAdditionalNotes -= InstallerService_NewAdditionalNotes;

                    // Resetting the installer service discards its state for the current run
                    // before the session folder is deleted.
                    installerService.Reset();

                    var tempFolder = installationInstance?.TempSessionFolder;

                    try
                    {
                        if (!string.IsNullOrEmpty(tempFolder) && Directory.Exists(tempFolder))
                        {
                            Directory.Delete(tempFolder, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in DeleteInstance, a failed delete is only logged, so disposal still
                        // completes and disposedValue is set.
                        _logger.LogError(ex, "Failed to clean up (i.e., delete) the temporary folder " + tempFolder + " because: " + ex.Message);
                        // Continue with the rest of the cleanup.
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Called after Dispose(true), as in the standard pattern.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Weight used to order additional notes, most severe first.
        /// </summary>
        private int GetAdditionalTypeWeight(AdditionalNoteType type)
        {
            // Weights are used only by the descending sort in ReportInstallationEndStatus; any new
            // note type falls to 1 and sorts last.
            switch (type)
            {
                case AdditionalNoteType.Error:
                    return 100;
                case AdditionalNoteType.Warning:
                    return 50;
                case AdditionalNoteType.Info:
                    return 20;
                default:
                    return 1;
            }
        }
    }
}
