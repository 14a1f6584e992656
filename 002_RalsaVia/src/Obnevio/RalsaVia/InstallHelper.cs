/*
 * Installs, repairs or uninstalls one application package through Windows Installer, running its
 * prerequisite installers first and reporting progress as events. The constructor switches the
 * process-wide installer UI to silent mode and routes installer messages into MsiUIHandler, and
 * Dispose puts the earlier settings back. InstallPrereqsAndProduct runs its steps in this order:
 * the preamble steps that yield MSI properties and license data, each prerequisite as a separate
 * process, the product MSI itself and, for LFDS licensing, usage tracking. Progress from polled
 * prerequisite processes and from parsed MSI progress messages feeds one MsiInstallProgress
 * counter, whose value goes out through ProgressChanged. Cancel sets a flag that the preamble and
 * prerequisite steps and the message handler check.
 */
using RalsaVia.Abstraction;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WixToolset.Dtf.WindowsInstaller;

namespace RalsaVia
{
    /// <summary>
    /// The constructor changes process-wide Windows Installer UI settings and only Dispose restores
    /// them, so each instance needs disposing once its install or uninstall has finished.
    /// </summary>
    class MsiInstallHelper : IDisposable
    {
        /// <summary>
        /// Message kinds forwarded to MsiUIHandler: Progress and ActionData drive the progress
        /// value, while ActionStart and Terminate reach the handler without changing anything.
        /// </summary>
        private const InstallLogModes installLogModes = InstallLogModes.Terminate | InstallLogModes.Progress | InstallLogModes.ActionData | InstallLogModes.ActionStart;

        /// <summary>
        /// UI settings in force before the constructor ran, put back by Dispose.
        /// </summary>
        private InstallUIOptions previousUIOptions;
        private ExternalUIHandler previousUIHandler;
        /// <summary>
        /// Set by Cancel and polled by the preamble and prerequisite steps and by MsiUIHandler;
        /// nothing clears it, so a canceled instance stays canceled.
        /// </summary>
        private bool attemptCancel;
        /// <summary>
        /// False while prerequisites run and true once InstallPrereqs has returned; every progress
        /// event carries it so listeners can tell the two phases apart.
        /// </summary>
        private bool prereqsChecked;

        private readonly MsiInstallProgress progress = new MsiInstallProgress();
        private readonly ILoggerService logger;
        private readonly IApplicationItem application;
        private readonly ReadOnlyCollection<PrereqInstallTask> prereqs;
        private readonly ISupportSiteApplicationPackageInfo packageInfo;
        private readonly string packageFolderPath;
        private readonly string installLogsFolderPath;
        private readonly IApplicationPackageManifest packageManifest;
        private readonly InstallationAction action;
        private readonly ActivationKeyAmbiguityResolver resolveActivationKeyAmbiguity;
        private readonly LFDSLicenseFailureHandler handleLFDSLicenseFailure;
        private readonly LicenseTypeAmbiguityResolver resolveLicenseTypeAmbiguity;
        private readonly LFDSLicenseReviewHandler handleLFDSLicenseReview;
        private readonly LicenseAmbiguityResolver resolveLicenseAmbiguity;
        private readonly NewAdditionalNotesResolver resolveNewAddtionalNotes;
        private readonly ApplicationConfig config;

        /// <summary>
        /// Starts empty and is replaced by ProcessPreambles; InstallProduct turns it into
        /// KEY="value" pairs on the MSI command line, except for a repair.
        /// </summary>
        private IReadOnlyDictionary<string, string> msiParameters;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<RalsaVia.Abstraction.RebootRequiredEventArgs> RebootRequired;

        public MsiInstallHelper(
            ApplicationInstallInfo info, string installLogsFolderPath, ReadOnlyCollection<PrereqInstallTask> prereqs,
            ActivationKeyAmbiguityResolver resolveActivationKeyAmbiguity, LFDSLicenseFailureHandler handleLFDSLicenseFailure,
            LicenseTypeAmbiguityResolver resolveLicenseTypeAmbiguity, LFDSLicenseReviewHandler handleLFDSLicenseReview,
            LicenseAmbiguityResolver resolveLicenseAmbiguity, NewAdditionalNotesResolver resolveNewAddtionalNotes)
        {
            logger = DependencyInjector.GetService<ILoggerService>();
            // Silent with UacOnly keeps Windows Installer from showing its own dialogs apart from
            // the elevation prompt; because this is set once here, MsiUIHandler receives messages
            // for every MSI call this object makes, the uninstall included.
            previousUIOptions = Installer.SetInternalUI(InstallUIOptions.Silent | InstallUIOptions.UacOnly);
            previousUIHandler = Installer.SetExternalUI(MsiUIHandler, installLogModes);

            var options = DependencyInjector.GetService<ICommandLineOptions>();

            application = info.InstanceItem.Application;

            this.prereqs = prereqs;
            msiParameters = new Dictionary<string, string>().AsReadOnly();
            packageInfo = info.PackageInfo;
            packageFolderPath = info.PackageFolderPath;
            this.installLogsFolderPath = installLogsFolderPath;
            packageManifest = info.Manifest;
            action = info.InstanceItem.Action;
            config = info.Config;
            this.resolveActivationKeyAmbiguity = resolveActivationKeyAmbiguity;
            this.handleLFDSLicenseFailure = handleLFDSLicenseFailure;
            this.resolveLicenseTypeAmbiguity = resolveLicenseTypeAmbiguity;
            this.handleLFDSLicenseReview = handleLFDSLicenseReview;
            this.resolveLicenseAmbiguity = resolveLicenseAmbiguity;
            this.resolveNewAddtionalNotes = resolveNewAddtionalNotes;

            // A null prerequisite list becomes an empty one, so Initialize and InstallPrereqs can
            // read Count without null checks.
            if (this.prereqs == null)
            {
                this.prereqs = new List<PrereqInstallTask>().AsReadOnly();
            }
        }

        [System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        public void Dispose()
        {
            Installer.SetInternalUI(previousUIOptions);
            if (previousUIHandler != null)
            {
                Installer.SetExternalUI(previousUIHandler, InstallLogModes.None);
            }
        }

        /// <summary>
        /// Only raises the flag: a running MSI stops at its next message, when MsiUIHandler answers
        /// Cancel, and a prerequisite process that has already started is waited for.
        /// </summary>
        public void Cancel()
        {
            attemptCancel = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Preambles supply msiParameters and license fields used
        /// later, prerequisites finish before the product MSI, and prereqsChecked flips between the
        /// two. After an early cancel, preambles and prerequisites are skipped but InstallProduct
        /// still starts, and the MSI then ends as canceled when its first message reaches the
        /// handler.
        /// </summary>
        public async Task<InstallResult> InstallPrereqsAndProduct()
        {
            return await Task.Run(async () =>
            {
                Initialize();
                var result = new InstallResult();
                await ProcessPreambles(result, application.ActivationKeys);
                await InstallPrereqs(result);
                prereqsChecked = true;
                InstallProduct(result);

                // Usage is tracked only for a fresh install under LFDS licensing where a license
                // was obtained without error; tracking failures are logged inside
                // TrackLFDSInstalledProduct and do not fail the install.
                if (action == InstallationAction.Install && config?.LicensingMode == ConfigLicensingMode.LFDS && result.RequireLicense && string.IsNullOrEmpty(result.LicenseError))
                {
                    await TrackLFDSInstalledProduct(result);
                }

                return result;
            });
        }

        /// <summary>
        /// Removes the installed product that matches the application's upgrade code; null
        /// activation keys make the preamble steps run without keys.
        /// </summary>
        public async Task<InstallResult> UninstallProduct()
        {
            return await Task.Run(async () =>
            {
                Initialize();
                var result = new InstallResult();
                await ProcessPreambles(result, null);
                var installedAppUpgradeCode = application.UpgradeCode;
                IApplicationsService appService = DependencyInjector.GetService<IApplicationsService>();
                var installedApp = appService.GetInstalledApplication(installedAppUpgradeCode);
                // For products SpecialProducts recognizes, a failed lookup falls back to the
                // installed application's UpgradeCode and then to its MSIUpgradeCode.
                if (SpecialProducts.IsSpecialProduct(application.ProductID) && installedApp == null)
                {
                    installedApp = appService.GetInstalledApplication(application.InstalledApplication.UpgradeCode);
                    if (installedApp == null)
                    {
                        installedApp = appService.GetInstalledApplication(application.InstalledApplication.MSIUpgradeCode);
                    }
                }

                if (!string.IsNullOrEmpty(installLogsFolderPath))
                {
                    // set up logging
                    try
                    {
                        Directory.CreateDirectory(installLogsFolderPath);
                        // The verbose log is named after the installed product, e.g. a product
                        // name of Foo gives Foo.log in the logs folder, and it covers the
                        // installer call that follows.
                        string logFile = Path.Combine(installLogsFolderPath, installedApp.ProductName) + ".log";
                        Installer.EnableLog(
                            InstallLogModes.Verbose,
                            logFile);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Failed to set up logging for uninstalling for {application} because: {ex.Message}");
                        // A logging setup failure stops the uninstall before anything is removed.
                        throw new Exception(string.Format(Errors.Uninstall_CannotSetupLogging, application), ex);
                    }
                }

                // MSI needs to be uninstalled
                try
                {
                    // InstallState.Absent removes the product; REBOOT=ReallySuppress keeps Windows
                    // Installer from restarting the machine on its own.
                    Installer.ConfigureProduct(installedApp.ProductCode, 0, InstallState.Absent, " REBOOT=ReallySuppress");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to uninstall {application} because: {ex.Message}");
                    throw new Exception(string.Format(Errors.Uninstall_Failed, application), ex);
                }

                return result;
            });
        }

        private void Initialize()
        {
            // Recomputes the progress scale from the prerequisite count and sends a zero-progress
            // event before any work starts.
            progress.Initialize(prereqs.Count);
            OnProgressChanged(string.Empty, prereqsChecked);
        }

        /// <summary>
        /// Does nothing when canceled or when the manifest or package info is missing, leaving
        /// msiParameters empty and result untouched. Otherwise it reads the package's upgrade code
        /// to find an installed copy, runs PreambleOrchestration and copies its outcomes into
        /// msiParameters, result and warning notes.
        /// </summary>
        private async Task ProcessPreambles(InstallResult result, IReadOnlyCollection<ActivationKey> activationKeys)
        {
            if (attemptCancel)
            {
                return;
            }

            if (packageManifest != null && packageInfo != null)
            {
                try
                {
                    PreambleInfo preambleInfo = new PreambleInfo
                    {
                        PackageFolderPath = packageFolderPath,
                        PackageInfo = packageInfo,
                        ActivationKeys = activationKeys,
                        Config = config,
                        ResolveActivationKeyAmbiguity = resolveActivationKeyAmbiguity,
                        HandleLFDSLicenseFailure = handleLFDSLicenseFailure,
                        ResolveLicenseTypeAmbiguity = resolveLicenseTypeAmbiguity,
                        HandleLFDSLicenseReview = handleLFDSLicenseReview,
                        ResolveLicenseAmbiguity = resolveLicenseAmbiguity
                    };

                    // The upgrade code comes from the package's own MSI Property table; an empty
                    // value leaves InstalledApplication unset for the preambles.
                    string upgradeCode = GetUpgradeCode(Path.Combine(packageFolderPath, packageManifest.InstallerFile));
                    if (!string.IsNullOrEmpty(upgradeCode))
                    {
                        IApplicationsService appService = DependencyInjector.GetService<IApplicationsService>();
                        preambleInfo.InstalledApplication = appService.GetInstalledApplication(upgradeCode);
                    }

                    PreambleResults preambleResults = await new PreambleOrchestration(preambleInfo, packageManifest, action).DoWork();
                    // A single preamble asking to cancel cancels the whole install; the
                    // OperationCanceledException passes through the catch below without being
                    // wrapped.
                    if (preambleResults.Any(r => r.Cancel))
                    {
                        throw new OperationCanceledException();
                    }

                    // Replaces the empty default with parameters built from the preamble results
                    // together with the config's MsiParameters, when a config exists.
                    msiParameters = preambleResults.ToMsiParameters(config?.MsiParameters);

                    // Only the first GetLicense result counts; its license error, when present, is
                    // stored in result and also passed on as a warning note.
                    PreambleResult getLicense = preambleResults.FirstOrDefault(x => x.PreambleType == "GetLicense") as PreambleResult;
                    if (getLicense != null)
                    {
                        result.RequireLicense = true;
                        result.Serial = getLicense.Serial;
                        result.LFDSProductId = getLicense.LFDSProductId;
                        result.LicenseError = getLicense.LicenseError;

                        if (!string.IsNullOrEmpty(result.LicenseError) && resolveNewAddtionalNotes != null)
                        {
                            resolveNewAddtionalNotes(new List<AdditionalNote> { new AdditionalNote
                            {
                                Type = AdditionalNoteType.Warning,
                                Note = getLicense.LicenseError
                            } });
                        }
                    }

                    // Failed UninstallPackage preambles do not stop the install; their error texts
                    // are handed over together as one list of warnings.
                    IEnumerable<PreambleResult> uninstallResults = preambleResults.Where(x => x.PreambleType == "UninstallPackage" && !string.IsNullOrEmpty(x.UninstallPackageError));
                    if (uninstallResults.Count() > 0 && resolveNewAddtionalNotes != null)
                    {
                        resolveNewAddtionalNotes(uninstallResults.Select(x => new AdditionalNote
                        {
                            Type = AdditionalNoteType.Warning,
                            Note = x.UninstallPackageError
                        }).ToList());
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other failure is logged and rethrown as InvalidOperationException
                    // carrying the application and the original message.
                    logger.LogError(ex, $"Processing the preambles for {application} failed because {ex.Message}");
                    throw new InvalidOperationException(string.Format(Errors.Install_PreambleError, application, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Runs prerequisites one at a time in list order. A cancel is noticed only before a
        /// prerequisite or before a retry, and the first failure stops both the loop and the
        /// install.
        /// </summary>
        private async Task InstallPrereqs(InstallResult result)
        {
            for (int i = 0; i < prereqs.Count; i++)
            {
                if (attemptCancel)
                {
                    break;
                }

                logger.LogMessage("Installing prerequisite '" + prereqs[i].Name + "' (" + prereqs[i].Path + " " + prereqs[i].Commandline + ").");

                try
                {
                    string progressMessage = string.Format(RalsaVia.Properties.Resources.Install_Prereq_Message, prereqs[i].Name);
                    OnProgressChanged(progressMessage, prereqsChecked);

                    // A null command line becomes empty so the check below can call ToLower; the
                    // change is written back into the prerequisite task object.
                    prereqs[i].Commandline = prereqs[i].Commandline ?? "";
                    // MSI prerequisites get REBOOT=ReallySuppress appended unless it already
                    // appears in any letter case, e.g. "/qn" becomes "/qn REBOOT=ReallySuppress".
                    if (Path.GetExtension(prereqs[i].Path)?.ToLower() == ".msi" && !prereqs[i].Commandline.ToLower().Contains("reboot=reallysuppress"))
                    {
                        prereqs[i].Commandline += " REBOOT=ReallySuppress";
                    }

                    // Repeats only after exit code 1618; every other outcome breaks out or throws.
                    while (true)
                    {
                        if (attemptCancel)
                        {
                            break;
                        }
                        Process process = Process.Start(prereqs[i].Path, prereqs[i].Commandline);
                        // Polls every 100 ms and adds 1,000,000 estimated ticks per poll, so one
                        // prerequisite's share reaches 75% after 1,200 polls, about two minutes,
                        // whatever the process is really doing.
                        while (!process.WaitForExit(100))
                        {
                            IncrementPrereqInstallProgress(1000000);
                        }
                        // restart required (Linux keeps only the low 8 bits of the exit code: 3010 arrives as 194)
                        if (process.ExitCode == 3010 || (Environment.OSVersion.Platform == PlatformID.Unix && process.ExitCode == (3010 & 0xFF)))
                        {
                            // Exit code 3010 counts as success: the prerequisite is marked
                            // complete and RebootRequired informs listeners, while the install
                            // carries on without restarting.
                            logger.LogMessage("A restart is required to complete the install of prerequisite '" + prereqs[i].Name + "'.");
                            RebootRequiredEventArgs args = new RebootRequiredEventArgs(application, prereqs[i].Name);
                            OnRebootRequired(args);
                            progress.IncrementProgressForPrereq();
                            OnProgressChanged(progressMessage, prereqsChecked);
                            break;
                        }
                        else if (process.ExitCode == 1618) // install already in progress
                        {
                            logger.LogMessage("Another installation is already in progress. Waiting to retry the installation of prerequisite '" + prereqs[i].Name + "'.");
                            // Retries have no upper limit; each one waits two seconds and starts
                            // the same process again, and the estimated ticks keep accumulating
                            // across attempts.
                            await Task.Delay(2000);
                            // try again
                            continue;
                        }
                        else if (process.ExitCode != 0)
                        {
                            // Any other non-zero exit code fails; the catch below wraps it again
                            // with the prerequisite name.
                            throw new Exception(string.Format(RalsaVia.Properties.Resources.Install_Prereq_UnexpectedExitCode, prereqs[i].Name, process.ExitCode));
                        }
                        // A clean exit moves progress to the end of this prerequisite's share,
                        // e.g. from 100 to 200 after the second prerequisite.
                        progress.IncrementProgressForPrereq();
                        OnProgressChanged(progressMessage, prereqsChecked);

                        break;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Installation failed for prerequisite " + prereqs[i].Name);
                    // Every failure, a failed Process.Start included, becomes an
                    // InvalidOperationException naming the prerequisite.
                    throw new InvalidOperationException(string.Format(Errors.Install_PrereqError, prereqs[i].Name, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Runs the product MSI synchronously, so while Installer.InstallProduct blocks, progress
        /// comes only from MsiUIHandler. A repair ignores msiParameters and the custom install
        /// location.
        /// </summary>
        private void InstallProduct(InstallResult result)
        {
            if (!string.IsNullOrEmpty(installLogsFolderPath))
            {
                // set up logging
                try
                {
                    Directory.CreateDirectory(installLogsFolderPath);
                    // The log takes the installer file name plus .log, e.g. Setup.msi gives
                    // Setup.msi.log.
                    Installer.EnableLog(InstallLogModes.Verbose, Path.Combine(installLogsFolderPath, Path.GetFileName(packageManifest.InstallerFile)) + ".log");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to set up logging for installing {application} because: {ex.Message}");
                    throw new Exception(string.Format(Errors.Install_CannotSetupLogging, application), ex);
                }
            }

            // Appended to every product command line so that Windows Installer does not restart
            // the machine itself.
            string prop = " REBOOT=ReallySuppress";
            string installerPath = Path.Combine(packageFolderPath, packageManifest.InstallerFile);
            if (action == InstallationAction.Repair)
            {
                try
                {
                    // REINSTALL=ALL reinstalls every installed feature; REINSTALLMODE=vomus
                    // recaches the package, replaces missing or older files, rewrites machine and
                    // user registry data and reinstalls shortcuts.
                    InstallProductWithRetry(installerPath, "REINSTALL=ALL REINSTALLMODE=vomus" + prop);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to repair the installation for {application} because: {ex.Message}");
                    throw new Exception(string.Format(Errors.Install_RepairFailed, application), ex);
                }
            }
            else
            {
                string args = "";
                if (msiParameters != null)
                {
                    // Each parameter becomes KEY="value" and the pairs are joined by spaces, e.g.
                    // INSTALLDIR=C:\App and FOO=1 give INSTALLDIR="C:\App" FOO="1"; with no
                    // parameters only the reboot property is passed.
                    List<string> msiParamList = new List<string>();
                    foreach (var key in msiParameters.Keys)
                    {
                        msiParamList.Add(key + "=\"" + msiParameters[key] + "\"");
                    }
                    args = string.Join(" ", msiParamList);
                }

                // A custom install location becomes an MSI argument here only for packages with
                // PackageTypeVersion below 2; the generated text is appended to args as returned,
                // and any warnings go out as notes.
                if (config?.CustomInstallLocation != null && packageManifest.PackageTypeVersion < 2)
                {
                    CustomInstallDirectoryInfo customInstallDirectory = new CustomInstallDirectoryInfo
                    {
                        ProductID = application.ProductID,
                        ProductVersion = application.AvailableVersion,
                        CustomInstallLocation = config.CustomInstallLocation,
                        IsUpgrade = application.InstalledVersion != null,
                        FromLFSetup = false
                    };
                    args += InstallLocationUtil.GenerateCustomInstallLocationParameter(customInstallDirectory, out var warningMessages);
                    if (warningMessages.Count > 0 && resolveNewAddtionalNotes != null)
                    {
                        resolveNewAddtionalNotes(warningMessages.Select(message => new AdditionalNote
                        {
                            Type = AdditionalNoteType.Warning,
                            Note = message
                        }).ToList());
                    }
                }

                // install the MSI itself
                try
                {
                    InstallProductWithRetry(installerPath, args + prop);
                }
                catch (InstallCanceledException ex)
                {
                    // Reached when the MSI is canceled, which includes MsiUIHandler answering
                    // Cancel after Cancel was called; callers then see OperationCanceledException,
                    // just as for a preamble cancel.
                    logger.LogError(ex, $"User canceled the installation for {application} from within the MSI or declined a UAC request for the MSI.");
                    throw new OperationCanceledException(string.Format(Errors.Install_MSICanceled, application), ex);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to install {application} because: {ex.Message}");
                    // For installer errors, the details of the error record are logged before the
                    // exception is rethrown.
                    var record = (ex as InstallerException)?.GetErrorRecord();
                    if (record != null)
                    {
                        logger.LogMessage("Details: " + record.ToString());
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Blocks until Windows Installer takes the call. Error 1618 is retried every two seconds
        /// with no limit on the calling thread, other InstallerExceptions propagate, and success
        /// leaves the loop.
        /// </summary>
        private void InstallProductWithRetry(string installerPath, string arguments)
        {
            do
            {
                try
                {
                    Installer.InstallProduct(installerPath, arguments);
                }
                catch (InstallerException ex)
                {
                    if (ex.ErrorCode == 1618)
                    {
                        System.Threading.Thread.Sleep(2000);
                        // try again
                        continue;
                    }
                    throw;
                }
                // Reached only after a successful call; the continue above skips it and loops
                // again because the condition is always true.
                break;
            }
            while (true);
        }

        /// <summary>
        /// Does not throw: a failed connection or setup is logged, a server that reports it is not
        /// connected is skipped silently, and tracking is tried up to five times, stopping at the
        /// first success.
        /// </summary>
        private async Task TrackLFDSInstalledProduct(InstallResult result) {
            // log installed product to LFDS
            try
            {
                using (ILFDSService lfdsService = new LFDSService(config.LicenseServer, config.LicenseDatabase, config.UseSSL))
                {
                    if (await lfdsService.IsConnected())
                    {
                        // Retry for maximum of 5 times, in case of failure
                        int maxRetryAttempts = 5;

                        for (int attemptCount = 0; attemptCount < maxRetryAttempts; attemptCount++)
                        {
                            try
                            {
                                lfdsService.TrackInstalledProductData(application, result.LFDSProductId, result.Serial);

                                // Exit the loop, if the product was tracked successfully
                                return;
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "Failed to record the usage tracking message of LFDS activation.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to connect to the LFDS server. Product installation tracking could not be completed.");
            }
        }

        private MessageResult MsiUIHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton)
        {
            // Answering Cancel makes Windows Installer end the running install as canceled, which
            // InstallProduct turns into OperationCanceledException.
            if (attemptCancel)
            {
                return MessageResult.Cancel;
            }

            switch (messageType)
            {
                case InstallMessage.ActionData:
                    // Each ActionData message advances by the step that the last subtype 1
                    // progress message set; until one arrives, this adds zero.
                    IncrementMainInstallProgress(progress.GetTicksPerAction());
                    break;

                case InstallMessage.Progress:
                    if (!string.IsNullOrEmpty(message))
                    {
                        // Progress text looks like "1: 2 2: 25 3: 0 4: 0"; splitting on ": " and
                        // spaces gives ["1","2","2","25","3","0","4","0"], so index 1 is the
                        // subtype, index 3 is field 2 and index 5 is field 3.
                        string[] splitMessage = message.Split(new[] { ": ", " " }, StringSplitOptions.RemoveEmptyEntries);
                        switch (splitMessage[1])
                        {
                            case "0":
                                long totalTicks = long.Parse(splitMessage[3]);
                                // Subtype 0 starts a phase, and field 2 is its total tick count,
                                // e.g. "1: 0 2: 1500" adds 1,500 to the running total.
                                progress.ProcessResetForMainInstall(totalTicks);
                                break;

                            case "1":
                                // Subtype 1 with field 3 equal to 1 sets the tick step used by
                                // later ActionData messages; other values leave the step
                                // unchanged.
                                if (splitMessage[5] == "1")
                                {
                                    long ticks = long.Parse(splitMessage[3]);
                                    progress.SetTicksPerAction(ticks);
                                }
                                break;

                            case "2":
                                // Subtype 2 reports ticks done since the last report; zero or
                                // negative values are ignored.
                                long ticksAdvance = long.Parse(splitMessage[3]);
                                if (ticksAdvance > 0)
                                {
                                    IncrementMainInstallProgress(ticksAdvance);
                                }
                                break;
                        }
                    }
                    break;

                case InstallMessage.ActionStart:
                    break;
            }

            // None leaves every message otherwise unhandled, letting the install continue.
            return MessageResult.None;
        }

        private void IncrementMainInstallProgress(long ticks)
        {
            // Raises ProgressChanged only when the whole-number progress value changes, not on
            // every tick report.
            if (progress.IncrementProgressForMainInstall(ticks))
            {
                OnProgressChanged(string.Empty, prereqsChecked);
            }
        }

        private void IncrementPrereqInstallProgress(long ticks)
        {
            if (progress.IncrementCurrentPrereqProgress(ticks))
            {
                OnProgressChanged(string.Empty, prereqsChecked);
            }
        }

        private void OnProgressChanged(string progressMessage, bool prereqsChecked)
        {
            // Values come through CurrentProgress, which is clamped to 0 through ProgressMaximum -
            // 1.
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(application,
                progress.CurrentProgress, progress.ProgressMaximum, progressMessage, prereqsChecked));
        }

        private void OnRebootRequired(RebootRequiredEventArgs args)
        {
            RebootRequired?.Invoke(this, args);
        }

        private string GetUpgradeCode(string msiFilePath)
        {
            // Opens the MSI database read-only and returns its UpgradeCode property; the using
            // block closes it before the caller looks up installed applications.
            using (var db = new Database(msiFilePath, DatabaseOpenMode.ReadOnly))
            {
                return (string)db.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'UpgradeCode'");
            }
        }

        /// <summary>
        /// Snapshot of one progress step; Progress is on the scale of ProgressMaximum, which
        /// MsiInstallProgress.Initialize sets up.
        /// </summary>
        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(IApplicationItem application,
                int progress, int progressMaximum, string progressMessage, bool prereqsChecked)
            {
                Application = application;
                Progress = progress;
                ProgressMaximum = progressMaximum;
                ProgressMessage = progressMessage;
                PrereqsChecked = prereqsChecked;
            }

            public IApplicationItem Application { get; private set; }

            public int Progress { get; private set; }

            public int ProgressMaximum { get; private set; }

            public string ProgressMessage { get; private set; }

            public bool PrereqsChecked { get; private set; }
        }

        /// <summary>
        /// Maps two sources onto one integer scale: each prerequisite owns a block of 100 points,
        /// and the main install owns a block as large as all prerequisites together. With 2
        /// prerequisites the scale is 400, 0 to 200 for prerequisites and 200 to 400 for the MSI;
        /// with none it is 0 to 100 for the MSI alone.
        /// </summary>
        private class MsiInstallProgress
        {
            private int progressMaximum = 100;
            private int mainInstallMaximum = 100;
            private int prereqProgressWeight = 100;

            /// <summary>
            /// Sum of all phase totals and ticks reached so far in the MSI, both in Windows
            /// Installer ticks.
            /// </summary>
            private long totalTicks;
            private long currentTicks;
            private long ticksPerAction;
            private int currentProgress;
            /// <summary>
            /// Progress value at the end of the last completed prerequisite; both increment methods
            /// add their fraction on top of it.
            /// </summary>
            private int preResetProgress;
            /// <summary>
            /// Estimated ticks for the running prerequisite, cleared when it completes.
            /// </summary>
            private long prereqCurrentTicks;

            /// <summary>
            /// Lower bound for the divisor: with a phase total of 100, 50 ticks move 0.005 of the
            /// main block rather than half of it.
            /// </summary>
            const long TOTAL_TICKS_MINIMAL = 10000;
            /// <summary>
            /// Estimated tick budget that maps to 75% of one prerequisite's block.
            /// </summary>
            const long TOTAL_TICKS_PER_PREREQ = 1200000000;

            public int CurrentProgress
            {
                get
                {
                    // E.g. at most 399 on a 400-point scale, even when the raw value runs past it.
                    return Math.Max(0, Math.Min(currentProgress, progressMaximum - 1));
                }
            }

            public int ProgressMaximum
            {
                get
                {
                    return progressMaximum;
                }
            }

            /// <summary>
            /// Sets progress back to zero and sets the scale: with n prerequisites the maximum is
            /// 200n and the main share 100n. preResetProgress, tick counters and totals are left as
            /// they are.
            /// </summary>
            public void Initialize(int prereqsCount)
            {
                this.currentProgress = 0;
                if (prereqsCount > 0)
                {
                    this.progressMaximum = prereqsCount * 2 * prereqProgressWeight;
                    this.mainInstallMaximum = prereqsCount * prereqProgressWeight;
                }
                else
                {
                    this.progressMaximum = 100;
                    this.mainInstallMaximum = 100;
                }
            }

            /// <summary>
            /// Returns false without moving until a subtype 0 message has set totalTicks. Otherwise
            /// ticks accumulate, capped at the total, and scale the main block on top of
            /// preResetProgress: with base 200, main share 200 and 5,000 of 20,000 ticks, progress
            /// becomes 250.
            /// </summary>
            public bool IncrementProgressForMainInstall(long ticks)
            {
                if (totalTicks == 0)
                {
                    return false;
                }
                currentTicks += ticks;
                long ticksTotal = Math.Max(totalTicks, TOTAL_TICKS_MINIMAL);
                if (currentTicks > ticksTotal)
                {
                    currentTicks = ticksTotal;
                }
                decimal progressFraction = (decimal)currentTicks / ticksTotal;
                int prevProgress = this.currentProgress;
                this.currentProgress = preResetProgress + (int)(progressFraction * mainInstallMaximum);
                return prevProgress != this.currentProgress;
            }

            /// <summary>
            /// The fraction rises linearly to 0.75 at 1,200,000,000 ticks and then by a quarter per
            /// further 1,200,000,000; e.g. 600,000,000 ticks give 0.375, or 37 points of a
            /// 100-point block. Nothing caps the fraction here; CurrentProgress bounds what callers
            /// see.
            /// </summary>
            public bool IncrementCurrentPrereqProgress(long ticks)
            {
                prereqCurrentTicks += ticks;
                decimal progressFraction;
                if (prereqCurrentTicks > TOTAL_TICKS_PER_PREREQ)
                {
                    // past 75%, progress continues at a third of the earlier rate
                    progressFraction = 0.75m + (decimal)(prereqCurrentTicks - TOTAL_TICKS_PER_PREREQ) / TOTAL_TICKS_PER_PREREQ / 4m;
                }
                else
                {
                    // slow progress towards first 75%
                    progressFraction = 3m * prereqCurrentTicks / TOTAL_TICKS_PER_PREREQ / 4m;
                }
                int prevProgress = this.currentProgress;
                this.currentProgress = preResetProgress + (int)(prereqProgressWeight * progressFraction);
                return prevProgress != this.currentProgress;
            }

            public void IncrementProgressForPrereq()
            {
                // Jumps to the end of the current prerequisite's block, makes that the new base
                // and clears its estimated ticks.
                currentProgress = preResetProgress + prereqProgressWeight;
                preResetProgress = currentProgress;
                prereqCurrentTicks = 0;
            }

            /// <summary>
            /// Counts earlier phases as done by moving currentTicks to the old total before adding
            /// the new one, so the value continues rather than restarting; e.g. totals of 1,000
            /// then 500 leave 1,000 of 1,500 ticks reached.
            /// </summary>
            public void ProcessResetForMainInstall(long totalTicks)
            {
                currentTicks = this.totalTicks;
                this.totalTicks += totalTicks;
            }

            public void SetTicksPerAction(long ticks)
            {
                ticksPerAction = ticks;
            }

            public long GetTicksPerAction()
            {
                return ticksPerAction;
            }
        }

        /// <summary>
        /// Filled by ProcessPreambles from the GetLicense preamble; it keeps its defaults when no
        /// such preamble ran, and that also skips LFDS tracking.
        /// </summary>
        public class InstallResult
        {
            public bool RequireLicense { get; set; }
            public int? LFDSProductId { get; set; }
            public string Serial { get; set; }
            public string LicenseError { get; set; }
        }
    }
}
