/*
 * Verifies a downloaded application package, unblocks it, extracts it, reads its manifest and
 * resolves package information, reporting each stage through three events. VerifyAndExtractPackage
 * runs a fixed five-step sequence: checksum, signature, extraction, manifest read and package
 * lookup. It raises a progress event before each step and raises ExtractionCompleted once on every
 * return path, with a Failed, Canceled or Successful status. Each private step checks the instance
 * item's cancellation token first. The verification and extraction steps report success when
 * canceled, so the flow falls through to the manifest step, which returns null and becomes a
 * Canceled result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using RalsaVia.Properties;
using Microsoft.Security.Extensions;
using Newtonsoft.Json;

namespace RalsaVia
{
    /// <summary>
    /// VerifyAndExtractPackage returns no result, so handlers must be attached to the events before
    /// it is called if the outcome is to be observed.
    /// </summary>
    public class ApplicationPackageService : IApplicationPackageService
    {
        /// <summary>
        /// Service-wide logger; each package run derives its own per-application log from it.
        /// </summary>
        private ILoggerService logger;

        public ApplicationPackageService()
        {
            // Resolves the logger from the DependencyInjector container at construction, so that
            // service must be registered before this class is created.
            logger = DependencyInjector.GetService<ILoggerService>();
        }

        /// <summary>
        /// Raised once at the start of each run, before any verification.
        /// </summary>
        public event EventHandler<ExtractionStartedEventArgs> ExtractionStarted;
        /// <summary>
        /// Raised with a step index from 0 to 5 against a maximum of 5; the final report carries no
        /// message.
        /// </summary>
        public event EventHandler<ExtractionProgressEventArgs> ExtractionProgressChanged;
        /// <summary>
        /// Carries the outcome; the manifest, package and output folder are set only when the last
        /// step is reached, otherwise they are null.
        /// </summary>
        public event EventHandler<ExtractionCompletedEventArgs> ExtractionCompleted;

        /// <summary>
        /// Runs the pipeline for one installation instance; source is the full path to the
        /// downloaded package file, and its folder becomes the extraction target.
        /// </summary>
        public async Task VerifyAndExtractPackage(InstallationInstanceItem instanceItem, string source, InstallationAction action)
        {
            // Creates a log named extract.log, scoped to this application and action, and passes
            // it to every step so their messages land in one place.
            ILoggerService thisLogger = logger.GetInstallLogFile(instanceItem.Application, action, "extract.log");

            // Checksums are skipped for uninstalls, but the signature is still checked for every
            // action.
            bool verifyChecksum = action != InstallationAction.Uninstall;
            var totalSteps = 5;

            OnExtractionStarted(instanceItem.Application);

            // Step 1: Verify checksum
            OnExtractionProgress(instanceItem.Application, 0, totalSteps, Resources.ExtractionStep_VerifyingChecksum);

            // When verifyChecksum is false, VerifyChecksum is not called at all because &&
            // short-circuits; a mismatch ends the run before signature checking or extraction.
            if ((verifyChecksum && !VerifyChecksum(thisLogger, source, instanceItem)))
            {
                string error = Errors.ExtractionError_MismatchedChecksums;
                OnExtractionCompleted(instanceItem, CompletedStatus.Failed, null, null, null, source, error);
                return;
            }

            // Step 2:  Verify Signature
            OnExtractionProgress(instanceItem.Application, 1, totalSteps, Resources.ExtractionStep_VerifyingSignature);

            // The signature is checked before the file is unblocked and executed, so a package
            // that fails this check is never run by this method.
            if (!VerifySignature(instanceItem, thisLogger, source))
            {
                string error = Errors.ExtractionError_InvalidSignature;
                OnExtractionCompleted(instanceItem, CompletedStatus.Failed, null, null, null, source, error);
                return;
            }

            // Extract outputs next to the downloaded package.
            UnblockFile(thisLogger, source);
            // For a full file path such as C:\Temp\app.exe, GetDirectoryName yields C:\Temp, so
            // the package extracts into its own folder.
            string outputPath = Path.GetDirectoryName(source);

            // Step 3: Extract
            OnExtractionProgress(instanceItem.Application, 2, totalSteps, Resources.ExtractionStep_ExtractingPackage);
            // ExtractPackage returns true on cancellation, so a canceled run passes this check and
            // is reported as canceled at the manifest step.
            if (!await ExtractPackage(instanceItem, thisLogger, source, outputPath))
            {
                string error = string.Format(Errors.ExtractionError_CantUnzip, source);
                OnExtractionCompleted(instanceItem, CompletedStatus.Failed, null, null, null, source, error);
                return;
            }

            // Step 4: Read the manifest
            OnExtractionProgress(instanceItem.Application, 3, totalSteps, Resources.ExtractionStep_ReadingManifest);

            // Passes the source package path, not outputPath; ReadManifest takes its directory,
            // which is the same folder outputPath names, and looks for package.manifest there.
            var manifest = ReadManifest(instanceItem, thisLogger, source);
            if (manifest is null)
            {
                // A null manifest counts as a cancellation rather than an error when the token was
                // signaled, since ReadManifest returns null immediately in that case.
                if (instanceItem.CancellationTokenSource.IsCancellationRequested)
                {
                    OnExtractionCompleted(instanceItem, CompletedStatus.Canceled, null, null, null, source, string.Empty);
                    return;
                }

                string error = Errors.ExtractionError_InvalidManifest;
                OnExtractionCompleted(instanceItem, CompletedStatus.Failed, null, null, null, source, error);
                return;
            }

            // Step 5: Process the manifest
            OnExtractionProgress(instanceItem.Application, 4, totalSteps, Resources.ExtractionStep_ProcessingManifest);

            ISupportSiteApplicationPackageInfo package = GetPackageFromManifest(instanceItem, thisLogger, manifest);
            if (package is null)
            {
                if (instanceItem.CancellationTokenSource.IsCancellationRequested)
                {
                    OnExtractionCompleted(instanceItem, CompletedStatus.Canceled, null, null, null, source, string.Empty);
                    return;
                }

                string error = string.Format(Errors.ExtractionError_NoPackageForProduct, manifest.ID);
                OnExtractionCompleted(instanceItem, CompletedStatus.Failed, null, null, null, source, error);
                return;
            }

            // Reports the final step count of 5 of 5 with the default empty message.
            OnExtractionProgress(instanceItem.Application, 5, totalSteps);
            // Cancellation is checked once more, so a request that arrives after the last step
            // still produces Canceled, but the manifest, package and folder are passed either way.
            CompletedStatus status = instanceItem.CancellationTokenSource.IsCancellationRequested ? CompletedStatus.Canceled : CompletedStatus.Successful;
            OnExtractionCompleted(instanceItem, status, manifest, package, outputPath, source, string.Empty);
        }

        /// <summary>
        /// Unblock a file by removing the zone ID alternate data stream that marks it as a file that was downloaded; this helps prevent
        /// SmartScreen and other Windows security checks from preventing the execution of the program.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="path">The path to the file.</param>
        private void UnblockFile(ILoggerService logger, string path)
        {
            try
            {
                // Unblock-File runs through an in-process PowerShell pipeline and the call is
                // synchronous; any exception is logged and swallowed, so the caller goes on to
                // extraction regardless.
                PowerShell.Create().AddCommand("Unblock-File").AddParameter("Path", path).Invoke();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unblocking the file '" + path + "' failed so running it may be prevented by the operating system.");
            }
        }

        /// <summary>
        /// Verifies the checksum of the package
        /// </summary>
        /// <param name="downloadedFilePath">The path of the package.</param>
        /// <returns><c>true</c> if the checksum matches, otherwise <c>false</c>.</returns>
        private bool VerifyChecksum(ILoggerService logger, string downloadedFilePath, InstallationInstanceItem instanceItem)
        {
            // Reports a match on cancellation so the caller does not record a checksum failure for
            // a canceled run.
            if (instanceItem.CancellationTokenSource.IsCancellationRequested)
            {
                return true;
            }

            // GetChecksum returns null if the file can't be read, and null differs from any
            // non-empty expected value.
            string checksum = GetChecksum(logger, downloadedFilePath);
            logger.LogMessage("Verifying checksum: '" + checksum + "'.");
            // An empty or null expected checksum disables the check. Otherwise the comparison is
            // ordinal and case-sensitive, so the expected value must use the uppercase hex form
            // GetChecksum produces: 'AB12...' matches but 'ab12...' does not.
            if (!string.IsNullOrEmpty(instanceItem.Application.Checksum) && checksum != instanceItem.Application.Checksum)
            {
                logger.LogError("Bad checksum. Expected: '" + instanceItem.Application.Checksum + "', Actual: '" + checksum + "'.");
                return false;
            }

            return true;
        }

        private bool VerifySignature(InstallationInstanceItem instanceItem, ILoggerService logger, string downloadedFilePath)
        {
            // Like the checksum step, this reports success on cancellation so no signature error
            // is raised for a canceled run.
            if (instanceItem.CancellationTokenSource.IsCancellationRequested)
            {
                return true;
            }

            // The NoVerifySignature command-line option turns signature checking off entirely; the
            // option is looked up on each call rather than cached.
            var cliOptions = DependencyInjector.GetService<ICommandLineOptions>();
            if (!cliOptions.NoVerifySignature)
            {
                logger.LogMessage("Verifying the signature of package '" + downloadedFilePath + "'.");
                return SignatureIsValid(logger, downloadedFilePath);
            }

            return true;
        }

        /// <summary>
        /// Extracts the specified package.
        /// </summary>
        /// <param name="downloadedFilePath">The path of the package to extract.</param>
        private async Task<bool> ExtractPackage(InstallationInstanceItem instanceItem, ILoggerService logger, string downloadedFilePath, string outputPath)
        {
            // Returns true, not false, on cancellation so the caller does not report an unzip
            // error.
            if (instanceItem.CancellationTokenSource.IsCancellationRequested)
            {
                return true;
            }

            logger.LogMessage("Extracting package '" + downloadedFilePath + "' to '" + outputPath + "'.");
            try
            {
                // Runs the downloaded package itself as a process, with both paths quoted so
                // spaces survive, and passes -y and -o followed by the output folder as its
                // arguments. Only exit code 0 counts as success; standard output is ignored.
                var (standardOutput, exitCode) = await AsyncProcess.RunProcessAsync("\"" + downloadedFilePath + "\"", "-y -o\"" + outputPath + "\"");
                return (exitCode == 0);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Package '" + downloadedFilePath + "' encountered an error when being extracted: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null on cancellation and on any failure to build the path, read the file or
        /// deserialize it, logging the cause each time; the caller tells cancellation apart only by
        /// checking the token.
        /// </summary>
        private ApplicationPackageManifest ReadManifest(InstallationInstanceItem instanceItem, ILoggerService logger, string outputPath)
        {
            if (instanceItem.CancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }

            string manifestPath = null;
            string manifest = null;

            try
            {
                // GetDirectoryName of a package path such as C:\Temp\app.exe gives C:\Temp, so
                // after extraction the manifest is expected at C:\Temp\package.manifest.
                manifestPath = Path.Combine(Path.GetDirectoryName(outputPath), "package.manifest");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "The path for the package.manifest file could not be constructed because: " + ex.Message);
                return null;
            }

            try
            {
                manifest = System.IO.File.ReadAllText(manifestPath);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "The package.manifest file could not be read because: " + ex.Message);
                return null;
            }

            try
            {
                // Json.NET returns null for empty text or the literal null, which the caller
                // treats like any other invalid manifest.
                return JsonConvert.DeserializeObject<ApplicationPackageManifest>(manifest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "The package manifest could not be deserialized because: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null only when cancellation was requested; every other path yields a package,
        /// either found by product ID or built from the manifest.
        /// </summary>
        private ISupportSiteApplicationPackageInfo GetPackageFromManifest(InstallationInstanceItem instanceItem, ILoggerService logger, IApplicationPackageManifest manifest)
        {
            if (instanceItem.CancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }

            // Logic for generating an on-the-fly ISupportSiteApplicationPackageInfo based on
            // the manifest exists because the SupportSiteApplicationPackageInfo is part of 
            // the installation dependency chain, but we want to decouple the entire 
            // installation flow from the Support Site. 
            IAPIKeyService apiKeyService = DependencyInjector.GetService<IAPIKeyService>();
            // In offline mode no service lookup is made, and a minimal record is built from the
            // manifest's ID, name and version.
            if (false != apiKeyService.IsOfflineMode())
            {
                return new SupportSiteApplicationPackageInfo()
                {
                    ProductId = manifest.ID,
                    ProductName = manifest.Name,
                    Version = SanitizeJsonVersion(new Version(manifest.Version)),
                    // Other properties intentionally left blank.
                };
            }

            IApplicationsService applicationsService = DependencyInjector.GetService<IApplicationsService>();
            // Available packages are searched before installed ones, so when both lists hold the
            // same product ID the available entry is returned.
            foreach (ISupportSiteApplicationPackageInfo package in applicationsService.GetAvailablePackages())
            {
                if (package.ProductId == manifest.ID)
                {
                    return package;
                }
            }

            foreach (ISupportSiteApplicationPackageInfo package in applicationsService.GetInstalledPackages())
            {
                if (package.ProductId == manifest.ID)
                {
                    return package;
                }
            }

            // An unmatched ID only logs a warning and falls back to the same minimal record as
            // offline mode, so extraction can still end as successful.
            logger.LogWarning("Could not find a Support Site application package for product with ID " + manifest.ID + " (" + manifest.Name + ").");
            return new SupportSiteApplicationPackageInfo()
            {
                ProductId = manifest.ID,
                ProductName = manifest.Name,
                Version = SanitizeJsonVersion(new Version(manifest.Version)),
                // Other properties intentionally left blank.
            };
        }

        /// <summary>
        /// Gets the sha256 checksum of the file specified
        /// </summary>
        /// <param name="downloadedFilePath">The path of the file to checksum.</param>
        /// <returns>The hex-encoded checksum.</returns>
        private string GetChecksum(ILoggerService logger, string downloadedFilePath)
        {
            try
            {
                // Hashes the whole file as a stream. BitConverter formats the bytes as uppercase
                // pairs such as 'AB-12', and removing the dashes leaves 64 uppercase hex
                // characters.
                using (SHA256 sha256Hash = SHA256.Create())
                using (FileStream fs = File.OpenRead(downloadedFilePath))
                {
                    return BitConverter.ToString(sha256Hash.ComputeHash(fs)).Replace("-", string.Empty);
                }
            }
            catch (Exception e)
            {
                // Returns null instead of throwing, leaving VerifyChecksum to decide whether that
                // counts as a mismatch.
                logger.LogError(e, "Calculating the checksum for " + downloadedFilePath + " failed because: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Determines whether the authenticode signature on the file is valid.
        /// </summary>
        /// <param name="path">The path of the file on which to check the signature.</param>
        /// <returns><c>true</c> if a valid signature; otherwise false.</returns>
        private bool SignatureIsValid(ILoggerService logger, string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    FileSignatureInfo signatureInfo = FileSignatureInfo.GetFromFileStream(fs);
                    // Any state other than SignedAndTrusted, including an unsigned file, is
                    // rejected before the certificate is inspected.
                    if (signatureInfo.State != SignatureState.SignedAndTrusted)
                    {
                        return false;
                    }

                    // The signing certificate's subject must also contain one of two fixed names;
                    // string.Contains is ordinal and case-sensitive, so a subject that differs
                    // only in letter case fails.
                    if (!signatureInfo.SigningCertificate.Subject.Contains("Obnevio") &&
                        !signatureInfo.SigningCertificate.Subject.Contains("Torrivel"))
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, counts as an invalid signature.
                logger.LogError(ex, "Failed to validate the package signature because: " + ex.Message);
                return false;
            }
        }

        private Version SanitizeJsonVersion(Version ver)
        {
            return new Version(ver.Major, ver.Minor < 0 ? 0 : ver.Minor, ver.Build < 0 ? 0 : ver.Build, ver.Revision < 0 ? 0 : ver.Revision);
        }

        private void OnExtractionStarted(IApplicationItem application)
        {
            // Handlers run synchronously within this call, and the null-conditional invoke makes
            // raising an event with no subscribers a no-op.
            ExtractionStarted?.Invoke(this, new ExtractionStartedEventArgs(application));
        }

        private void OnExtractionProgress(IApplicationItem application, int progress, int progressMaximum, string progressMessage = "")
        {
            ExtractionProgressChanged?.Invoke(this, new ExtractionProgressEventArgs(application, progress, progressMaximum, progressMessage));
        }

        private void OnExtractionCompleted(InstallationInstanceItem instanceItem, CompletedStatus status, IApplicationPackageManifest manifest, ISupportSiteApplicationPackageInfo applicationPackage, string packageFolderPath, string sourcePackagePath, string failureReason)
        {
            // On every failure path the manifest, package and folder are null and failureReason
            // holds text from the Errors resources; canceled and successful runs pass an empty
            // string instead.
            ExtractionCompleted?.Invoke(this, new ExtractionCompletedEventArgs(instanceItem, status, manifest, applicationPackage, packageFolderPath, sourcePackagePath, failureReason));
        }
    }
}
