/*
 * Runs install, repair and uninstall jobs one at a time and reports each stage through events.
 * QueueApplicationForInstallation puts jobs on a shared queue and starts ProcessNextApplication
 * when no job is current. That method waits for a machine-wide named mutex, dequeues into
 * applicationBeingProcessed, runs ProcessApplication on the thread pool, releases the mutex and
 * calls itself again. ProcessApplication sends uninstalls to a setup executable or to MSI removal,
 * and sends installs to a setup executable or to an MSI install with prerequisite checks.
 * Licensing prompts from the preamble and the MSI helper come back through the Resolve/Handle
 * callbacks, which raise events only for the current job's package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;
using System.Reflection;
using RalsaVia.Properties;

namespace RalsaVia
{
	/// <summary>
	/// One instance owns one queue, so jobs submitted to the same instance run in order; separate
	/// instances and separate processes are kept apart only by the global mutex.
	/// </summary>
	public class InstallerService : IInstallerService
	{
		/// <summary>
		/// Matched against Manifest.PackageType in ProcessApplication with a case-sensitive string
		/// switch; any other value fails the job with Installer_InvalidPackageType.
		/// </summary>
		private static class PackageTypes
		{
			public const string Setup = "LFSetup";

			public const string Msi = "LFMsi";
		}

		/// <summary>
		/// Matched against IPrereqManifest.CheckType; GetMissingPrereqs logs and skips any other
		/// type, so ConvertPrereqToInstallItem's ArgumentException branch is never reached from
		/// there.
		/// </summary>
		private static class PrereqTypes
		{
			public const string Registry = "Registry";

			public const string WindowsFeature = "WindowsFeature";
		}

		/// <summary>
		/// Relation names read from CheckValueRelation. An unrecognised or null relation means
		/// equality for integers and versions, and false for strings.
		/// </summary>
		private static class RegistryValueOperator
		{
			public const string EQ = "EQ";

			public const string GE = "GE";

			public const string GT = "GT";

			public const string LE = "LE";

			public const string LT = "LT";

			public const string NE = "NE";
		}

		/// <summary>
		/// Shared between callers' threads and the processing chain; enqueue and dequeue lock on
		/// the queue object itself.
		/// </summary>
		private Queue<ApplicationInstallInfo> applicationsToProcess = new Queue<ApplicationInstallInfo>();
		/// <summary>
		/// The job now running, or null when the chain is idle. Queueing uses null to decide
		/// whether to start a chain, and the license callbacks compare its PackageInfo to decide
		/// whether a prompt belongs to it.
		/// </summary>
		private ApplicationInstallInfo applicationBeingProcessed;
		private ILoggerService logger;
		/// <summary>
		/// Token handed out by AcquireInstallMutex. Dispose only sets a flag, which the thread
		/// holding the named mutex polls. That thread then releases the mutex, because a Mutex can
		/// only be released by the thread that acquired it.
		/// </summary>
		private class GlobalMutex : IDisposable
		{
			public bool ReleaseRequired { get; private set; }

			public void Dispose()
			{
				ReleaseRequired = true;
			}
		}

		/// <summary>
		/// Events are raised synchronously on whichever thread reaches them, often a thread-pool
		/// thread from ProcessNextApplication's Task.Run, so handlers that touch UI must marshal
		/// themselves.
		/// </summary>
		public event EventHandler<InstallationEventArgs> InstallationStarted;

		public event EventHandler<InstallationProgressChangedEventArgs> InstallationProgressChanged;

		public event EventHandler<InstallationCompletedEventArgs> InstallationCompleted;

		/// <summary>
		/// With no handler attached, AgreeToSystemPrereqs treats the prerequisites as accepted.
		/// </summary>
		public event EventHandler<PromptForPrerequisitesEventArgs> PromptForPrerequisites;

		/// <summary>
		/// The handler either sets SelectedKey or sets CancelInstallation; cancelling turns into an
		/// OperationCanceledException thrown into the preamble or MSI helper.
		/// </summary>
		public event EventHandler<ActivationKeyAmbiguityEventArgs> ActivationKeyAmbiguity;

		/// <summary>
		/// With no handler, or for a package other than the current one, the reaction is
		/// CancelInstall.
		/// </summary>
		public event EventHandler<LFDSLicenseFailureEventArgs> LFDSLicenseFailure;

		public event EventHandler<RebootRequiredEventArgs> RebootRequired;

		public event EventHandler<LicenseTypeAmbiguityEventArgs> LicenseTypeAmbiguity;

		/// <summary>
		/// With no handler, or for a package other than the current one, the reaction is Cancel.
		/// </summary>
		public event EventHandler<LicenseReviewEventArgs> LicenseReview;

		public event EventHandler<LicenseAmbiguityEventArgs> LicenseAmbiguity;

		public event EventHandler<AdditionalNotesEventArgs> NewAdditionalNotes;

		/// <summary>
		/// Used by WaitForEmbeddedSetupLfAsync to read a child's exit code through a handle
		/// captured before the wait.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetExitCodeProcess(IntPtr hProcess, out int lpExitCode);

		// Mono on Linux knows no Windows folder or Common Files folder (""): then Windows' environment variable for it names it.
		private static string GetFolderPath(Environment.SpecialFolder folder, string variable)
		{
			string path = Environment.GetFolderPath(folder);
			// Returns "" rather than null when both lookups fail, so callers' Path.Combine then
			// yields a path relative to the working directory, such as just "explorer.exe".
			return path != "" ? path : Environment.GetEnvironmentVariable(variable) ?? "";
		}

		public InstallerService()
		{
			// The logger is resolved once here and used by nearly every method, including the
			// catch blocks.
			logger = DependencyInjector.GetService<ILoggerService>();
		}

		/// <summary>
		/// Drops pending jobs without raising completion events and forgets the current job without
		/// stopping it. A job queued afterwards while one still runs starts a second chain, which
		/// then waits on the global mutex.
		/// </summary>
		public void Reset()
		{
			applicationsToProcess.Clear();
			applicationBeingProcessed = null;
		}

		/// <summary>
		/// Only finds jobs still in the queue; a running job is not affected. The item stays queued
		/// and is reported Canceled now. ProcessNextApplication skips it only if its cancellation
		/// token is also cancelled, and then CanceledWhenQueue suppresses a second Canceled event.
		/// </summary>
		public void CancelToProcessApplication(Guid instanceItemId)
		{
			ApplicationInstallInfo installInfo = applicationsToProcess.FirstOrDefault(x => x.InstanceItem.Id == instanceItemId);
			if (installInfo != null)
			{
				installInfo.CanceledWhenQueue = true;
				OnInstallationCompleted(installInfo.InstanceItem, CompletedStatus.Canceled, string.Empty, installInfo.PackageFolderPath);
			}
		}

		public void QueueApplicationForInstallation(InstallationInstanceItem instanceItem,
													IApplicationPackageManifest manifest,
													ISupportSiteApplicationPackageInfo applicationPackage,
													string packageFolderPath,
													string sourcePackagePath,
													ApplicationConfig config)
		{
			// An item whose token is already cancelled is never queued; it is reported Canceled at
			// once on the caller's thread.
			if (!instanceItem.CancellationTokenSource.IsCancellationRequested)
			{
				// Items of one instance are queued from the threads that extracted them: the queue and the start are guarded.
				lock (applicationsToProcess)
				{
					applicationsToProcess.Enqueue(new ApplicationInstallInfo(instanceItem, manifest, applicationPackage, packageFolderPath, sourcePackagePath, config));

					// applicationBeingProcessed stays null until the mutex is obtained, so another
					// call in that window also starts a chain. The global mutex keeps the two
					// chains from running jobs at the same time.
					if (applicationBeingProcessed == null)
					{
						ProcessNextApplication();
					}
				}
			}
			else
			{
				OnInstallationCompleted(instanceItem, CompletedStatus.Canceled, string.Empty, packageFolderPath);
			}
		}

		/// <summary>
		/// Tries three things in order: the single log file in the folder, then the folder itself,
		/// then the generic logs folder. It stops at the first success. Each attempt logs and
		/// swallows its own errors.
		/// </summary>
		public void OpenInstallationLog(string logFolderPath)
		{
			if (logFolderPath != null && Directory.Exists(logFolderPath))
			{
				if (TryToOpenApplicationLogFile(logFolderPath))
				{
					return;
				}

				if (TryToOpenApplicationLogFolder(logFolderPath))
				{
					return;
				}
			}

			if (TryToOpenGenericLogFolder())
			{
				return;
			}

			// Reached only when even the generic logs folder could not be opened. The exception
			// carries no message; the reasons are in the entries logged by the Try methods.
			throw new Exception();
		}

		/// <summary>
		/// Unlike the log-opening helpers, failures here are logged and then rethrown to the
		/// caller.
		/// </summary>
		public void OpenDownloadFolder(string path)
		{
			try
			{
				// When neither the special folder nor windir is known, the path is just
				// "explorer.exe" and File.Exists checks the working directory.
				string explorerPath = Path.Combine(GetFolderPath(Environment.SpecialFolder.Windows, "windir"), "explorer.exe");
				if (!File.Exists(explorerPath))
				{
					throw new FileNotFoundException();
				}

				string fullPath = Path.GetFullPath(path);
				if (!Directory.Exists(fullPath))
				{
					throw new DirectoryNotFoundException();
				}

				Process.Start(explorerPath, fullPath);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to open the folder {path} because: {ex.Message}");
				throw;
			}
		}

		/// <summary>
		/// Opens the file only when the folder is under the PathConstants base folder and holds
		/// exactly one top-level *.log file. With zero or several files it returns false, so the
		/// caller falls back to opening the folder.
		/// </summary>
		private bool TryToOpenApplicationLogFile(string logFolderPath)
		{
			try
			{
				// This prefix test runs on the path as given, while TryToOpenApplicationLogFolder
				// tests the normalised full path.
				if (!logFolderPath.StartsWith(PathConstants.ObnevioFolder))
				{
					return false;
				}

				var logFiles = Directory.GetFiles(logFolderPath, "*.log", SearchOption.TopDirectoryOnly);
				if (logFiles.Length == 1)
				{
					try
					{
						var filePath = Path.GetFullPath(logFiles[0]);
						if (!File.Exists(filePath))
						{
							return false;
						}

						Process.Start(filePath);
						return true;
					}
					catch (Exception ex)
					{
						logger.LogError(ex, $"Failed to open the log file {logFiles[0]} because: {ex.Message}");
					}
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to read the log files in {logFolderPath} because: {ex.Message}");
			}

			return false;
		}

		/// <summary>
		/// Missing explorer or a missing folder is thrown into the catch block and becomes false. A
		/// folder outside the base folder returns false without logging.
		/// </summary>
		private bool TryToOpenApplicationLogFolder(string logFolderPath)
		{
			try
			{
				string explorerPath = Path.Combine(GetFolderPath(Environment.SpecialFolder.Windows, "windir"), "explorer.exe");
				if (!File.Exists(explorerPath))
				{
					throw new FileNotFoundException();
				}

				string fullPath = Path.GetFullPath(logFolderPath);
				if (!Directory.Exists(fullPath))
				{
					throw new DirectoryNotFoundException();
				}
				if (!fullPath.StartsWith(PathConstants.ObnevioFolder))
				{
					return false;
				}

				Process.Start(explorerPath, fullPath);
				return true;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to open the log folder {logFolderPath} because: {ex.Message}");
			}

			return false;
		}

		/// <summary>
		/// Checks no folder existence; it returns true whenever Process.Start does not throw.
		/// </summary>
		private bool TryToOpenGenericLogFolder()
		{
			try
			{
				Process.Start(
					Path.Combine(GetFolderPath(Environment.SpecialFolder.Windows, "windir"), "explorer.exe"),
					PathConstants.LogsFolder);
				return true;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to open the logs folder because: {ex.Message}");
			}

			return false;
		}

		/// <summary>
		/// An async void method, so any exception escaping it cannot be observed by a caller; the
		/// job body is wrapped in try/catch for that reason. Each call handles at most one job and
		/// then calls itself for the next.
		/// </summary>
		private async void ProcessNextApplication()
		{
			// With an empty queue the else branch clears applicationBeingProcessed under the lock
			// and checks again, in case an item arrived in between.
			if (applicationsToProcess.Count > 0)
			{
				IDisposable mutex = null;
				// AcquireInstallMutex yields null after its 2-second wait times out, so this loop
				// retries until another process or chain gives up the mutex.
				while (mutex == null)
				{
					mutex = await AcquireInstallMutex();
				}

				lock (applicationsToProcess)
				{
					// The queue may have been emptied by Reset during the mutex wait; then nothing
					// is dequeued, the mutex is released and the chain ends.
					applicationBeingProcessed = applicationsToProcess.Count > 0
						? applicationsToProcess.Dequeue()
						: null;
				}

				if (applicationBeingProcessed != null)
				{
					// A job cancelled before it started is reported Canceled here, unless
					// CancelToProcessApplication has already reported it.
					if (!applicationBeingProcessed.InstanceItem.CancellationTokenSource.IsCancellationRequested)
					{
						try
						{
							// Task.Run keeps the installer work off the calling thread.
							// ProcessApplication reports most failures itself; only exceptions
							// escaping it are reported Failed here.
							await Task.Run(async () => await ProcessApplication(applicationBeingProcessed));
						}
						catch (Exception ex)
						{
							logger.LogError(ex, $"Failed to process {applicationBeingProcessed.InstanceItem.Application?.ApplicationName}.");
							OnInstallationCompleted(applicationBeingProcessed.InstanceItem, CompletedStatus.Failed, ex.Message, applicationBeingProcessed.PackageFolderPath);
						}
					}
					else if (!applicationBeingProcessed.CanceledWhenQueue)
					{
						OnInstallationCompleted(applicationBeingProcessed.InstanceItem, CompletedStatus.Canceled, string.Empty, applicationBeingProcessed.PackageFolderPath);
					}

					// The mutex is released before the next job is chosen, so another process
					// waiting on the same name can run between two jobs of this queue.
					mutex?.Dispose();
					ProcessNextApplication();
				}
				else
				{
					mutex?.Dispose();
				}
			}
			else
			{
				lock (applicationsToProcess)
				{
					applicationBeingProcessed = null;
					if (applicationsToProcess.Count > 0)
					{
						ProcessNextApplication();
					}
				}
			}
		}

		/// <summary>
		/// Raises InstallationStarted first, then branches on uninstall versus install or repair.
		/// Each branch reports its own completion.
		/// </summary>
		private async Task ProcessApplication(ApplicationInstallInfo applicationInstallInfo)
		{
			OnInstallationStarted(applicationInstallInfo.InstanceItem.Application);

			if (applicationInstallInfo.IsUninstall)
			{
				// Candidate setup-based product families are those whose UpgradeCode matches the
				// application's UpgradeCode, ignoring case.
				var setupProducts = ProductFamily.ReleasedSetupLfProducts.Where(
					x => string.Compare(x.UpgradeCode, applicationInstallInfo.InstanceItem.Application?.UpgradeCode, true) == 0);

				// For special products the match uses the installed application's UpgradeCode
				// instead of the one offered.
				if (SpecialProducts.IsSpecialProduct(applicationInstallInfo.InstanceItem.Application?.ProductID))
				{
					setupProducts = ProductFamily.ReleasedSetupLfProducts.Where(
					x => string.Compare(x.UpgradeCode, applicationInstallInfo.InstanceItem.Application?.InstalledApplication?.UpgradeCode, true) == 0);
				}

				var registry = DependencyInjector.GetService<IRegistryService>();
				string uninstallString = null;
				string setupProductCode = null;
				// The first family with a non-empty UninstallString under Uninstall\<Notes> wins.
				// Its installed product code is kept so the wrapper entry can be removed after a
				// successful uninstall.
				foreach (ProductFamily productFamily in setupProducts)
				{
					GetRegistryValueResult result = registry.GetRegistryValue(
						RegistryHive.LocalMachine,
						RegistryView.Default,
						@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productFamily.Notes,
						@"UninstallString");
					if (result != null && result.HasValue && result.Value != null && !string.IsNullOrEmpty(result.Value.ToString()))
					{
						var appService = DependencyInjector.GetService<IApplicationsService>();
						uninstallString = result.Value.ToString();
						setupProductCode = appService.GetInstalledApplication(productFamily.UpgradeCode)?.ProductCode;
						break;
					}
				}

				CompletedStatus uninstallStatus = CompletedStatus.Successful;
				// With no registered uninstall entry, the product is removed as a plain MSI.
				if (string.IsNullOrEmpty(uninstallString))
				{
					uninstallStatus = await RunMsiUninstall(applicationInstallInfo);
				}
				else
				{
					// Folder names looked for inside the uninstall string; the first match in list
					// order picks SetupLf.exe under Common Files (x86). Order matters for
					// substrings: a string containing "AdminHubAgent" matches that entry before
					// "AdminHub" is tried.
					var knownProductBasePaths = new List<string>
					{
						"License Manager 8",
						"Directory Server",
						"AdminHubAgent",
						"AdminHub",
						"LFForms",
						"Web Access",
						"Workflow",
						"Import Agent",
						"DistributedComputing 11.0",
						"DistributedComputing 10.2",
						"DistributedComputing 10.0",
						"DistributedComputing 9.2",
						"DistributedComputing 9.1",
						"DistributedProcessing 9.0",
						"Audit Trail",
						"Quick Fields",
						"Connector"
					};
					var isKnownSetuplfProduct = false;
					foreach (var knownProductBasePath in knownProductBasePaths)
					{
						if (uninstallString.Contains(knownProductBasePath))
						{
							isKnownSetuplfProduct = true;
							var filePath = Path.Combine(
								GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86, "CommonProgramFiles(x86)"), "Obnevio",
								knownProductBasePath, "SetupLf.exe");
							uninstallStatus = await RunLFSetupUnInstall(applicationInstallInfo, filePath);
							break;
						}
					}

					// An uninstall string naming none of the known folders falls back to removing
					// the MSI.
					if (!isKnownSetuplfProduct)
					{
						// Should not run at this scenario.
						logger.LogWarning($"Unknown SetupLf: {uninstallString}. Uninstall the MSI.");
						uninstallStatus = await RunMsiUninstall(applicationInstallInfo);
					}
				}

				// Check if the product is removed successfully to remove the Obnevio Setup product.
				if (uninstallStatus == CompletedStatus.Successful)
				{
					// Passing null as the value name makes the lookup a key-existence check. Runs
					// only after success and when a product code was found; for a code such as {X}
					// the command is "msiexec.exe /x {X} /qn", and its exit code is not examined.
					var setupProductCheckResult = setupProductCode == null ? null : registry.GetRegistryValue(RegistryHive.LocalMachine, RegistryView.Default,
						@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + setupProductCode, null);
					if (setupProductCheckResult != null && setupProductCheckResult.DoesKeyExist)
					{
						await AsyncProcess.RunProcessAsync("msiexec.exe", "/x " + setupProductCode + " /qn", null, null);
					}
				}
			}
			else
			{
				// Setup packages cannot be repaired unattended. Config.Unattended decides when
				// present; otherwise the manifest's LaunchUnattended does.
				if (applicationInstallInfo.IsRepair &&
				    (applicationInstallInfo.Config?.Unattended ?? applicationInstallInfo.Manifest.LaunchUnattended) &&
				    applicationInstallInfo.Manifest.PackageType == PackageTypes.Setup)
				{
					logger.LogWarning("Could not repair products using setup packages in unattended mode.");
					OnInstallationCompleted(applicationInstallInfo.InstanceItem,
						CompletedStatus.Failed,
						string.Format(Errors.Unattended_Repair_Setup_NotSupported, applicationInstallInfo.InstanceItem.Application.ApplicationName),
						applicationInstallInfo.PackageFolderPath);
					return;
				}

				switch (applicationInstallInfo.Manifest.PackageType)
				{
					case PackageTypes.Setup:
						await RunLFSetupInstall(applicationInstallInfo);
						break;
					case PackageTypes.Msi:
						await RunMsiInstallWithChecks(applicationInstallInfo);
						break;
					default:
						logger.LogWarning($"Unknown package type: {applicationInstallInfo.Manifest.PackageType}");
						var errorMessage = string.Format(Errors.Installer_InvalidPackageType, applicationInstallInfo.Manifest.PackageType);
						OnInstallationCompleted(applicationInstallInfo.InstanceItem,
							CompletedStatus.Failed,
							errorMessage,
							applicationInstallInfo.PackageFolderPath);
						break;
				}
			}
		}

		/// <summary>
		/// Runs five stages in order: find missing prerequisites, check elevation, get consent,
		/// install, and report. Any failing stage reports the job and returns, so later stages
		/// never run.
		/// </summary>
		private async Task RunMsiInstallWithChecks(ApplicationInstallInfo applicationInstallInfo)
		{
			IEnumerable<PrereqInstallTask> prereqs;
			try
			{
				prereqs = DetermineMissingPrereqs(applicationInstallInfo.Manifest, applicationInstallInfo.PackageFolderPath);
			}
			catch (Exception ex)
			{
				OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Failed,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
				return;
			}

			try
			{
				CheckForElevationRequired(applicationInstallInfo, prereqs);
			}
			catch (Exception ex)
			{
				OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Failed,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
				return;
			}

			if (!AgreeToSystemPrereqs(applicationInstallInfo, prereqs))
			{
				OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Canceled,
										Errors.Installation_DeclinedPrerequisites,
										applicationInstallInfo.PackageFolderPath);
				return;
			}

			try
			{
				// Media is cached before the install and again afterwards with cleanFolder true.
				// For manifest ID X and version 1.2, a successful install leaves only
				// cache\X\1.2.exe, with any older version file deleted. Cache errors are logged
				// and do not stop the install.
				CacheInstallMedia(applicationInstallInfo);
				await RunMsiInstall(applicationInstallInfo, prereqs);
				CacheInstallMedia(applicationInstallInfo, true);
				OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Successful,
										string.Empty,
										applicationInstallInfo.PackageFolderPath);
			}
			catch (OperationCanceledException ex)
			{
				OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Canceled,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
			}
			catch (Exception ex)
			{
				// When the inner exception is an InstallerException with a non-empty error record,
				// that record becomes an Error note. Otherwise the inner message does. In both
				// cases the outer message is the failure reason.
				if (ex.InnerException != null)
				{
					var detectErrorMessage = (ex.InnerException as InstallerException)?.GetErrorRecord();
					if (detectErrorMessage != null && !string.IsNullOrEmpty(detectErrorMessage.ToString()))
					{
						List<AdditionalNote> additionalNotes = new List<AdditionalNote>
						{
							new AdditionalNote
							{
								Type = AdditionalNoteType.Error,
								Note = detectErrorMessage.ToString()
							}
						};
						ResolveNewAdditionalNotes(additionalNotes);
						OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Failed,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
					}
					else
					{
						List<AdditionalNote> additionalNotes = new List<AdditionalNote>
						{
							new AdditionalNote
							{
								Type = AdditionalNoteType.Error,
								Note = ex.InnerException.Message
							}
						};
						ResolveNewAdditionalNotes(additionalNotes);
						OnInstallationCompleted(applicationInstallInfo.InstanceItem,
											CompletedStatus.Failed,
											ex.Message,
											applicationInstallInfo.PackageFolderPath);
					}
				}
				else
				{
					OnInstallationCompleted(applicationInstallInfo.InstanceItem,
										CompletedStatus.Failed,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
				}
			}
		}

		/// <summary>
		/// Elevation is needed if the manifest or any missing prerequisite asks for it. The thrown
		/// message is caught by RunMsiInstallWithChecks and becomes the failure reason.
		/// </summary>
		private void CheckForElevationRequired(ApplicationInstallInfo applicationInstallInfo, IEnumerable<PrereqInstallTask> prereqs)
		{
			if ((applicationInstallInfo.Manifest.RequiresElevation || HasPrereqThatRequiresElevation(prereqs)) && !this.HasElevatedPermissions())
			{
				throw new InvalidOperationException(Errors.Installation_PrerequisiteRequiresElevation);
			}
		}

		/// <summary>
		/// Asks only when some prerequisite needs user permission (Windows features) and a handler
		/// is attached. The event then lists every missing prerequisite, not just those needing
		/// permission.
		/// </summary>
		private bool AgreeToSystemPrereqs(ApplicationInstallInfo applicationInstallInfo, IEnumerable<PrereqInstallTask> prereqs)
		{
			if (HasSystemPrereq(prereqs) && PromptForPrerequisites != null)
			{
				var eventArgs = new PromptForPrerequisitesEventArgs(
					applicationInstallInfo.InstanceItem.Application,
					prereqs.Select(p => p.PrereqManifest));

				this.PromptForPrerequisites(this, eventArgs);

				if (!eventArgs.UserAgreedToPrerequisites)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Any failure, including one rethrown by GetMissingPrereqs, is wrapped in an Exception
		/// whose message is formatted from the manifest name, the exception type name and its
		/// message.
		/// </summary>
		private IEnumerable<PrereqInstallTask> DetermineMissingPrereqs(
			IApplicationPackageManifest manifest,
			string packageFolderPath)
		{
			try
			{
				List<IPrereqManifest> missingPrereqs = GetMissingPrereqs(manifest);
				List<PrereqInstallTask> prereqsToInstall = new List<PrereqInstallTask>();
				foreach (IPrereqManifest prereq in missingPrereqs)
				{
					prereqsToInstall.Add(this.ConvertPrereqToInstallItem(packageFolderPath, prereq));
				}
				return prereqsToInstall;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to determine the required prerequisites. Stopping the installation from continuing.");
				throw new Exception(string.Format(Errors.Installer_DeterminePrereqsFailed, manifest.Name, ex.GetType().Name, ex.Message), ex);
			}
		}

		private bool HasSystemPrereq(IEnumerable<PrereqInstallTask> prereqs)
		{
			return prereqs.Any(prereq => prereq.NeedsUserPermission);
		}

		private bool HasPrereqThatRequiresElevation(IEnumerable<PrereqInstallTask> prereqs)
		{
			return prereqs.Any(prereq => prereq.RequiresElevation);
		}

		/// <summary>
		/// Null or empty prerequisite lists give an empty result. A check that throws is logged and
		/// rethrown, which aborts the whole determination rather than skipping that prerequisite.
		/// </summary>
		private List<IPrereqManifest> GetMissingPrereqs(IApplicationPackageManifest manifest)
		{
			List<IPrereqManifest> missingPrereqs = new List<IPrereqManifest>();

			IEnumerable<IPrereqManifest> prereqs = manifest.GetPrereqs();
			if (prereqs == null || prereqs.Count() == 0)
			{
				return missingPrereqs;
			}

			foreach (IPrereqManifest prereq in prereqs)
			{
				try
				{
					switch (prereq.CheckType)
					{
						case PrereqTypes.Registry:
							if (!this.CheckPrereqRegistry(prereq))
							{
								missingPrereqs.Add(prereq);
							}
							break;

						case PrereqTypes.WindowsFeature:
							if (!this.CheckWindowsFeature(prereq))
							{
								missingPrereqs.Add(prereq);
							}
							break;

						default:
							logger.LogMessage($"Prerequisite '{prereq.Name}' has invalid type '{prereq.CheckType}'.");
							break;
					}
				}
				catch (Exception ex)
				{
					logger.LogError(ex, $"The prerequisite '{prereq.Name}' ({prereq.CheckType}) could not be checked because: {ex.Message}");
					throw;
				}
			}

			return missingPrereqs;
		}

		/// <summary>
		/// An empty CheckKey is logged and treated as satisfied. Otherwise the default view is
		/// checked first, then the 32-bit view, and the prerequisite counts as present if either
		/// view passes.
		/// </summary>
		private bool CheckPrereqRegistry(IPrereqManifest prereq)
		{
			if (string.IsNullOrEmpty(prereq.CheckKey))
			{
				logger.LogMessage($"Prerequisite '{prereq.Name}' is malformed.");
				return true;
			}

			IRegistryService registry = DependencyInjector.GetService<IRegistryService>();

			// Resolve for 64-bit first.
			GetRegistryValueResult result = registry.GetRegistryValue(
				RegistryHive.LocalMachine,
				RegistryView.Default,
				prereq.CheckKey,
				prereq.CheckValue);

			if (CheckPrereqRegistry(prereq, result.DoesKeyExist, result.HasValue, result.Value))
			{
				return true;
			}


			// Then resolve for 32-bit.
			GetRegistryValueResult result32 = registry.GetRegistryValue(
				RegistryHive.LocalMachine,
				RegistryView.Registry32,
				prereq.CheckKey,
				prereq.CheckValue);

			return CheckPrereqRegistry(prereq, result32.DoesKeyExist, result32.HasValue, result32.Value);
		}

		/// <summary>
		/// Rules in order: with no value name, key existence decides; with no target, value
		/// existence decides; otherwise both must exist and the value is compared. A string value
		/// is tried as an integer, then as a Version, then compared as text. "10" GE "9" compares
		/// integers and gives true.
		/// </summary>
		private bool CheckPrereqRegistry(IPrereqManifest prereq, bool keyExists, bool valueExists, object value)
		{
			if (string.IsNullOrEmpty(prereq.CheckValue))
			{
				return keyExists;
			}

			if (string.IsNullOrEmpty(prereq.CheckValueTarget))
			{
				return valueExists;
			}

			if (!keyExists || !valueExists)
			{
				return false;
			}

			if (value is string)
			{
				string valueString = (string)value;
				if (int.TryParse(valueString, out int stringIntValue))
				{
					// When the value parses as an integer the target must too. For example "10"
					// against the target "4.8" returns false; it does not fall back to a version
					// comparison.
					return CheckValueRelationForInteger(stringIntValue, prereq.CheckValueTarget, prereq.CheckValueRelation);
				}

				if (Version.TryParse(valueString, out Version stringVersionValue))
				{
					return CheckValueRelationForVersion(stringVersionValue, prereq.CheckValueTarget, prereq.CheckValueRelation);
				}

				return CheckValueRelationForString(valueString, prereq.CheckValueTarget, prereq.CheckValueRelation);
			}

			if (value is int)
			{
				return CheckValueRelationForInteger((int)value, prereq.CheckValueTarget, prereq.CheckValueRelation);
			}

			// Types other than string and int, such as a QWORD read as long or binary data, stop
			// the check with an exception that GetMissingPrereqs rethrows.
			logger.LogError("Only REG_SZ and REG_DWORD are supported as registry key types for prerequisites");
			throw new ArgumentException(Resources.Installer_InvalidRegistryKeyType);
		}

		/// <summary>
		/// A target that does not parse as an integer makes the prerequisite count as missing.
		/// </summary>
		private bool CheckValueRelationForInteger(int value, string target, string relation)
		{
			if (!int.TryParse(target, out int targetInt))
			{
				return false;
			}

			switch (relation)
			{
				case RegistryValueOperator.GE:
					return value >= targetInt;

				case RegistryValueOperator.GT:
					return value > targetInt;

				case RegistryValueOperator.LE:
					return value <= targetInt;

				case RegistryValueOperator.LT:
					return value < targetInt;

				case RegistryValueOperator.NE:
					return value != targetInt;

				case RegistryValueOperator.EQ:
				default:
					return value == targetInt;
			}
		}

		/// <summary>
		/// Uses Version ordering, where missing components sort lower: "4.8" is less than "4.8.0",
		/// so GE "4.8.0" fails for a stored "4.8".
		/// </summary>
		private bool CheckValueRelationForVersion(Version value, string target, string relation)
		{
			if (!Version.TryParse(target, out Version targetVersion))
			{
				return false;
			}

			switch (relation)
			{
				case RegistryValueOperator.GE:
					return value >= targetVersion;

				case RegistryValueOperator.GT:
					return value > targetVersion;

				case RegistryValueOperator.LE:
					return value <= targetVersion;

				case RegistryValueOperator.LT:
					return value < targetVersion;

				case RegistryValueOperator.NE:
					return value != targetVersion;

				case RegistryValueOperator.EQ:
				default:
					return value == targetVersion;
			}
		}

		/// <summary>
		/// Ordinal, case-sensitive equality only. Any relation other than EQ or NE, including null,
		/// makes the prerequisite count as missing.
		/// </summary>
		private bool CheckValueRelationForString(string value, string target, string relation)
		{
			switch (relation)
			{
				case RegistryValueOperator.NE:
					return value != target;

				case RegistryValueOperator.EQ:
					return value == target;

				default:
					return false;
			}
		}

		private bool CheckWindowsFeature(IPrereqManifest prereq)
		{
			// Backslashes and single quotes are escaped so the name stays inside the WQL string
			// literal.
			string featureName = (prereq.CheckKey ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT InstallState FROM Win32_OptionalFeature WHERE Name = '{featureName}'"))
			using (ManagementObjectCollection results = searcher.Get())
			{
				// A feature unknown to WMI counts as missing.
				if (results.Count == 0)
				{
					return false;
				}

				foreach (ManagementObject feature in results)
				{
					// InstallState is a uint32 in Win32_OptionalFeature, where 1 means enabled.
					// Only the first returned row is examined.
					return (uint)feature["InstallState"] == 1;
				}
			}

			return false;
		}

		/// <summary>
		/// A registry prerequisite runs its own installer, found relative to the package folder,
		/// with the manifest's command line. A Windows feature runs the helper beside this assembly
		/// with the feature name as its argument, and is flagged as needing user permission.
		/// </summary>
		private PrereqInstallTask ConvertPrereqToInstallItem(string packageDir, IPrereqManifest prereq)
		{
			switch (prereq.CheckType)
			{
				case PrereqTypes.Registry:
					return new PrereqInstallTask
					{
						Name = prereq.Name,
						Path = Path.Combine(packageDir, prereq.Path),
						Commandline = prereq.Commandline,
						NeedsUserPermission = false,
						RequiresElevation = prereq.RequiresElevation,
						PrereqManifest = prereq
					};

				case PrereqTypes.WindowsFeature:
					// Use a helper exe to install the system packages since InstallProductEx requires elevation even though
					// the package doesn't actually need it.
					string helperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "WindowsFeatureHelper.exe");
					return new PrereqInstallTask
					{
						Name = prereq.Name,
						Path = helperPath,
						Commandline = prereq.CheckKey,
						NeedsUserPermission = true,
						RequiresElevation = prereq.RequiresElevation,
						PrereqManifest = prereq
					};

				default:
					throw new ArgumentException();
			}
		}

		/// <summary>
		/// Reports completion itself and also returns the status, so ProcessApplication can decide
		/// whether to remove the setup wrapper entry. The interactive form runs "/odll /remove";
		/// unattended runs "/remove /arp -silent".
		/// </summary>
		private async Task<CompletedStatus> RunLFSetupUnInstall(
			ApplicationInstallInfo applicationInstallInfo, string setupLfPath)
		{
			var result = CompletedStatus.Successful;
			var instanceItem = applicationInstallInfo.InstanceItem;

			try
			{
				if (applicationInstallInfo.InstanceItem.Application.RequiresElevation && !this.HasElevatedPermissions())
				{
					throw new InvalidOperationException(Errors.Uninstallation_RequiresElevation);
				}

				string parameters = "/odll /remove";

				if (applicationInstallInfo?.Config?.Unattended == true)
				{
					parameters = "/remove /arp -silent";
				}

				var processResult = await AsyncProcess.RunProcessAsync("\"" + setupLfPath + "\"", parameters, null, null);
				// Item1 is the launched process's id, used to find the Setuplf child run by
				// rundll32. When one is found, its exit code replaces the launcher's Item2.
				int? returnCode = await WaitForEmbeddedSetupLfAsync(processResult.Item1);

				int code = returnCode == null ? processResult.Item2 : returnCode.Value;
				// cancelled (Linux keeps only the low 8 bits of the exit code: -1 arrives as 255)
				if (applicationInstallInfo.InstanceItem.CancellationTokenSource.IsCancellationRequested
				    || code == -1 || (Environment.OSVersion.Platform == PlatformID.Unix && code == (-1 & 0xFF)))
				{
					OnInstallationCompleted(instanceItem,
						CompletedStatus.Canceled,
						string.Empty,
						applicationInstallInfo.PackageFolderPath);
					result = CompletedStatus.Canceled;
				}
				else if (code != 0)
				{
					logger.LogWarning($"Uninstall of {instanceItem.Application.ApplicationName} returned code {code}.");
					OnInstallationCompleted(instanceItem,
						CompletedStatus.Failed,
						string.Empty,
						applicationInstallInfo.PackageFolderPath);
					result = CompletedStatus.Failed;
				}
				else
				{
					OnInstallationCompleted(instanceItem,
						CompletedStatus.Successful,
						string.Empty,
						applicationInstallInfo.PackageFolderPath);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to uninstall {instanceItem.Application.ApplicationName}.");
				OnInstallationCompleted(instanceItem,
										CompletedStatus.Failed,
										ex.Message,
										applicationInstallInfo.PackageFolderPath);
				result = CompletedStatus.Failed;
			}

			return result;
		}

		/// <summary>
		/// Two WMI queries find rundll32 children of the parent, then their Setuplf children. The
		/// first match is waited on and its exit code returned, or 0 if the code cannot be read.
		/// null means none was found or the lookup failed, and the caller then uses the launcher's
		/// own code.
		/// </summary>
		private async Task<int?> WaitForEmbeddedSetupLfAsync(int parentProcessId)
		{
			try
			{
				return await Task.Run(() =>
				{
					ManagementObjectSearcher parentSearcher = new ManagementObjectSearcher(
						$"SELECT * FROM Win32_Process WHERE ParentProcessId = {parentProcessId} AND Name='rundll32.exe'");
					foreach (ManagementObject matchProcess in parentSearcher.Get())
					{
						int rundllProcessId = Convert.ToInt32(matchProcess["ProcessId"]);
						ManagementObjectSearcher searcher = new ManagementObjectSearcher(
							$"SELECT * FROM Win32_Process WHERE ParentProcessId = {rundllProcessId} AND Name='Setuplf.exe'");
						foreach (ManagementObject process in searcher.Get())
						{
							var targetProcessId = Convert.ToInt32(process["ProcessId"]);
							var childLfSetuplfProcess = Process.GetProcessById(targetProcessId);
							// Reading Handle before WaitForExit keeps an open handle, so
							// GetExitCodeProcess can still read the code after the process ends.
							IntPtr handle = childLfSetuplfProcess.Handle;
							childLfSetuplfProcess.WaitForExit();
							if (GetExitCodeProcess(handle, out int exitCode))
							{
								return (int?)exitCode;
							}

							return 0;
						}
					}

					this.logger.LogMessage("SetupLf.exe running by rundll32.exe could not be found.");
					return null;
				});
			}
			catch (Exception ex)
			{
				this.logger.LogError(ex, "Failed to check the status of SetupLf.exe running by rundll32.exe, ignore it.");
				return null;
			}
		}

		/// <summary>
		/// Caches the media, works out MSI properties, builds the command line, runs the setup and
		/// maps its exit code. It reports completion in every path, and re-caches with cleaning
		/// only after exit code 0.
		/// </summary>
		private async Task RunLFSetupInstall(ApplicationInstallInfo applicationInstallInfo)
		{
			InstallationInstanceItem instanceItem = applicationInstallInfo.InstanceItem;
			var manifest = applicationInstallInfo.Manifest;
			IReadOnlyDictionary<string, string> msiProps = new Dictionary<string, string>();

			try
			{
				CacheInstallMedia(applicationInstallInfo);
				// With both a manifest and package info, the preamble runs the licensing and
				// activation prompts through this class's callbacks. Without them, the config's
				// MSI parameters are used as they are; with no config, the property set stays
				// empty.
				if (applicationInstallInfo.Manifest != null && applicationInstallInfo.PackageInfo != null)
				{
					PreambleOrchestration preambleOrchestration = new PreambleOrchestration(new PreambleInfo
																	{
																		PackageFolderPath = applicationInstallInfo.PackageFolderPath,
																		PackageInfo = applicationInstallInfo.PackageInfo,
																		ActivationKeys = applicationInstallInfo.InstanceItem.Application.ActivationKeys,
																		Config = applicationInstallInfo.Config,
																		ResolveActivationKeyAmbiguity = this.ResolveActivationKeyAmbiguity,
																		HandleLFDSLicenseFailure = this.HandleLFDSLicenseFailure,
																		ResolveLicenseTypeAmbiguity = ResolveLicenseTypeAmbiguity,
																		HandleLFDSLicenseReview = HandleLicenseReview,
																		ResolveLicenseAmbiguity = ResolveLicenseAmbiguity
																	},
																	applicationInstallInfo.Manifest,
																	applicationInstallInfo.InstanceItem.Action);

					PreambleResults results = await preambleOrchestration.DoWork();

					// The preamble results are turned into the final property set, with the
					// config's MSI parameters passed in.
					msiProps = results.ToMsiParameters(applicationInstallInfo.Config?.MsiParameters);
				}
				else if (applicationInstallInfo.Config != null)
				{
					msiProps = applicationInstallInfo.Config.MsiParameters;
				}

				logger.LogMessage($"Delegating operations to '{manifest.InstallerFile}'.");
				// InstallerFile is relative to the package folder; the path is quoted when
				// launched so that spaces survive.
				string setupPath = Path.Combine(applicationInstallInfo.PackageFolderPath, manifest.InstallerFile);
				string args = BuildSetupArgs(applicationInstallInfo.InstanceItem.Application,
											manifest,
											msiProps,
											applicationInstallInfo.Config?.Unattended ?? false,
											applicationInstallInfo.Config?.CustomInstallLocation);

				var processResult = await AsyncProcess.RunProcessAsync("\"" + setupPath + "\"", args, null, null);

				// cancelled (Linux keeps only the low 8 bits of the exit code: -1 arrives as 255)
				if (applicationInstallInfo.InstanceItem.CancellationTokenSource.IsCancellationRequested
					|| processResult.Item2 == -1 || (Environment.OSVersion.Platform == PlatformID.Unix && processResult.Item2 == (-1 & 0xFF)))
				{
					OnInstallationCompleted(instanceItem,
											CompletedStatus.Canceled,
											string.Empty,
											applicationInstallInfo.PackageFolderPath);
					return;
				}

				if (processResult.Item2 != 0)
				{
					logger.LogWarning($"Install of {instanceItem.Application.ApplicationName} returned code {processResult.Item2}.");
					OnInstallationCompleted(instanceItem,
											CompletedStatus.Failed,
											string.Empty,
											applicationInstallInfo.PackageFolderPath);
					return;
				}

				CacheInstallMedia(applicationInstallInfo, true);
				OnInstallationCompleted(instanceItem,
										CompletedStatus.Successful,
										string.Empty,
										applicationInstallInfo.PackageFolderPath);
			}
			catch (OperationCanceledException oce)
			{
				OnInstallationCompleted(instanceItem,
										CompletedStatus.Canceled,
										oce.Message,
										applicationInstallInfo.PackageFolderPath);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to install {instanceItem.Application.ApplicationName} using {manifest.InstallerFile}.");
				string errorMessage = string.Format(Errors.Installation_FailedDueToError, instanceItem.Application.ApplicationName, ex.Message);
				OnInstallationCompleted(instanceItem,
										CompletedStatus.Failed,
										errorMessage,
										applicationInstallInfo.PackageFolderPath);
			}
		}

		/// <summary>
		/// Exceptions are not caught here; RunMsiInstallWithChecks turns them into completion
		/// events. The finally block detaches both handlers and disposes the helper even when the
		/// install throws.
		/// </summary>
		private async Task<MsiInstallHelper.InstallResult> RunMsiInstall(ApplicationInstallInfo applicationInstallInfo, IEnumerable<PrereqInstallTask> prereqsToInstall)
		{
			MsiInstallHelper helper = null;
			try
			{
				var logFolderPath = logger.GetInstallLogsFolderPath(applicationInstallInfo.InstanceItem.Application, InstallationAction.Install);
				var prereqs = prereqsToInstall.ToList().AsReadOnly();
				helper = new MsiInstallHelper(applicationInstallInfo,
											  logFolderPath,
											  prereqs,
											  this.ResolveActivationKeyAmbiguity,
											  this.HandleLFDSLicenseFailure,
											  this.ResolveLicenseTypeAmbiguity,
											  this.HandleLicenseReview,
											  this.ResolveLicenseAmbiguity,
											  this.ResolveNewAdditionalNotes);

				helper.ProgressChanged += this.Helper_ProgressChanged;
				helper.RebootRequired += OnRebootRequired;
				return await helper.InstallPrereqsAndProduct();
			}
			finally
			{
				if (helper != null)
				{
					helper.RebootRequired -= OnRebootRequired;
					helper.ProgressChanged -= this.Helper_ProgressChanged;
					helper.Dispose();
				}
			}
		}

		/// <summary>
		/// The helper gets no prerequisites and no license callbacks. Completion is reported here
		/// for each outcome, and the status is returned for ProcessApplication's follow-up. The
		/// Failed return inside try still passes through the finally.
		/// </summary>
		private async Task<CompletedStatus> RunMsiUninstall(ApplicationInstallInfo applicationInstallInfo)
		{
			var status = CompletedStatus.Successful;
			MsiInstallHelper helper = null;
			try
			{
				var logFolderPath = logger.GetInstallLogsFolderPath(applicationInstallInfo.InstanceItem.Application, InstallationAction.Uninstall);
				helper = new MsiInstallHelper(applicationInstallInfo, logFolderPath, null, null, null, null, null, null, null);
				helper.ProgressChanged += this.Helper_ProgressChanged;

				try
				{
					if (applicationInstallInfo.InstanceItem.Application.RequiresElevation && !this.HasElevatedPermissions())
					{
						throw new InvalidOperationException(Errors.Uninstallation_RequiresElevation);
					}

					await helper.UninstallProduct();
					OnInstallationCompleted(applicationInstallInfo.InstanceItem,
											CompletedStatus.Successful,
											string.Empty,
											applicationInstallInfo.PackageFolderPath);
				}
				catch (OperationCanceledException oce)
				{
					OnInstallationCompleted(applicationInstallInfo.InstanceItem,
											CompletedStatus.Canceled,
											oce.Message,
											applicationInstallInfo.PackageFolderPath);
					status = CompletedStatus.Canceled;
				}
				catch (Exception ex)
				{
					OnInstallationCompleted(applicationInstallInfo.InstanceItem,
											CompletedStatus.Failed,
											ex.Message,
											applicationInstallInfo.PackageFolderPath);
					return CompletedStatus.Failed;
				}
			}
			finally
			{
				if (helper != null)
				{
					helper.ProgressChanged -= this.Helper_ProgressChanged;
					helper.Dispose();
				}
			}

			return status;
		}

		/// <summary>
		/// Prompts are raised only when a handler exists and packageInfo is the very object held by
		/// the current job; interfaces compare by reference. Otherwise null means no key was
		/// chosen. Cancelling throws OperationCanceledException into the caller.
		/// </summary>
		private string ResolveActivationKeyAmbiguity(ISupportSiteApplicationPackageInfo packageInfo,
													 IReadOnlyCollection<ActivationKey> activationKeys)
		{
			if (this.ActivationKeyAmbiguity != null)
			{
				if (this.applicationBeingProcessed?.PackageInfo == packageInfo)
				{
					var args = new ActivationKeyAmbiguityEventArgs(this.applicationBeingProcessed.InstanceItem.Application,
																   packageInfo,
																   activationKeys);
					this.ActivationKeyAmbiguity(this, args);
					if (!args.CancelInstallation)
					{
						return args.SelectedKey;
					}

					throw new OperationCanceledException();
				}
			}

			return null;
		}

		/// <summary>
		/// Same pattern as ResolveActivationKeyAmbiguity, returning the chosen app limit id or
		/// null.
		/// </summary>
		private Guid? ResolveLicenseTypeAmbiguity(ISupportSiteApplicationPackageInfo packageInfo,
													 IReadOnlyCollection<LicenseBlock> licenseBlocks)
		{
			if (this.LicenseTypeAmbiguity != null)
			{
				if (this.applicationBeingProcessed?.PackageInfo == packageInfo)
				{
					var args = new LicenseTypeAmbiguityEventArgs(this.applicationBeingProcessed.InstanceItem.Application,
																 licenseBlocks);
					this.LicenseTypeAmbiguity(this, args);
					if (!args.CancelInstallation)
					{
						return args.SelectedAppLimitId;
					}

					throw new OperationCanceledException();
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the handler's decision for the current job's package; otherwise CancelInstall.
		/// </summary>
		private LicensingFailureReaction HandleLFDSLicenseFailure(ISupportSiteApplicationPackageInfo packageInfo)
		{
			if (this.LFDSLicenseFailure != null)
			{
				if (this.applicationBeingProcessed?.PackageInfo == packageInfo)
				{
					var args = new LFDSLicenseFailureEventArgs(this.applicationBeingProcessed.InstanceItem.Application,
															   packageInfo);
					this.LFDSLicenseFailure(this, args);
					return args.UserDecision;
				}
			}

			return LicensingFailureReaction.CancelInstall;
		}

		/// <summary>
		/// Returns the handler's decision for the current job's package; otherwise Cancel.
		/// </summary>
		private LicenseReviewReaction HandleLicenseReview(ISupportSiteApplicationPackageInfo packageInfo, LicenseBlock license)
		{
			if (this.LicenseReview != null)
			{
				if (this.applicationBeingProcessed?.PackageInfo == packageInfo)
				{
					var args = new LicenseReviewEventArgs(this.applicationBeingProcessed.InstanceItem.Application, license);
					this.LicenseReview(this, args);
					return args.UserDecision;
				}
			}

			return LicenseReviewReaction.Cancel;
		}

		/// <summary>
		/// Same pattern as ResolveActivationKeyAmbiguity, returning the chosen app id or null.
		/// </summary>
		private Guid? ResolveLicenseAmbiguity(ISupportSiteApplicationPackageInfo packageInfo,
													 IReadOnlyCollection<LicenseBlock> licenses)
		{
			if (this.LicenseAmbiguity != null)
			{
				if (this.applicationBeingProcessed?.PackageInfo == packageInfo)
				{
					var args = new LicenseAmbiguityEventArgs(this.applicationBeingProcessed.InstanceItem.Application,
																   licenses);
					this.LicenseAmbiguity(this, args);
					if (!args.CancelInstallation)
					{
						return args.SelectedAppId;
					}

					throw new OperationCanceledException();
				}
			}

			return null;
		}

		private void Helper_ProgressChanged(object sender, MsiInstallHelper.ProgressChangedEventArgs e)
		{
			this.OnInstallationProgress(e.Application, e.Progress, e.ProgressMaximum, e.ProgressMessage, e.PrereqsChecked);
		}

		/// <summary>
		/// Builds the argument string in a fixed order: properties, log folder, language, install
		/// location, then unattended switches. For properties {LICENSEFILE: a.lic}, log folder
		/// "logs", culture en-US, package type version 2 and unattended, the result is
		/// LICENSEPATH="a.lic" -log "logs" -lang en-US -noui -silent -iacceptlicenseagreement.
		/// </summary>
		private string BuildSetupArgs(IApplicationItem application,
									IApplicationPackageManifest manifest,
									IReadOnlyDictionary<string, string> properties,
									Boolean manualUnattended,
									CustomInstallLocation customInstallLocation)
		{
			StringBuilder builder = new StringBuilder();

			// Add custom MSI properties
			if (properties != null)
			{
				foreach (string propName in properties.Keys)
				{
					// The setup executable receives the license file under the name LICENSEPATH
					// rather than LICENSEFILE.
					if (propName == "LICENSEFILE")
					{
						builder.Append(" LICENSEPATH=\"" + properties["LICENSEFILE"] + "\"");
					}
					else
					{
						builder.Append(" " + propName + "=\"" + properties[propName] + "\"");
					}
				}
			}

			// Setup log which may included invocation to MSIEXEC
			var setupLogFolder = logger.GetInstallLogsFolderPath(application, InstallationAction.Install);
			if (!string.IsNullOrEmpty(setupLogFolder))
			{
				builder.Append(" -log \"" + setupLogFolder + "\"");
			}

			builder.Append(" -lang " + CultureInfo.CurrentUICulture.Name);
			// For older package types the install location travels on this command line. The
			// generator's notes are raised as Warning notes.
			if (manifest.PackageTypeVersion < 2)
			{
				var info = new CustomInstallDirectoryInfo
				{
					ProductID = application.ProductID,
					ProductVersion = application.AvailableVersion,
					CustomInstallLocation = customInstallLocation,
					IsUpgrade = application.InstalledVersion != null,
					FromLFSetup = true
				};
				List<string> additionalNotes;
				builder.Append(InstallLocationUtil.GenerateCustomInstallLocationParameter(info, out additionalNotes));
				if (additionalNotes.Count > 0)
				{
					ResolveNewAdditionalNotes(additionalNotes.Select(message => new AdditionalNote
					{
						Type = AdditionalNoteType.Warning,
						Note = message
					}).ToList());
				}
			}

			// && binds before ||, so manualUnattended alone is enough to add the silent switches.
			if (manifest != null && manifest.LaunchUnattended || manualUnattended)
			{
				builder.Append(" -noui -silent -iacceptlicenseagreement");
			}

			// Each piece starts with a space, so trimming removes only the first separator.
			return builder.ToString().TrimStart();
		}

		/// <summary>
		/// The On* helpers raise their event only when someone has subscribed, and run the handlers
		/// synchronously.
		/// </summary>
		private void OnInstallationStarted(IApplicationItem application)
		{
			if (this.InstallationStarted != null)
			{
				this.InstallationStarted(this, new InstallationEventArgs(application));
			}
		}

		private void OnInstallationProgress(IApplicationItem application, int progress, int progressMaximum, string progressMessage, bool prereqsChecked)
		{
			if (this.InstallationProgressChanged != null)
			{
				this.InstallationProgressChanged(this, new InstallationProgressChangedEventArgs(application, progress, progressMaximum, progressMessage, prereqsChecked));
			}
		}

		private void OnInstallationCompleted(InstallationInstanceItem instanceItem, CompletedStatus status, string failureReason, string packageFolderPath)
		{
			if (this.InstallationCompleted != null)
			{
				this.InstallationCompleted(this, new InstallationCompletedEventArgs(instanceItem, status, failureReason, packageFolderPath));
			}
		}

		/// <summary>
		/// Only install jobs with a source package path are cached. The package is copied,
		/// overwriting, to InstallMediaCache\&lt;manifest ID&gt;\&lt;version&gt;.exe. cleanFolder
		/// first deletes the whole folder for that ID. Errors are logged and swallowed.
		/// </summary>
		private void CacheInstallMedia(ApplicationInstallInfo applicationInstallInfo, bool cleanFolder = false)
		{
			if (applicationInstallInfo == null)
			{
				return;
			}

			if (applicationInstallInfo.InstanceItem.Action != InstallationAction.Install)
			{
				return;
			}

			if (string.IsNullOrEmpty(applicationInstallInfo.SourcePackagePath))
			{
				return;
			}

			try
			{
				var cacheFolder = System.IO.Path.Combine(PathConstants.InstallMediaCache, applicationInstallInfo.Manifest.ID);
				if (cleanFolder && Directory.Exists(cacheFolder))
				{
					Directory.Delete(cacheFolder, true);
				}

				if (!Directory.Exists(cacheFolder))
				{
					Directory.CreateDirectory(cacheFolder);
				}

				var destPath = System.IO.Path.Combine(cacheFolder, $"{applicationInstallInfo.Manifest.Version}.exe");
				File.Copy(applicationInstallInfo.SourcePackagePath, destPath, true);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, $"Failed to cache {applicationInstallInfo.InstanceItem.Application.ProductID}. ");
			}
		}

		private void OnRebootRequired(object sender, RebootRequiredEventArgs eventArgs)
		{
			this.RebootRequired?.Invoke(this, eventArgs);
		}

		/// <summary>
		/// Checks the Administrator role of the current Windows identity. Under UAC a non-elevated
		/// token is not in that role. Any failure, for example where Windows identities are
		/// unavailable, counts as not elevated.
		/// </summary>
		private Boolean HasElevatedPermissions()
		{
			try
			{
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(identity);

				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception ex)
			{
				this.logger.LogError(ex, $"Determining whether the application is running with elevated permissions failed because: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// A dedicated thread owns the named mutex because only the acquiring thread may release
		/// it. The thread waits up to 2 seconds. On success it hands out a GlobalMutex and polls
		/// its flag every 200 ms before releasing; on timeout the task yields null and the thread
		/// ends. The Global\ prefix shares the name across all sessions on the machine.
		/// </summary>
		private Task<IDisposable> AcquireInstallMutex()
		{
			TaskCompletionSource<IDisposable> tcs = new TaskCompletionSource<IDisposable>();
			Thread thread = new Thread(() =>
			{
				using (var mutex = new Mutex(false, @"Global\RalsaViaRuntimeMutex"))
				{
					if (mutex.WaitOne(2000))
					{
						var completer = new GlobalMutex();
						tcs.SetResult(completer);
						while (!completer.ReleaseRequired)
						{
							Thread.Sleep(200);
						}

						mutex.ReleaseMutex();
					}
					else
					{
						tcs.SetResult(null);
					}
				}
			});
			thread.Start();

			return tcs.Task;
		}

		/// <summary>
		/// Attaches the notes to the current job's application, so this is meant to be called while
		/// a job is running, from the MSI helper or BuildSetupArgs.
		/// </summary>
		private void ResolveNewAdditionalNotes(IReadOnlyCollection<AdditionalNote> additionalNotes)
		{
			if (this.NewAdditionalNotes != null)
			{
				var args = new AdditionalNotesEventArgs(this.applicationBeingProcessed.InstanceItem.Application, additionalNotes);
				this.NewAdditionalNotes(this, args);
			}
		}
	}
}
