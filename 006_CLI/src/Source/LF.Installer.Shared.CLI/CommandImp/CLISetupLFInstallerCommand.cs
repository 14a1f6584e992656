/*
 * Adds a command that fetches the installer's plugins archive through the base online-install
 * pipeline. It then either leaves the archive in a chosen folder or copies it to the plugins
 * archive path and runs it to extract into the plugins folder. Prepare checks the option
 * combination and stores _downloadOnly and _downloadFolder, which the later overrides read.
 * GetApplicationItemInternalAsync picks the catalog entry and can stop early when the local
 * archive's SHA-256 already matches. GetInstanceCreationOptionsInternal fixes the download folder,
 * and the download-finished message builds the archive path from it and calls InstallPlugins,
 * recording the outcome in _succeeded.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    /// <summary>
    /// Fetches the installer's plugins archive (PathConstants.PluginsArchiveFile) from the support site like a product package,
    /// then keeps it in --dest (--downloadonly) or unpacks it into PathConstants.PluginsFolder.
    /// </summary>
    public class CLISetupLFInstallerCommand : CLIInstallerOnlineCommand
    {
        /// <summary>
        /// Built once in the constructor and returned by CreateCommandInternal, so every call gets
        /// the same instance.
        /// </summary>
        private readonly Command _command;
        private readonly Option<bool> downloadOnlyOption;
        private readonly Option<string> downloadDestOption;
        private readonly Option<bool?> optionalAcceptLicenseAgreementOption;
        private readonly Option<bool?> optionalAgreeToRequistesOption;
        /// <summary>
        /// Set by Prepare; the item lookup, the folder choice and the finished handler all branch
        /// on it.
        /// </summary>
        private bool _downloadOnly;
        /// <summary>
        /// Holds the trimmed --dest value after Prepare. When not download-only,
        /// GetInstanceCreationOptionsInternal replaces it with the temp dir so the finished handler
        /// finds the archive there.
        /// </summary>
        private string _downloadFolder;

        public CLISetupLFInstallerCommand() : base()
        {
            // Zero arity makes this a flag: its presence alone yields true.
            downloadOnlyOption = new Option<bool>(NoTranslation.DalneDor_Option_DownloadOnly, NoTranslation.DalneDor_Option_DownloadOnly_Alias)
            {
                Description = Resource.DownloadInstallerCmdDesc,
                Arity = ArgumentArity.Zero
            };
            downloadDestOption = new Option<string>(NoTranslation.DalneDor_Option_Dest, NoTranslation.DalneDor_Option_Dest_Alias)
            {
                Description = Resource.DownloadToDestOptDesc
            };
            // As a bool? flag of zero arity, this is null when absent and true when present.
            // Prepare tests "!= true", so absence counts as not agreed.
            optionalAcceptLicenseAgreementOption = new Option<bool?>(NoTranslation.DalneDor_Option_AcceptLicenseAgreement, NoTranslation.DalneDor_Option_AcceptLicenseAgreement_Alias)
            {
                Description = Resource.OptionalAcceptLicenseAgreementOptDesc,
                Arity = ArgumentArity.Zero
            };
            optionalAgreeToRequistesOption = new Option<bool?>(NoTranslation.DalneDor_Option_AgreeToRequistes, NoTranslation.DalneDor_Option_AgreeToRequistes_Alias)
            {
                Description = Resource.OptionalAgreeToRequistesOptDesc,
                Arity = ArgumentArity.Zero
            };
            // installationCodeOption, logOption, tempFolderOption and environmentOption are
            // inherited from the base command.
            _command = new Command(name: NoTranslation.DalneDor_Command_Setup_Installer, description: Resource.SetupLFInstallerCmdDesc)
            {
                installationCodeOption,
                downloadOnlyOption,
                downloadDestOption,
                optionalAcceptLicenseAgreementOption,
                optionalAgreeToRequistesOption,
                logOption,
                tempFolderOption
            };
            // The environment option is offered only when IsObnevioDomain returns true.
            if (IsObnevioDomain())
            {
                _command.Add(environmentOption);
            }
        }

        /// <summary>
        /// --downloadonly without --dest throws InvalidRequireDestMsg, and --dest without
        /// --downloadonly throws InvalidNoDestRequiredMsg. A whitespace-only --dest trims to empty
        /// and counts as missing.
        /// </summary>
        protected override Task<bool> Prepare(ParseResult parseResult)
        {
            _downloadOnly = parseResult.GetValue(downloadOnlyOption);
            _downloadFolder = parseResult.GetValue(downloadDestOption)?.Trim();
            if (_downloadOnly && string.IsNullOrEmpty(_downloadFolder))
            {
                throw new ArgumentException(Resource.InvalidRequireDestMsg);
            }
            if (!_downloadOnly && !string.IsNullOrEmpty(_downloadFolder))
            {
                throw new ArgumentException(Resource.InvalidNoDestRequiredMsg);
            }
            // Only a real setup needs both agreement flags; a download-only run needs neither.
            if (!_downloadOnly && (parseResult.GetValue(optionalAcceptLicenseAgreementOption) != true || parseResult.GetValue(optionalAgreeToRequistesOption) != true))
            {
                throw new ArgumentException(Resource.RequireAgreementMsg);
            }
            return Task.FromResult(true);
        }

        protected override Command CreateCommandInternal()
        {
            return _command;
        }

        protected override ICommandLineOptions GetCommandLineOptionsInternal(ParseResult parseResult)
        {
            return new CLICommandLineOptions(parseResult.GetValue<string>(environmentOption));
        }

        /// <summary>
        /// Returns null in two cases: no matching entry or no available version (message printed),
        /// or the archive is already current (_succeeded set to true).
        /// </summary>
        protected override async Task<IApplicationItem> GetApplicationItemInternalAsync(ParseResult parseResult)
        {
            // The archive is served like a product package, under its file name: "DistributionPortalPlugins <Version>.exe".
            var productId = Path.GetFileNameWithoutExtension(PathConstants.PluginsArchiveFile);
            // The third argument makes the comparison case-insensitive; the first matching entry
            // wins.
            var item = (await DependencyInjector.GetService<IApplicationsService>().GetApplications())
                .FirstOrDefault(x => string.Compare(x.ProductID, productId, true) == 0);
            if (item?.AvailableVersion == null)
            {
                Console.WriteLine(Resource.CannotGetPluginManifest);
                return null;
            }
            // GetChecksum yields uppercase hex, and the == comparison is ordinal and
            // case-sensitive. Download-only runs skip this check, so they always fetch.
            if (!_downloadOnly && File.Exists(PathConstants.PluginsArchiveFile) && GetChecksum(PathConstants.PluginsArchiveFile) == item.Checksum)
            {
                Console.WriteLine(Resource.PluginAlreadyUpToDateMsg);
                _succeeded = true;
                return null;
            }
            return item;
        }

        protected override InstallationAction GetInstallationActionInternal(ParseResult parseResult)
        {
            // The pipeline only ever downloads; extraction is done here on the download-finished
            // message.
            return InstallationAction.DownloadOnly;
        }

        protected override InstanceCreationOptions GetInstanceCreationOptionsInternal(ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir)
        {
            // Download-only writes to --dest; otherwise the file goes to tempDir, and the field is
            // overwritten to match.
            _downloadFolder = _downloadOnly ? _downloadFolder : tempDir;
            return new InstanceCreationOptions(_downloadFolder, "", new Dictionary<string, ApplicationConfig>(), false, tempDir);
        }

        protected override IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult)
        {
            // A missing installation code becomes an empty string and is still used online.
            var installationCode = parseResult.GetValue<string>(installationCodeOption)?.Trim() ?? string.Empty;
            return new CLIAPIKeyService(offline: false, apiKey: installationCode);
        }

        protected override Task ReleaseResources()
        {
            return Task.CompletedTask;
        }

        protected override void DownloadInstallServiceNewMessageInternal(object? sender, InstallationInstanceNewMessageEventArgs e)
        {
            // Runs for every message before the type switch.
            LogApplication(e.Message.Application, e.Message.Action);
            // The four download message types are handled here and return early; any other type
            // falls through to the base handler.
            switch (e.Message.MessageType)
            {
                case InstallationInstanceMessageType.InstallLog_DownloadStarted:
                    Console.WriteLine();
                    LogOutput(Resource.DownloadPluginStartedMsg);
                    return;
                case InstallationInstanceMessageType.InstallLog_DownloadCanceled:
                    Console.WriteLine();
                    LogOutput(Resource.DownloadPluginCanceledMsg);
                    return;
                case InstallationInstanceMessageType.InstallLog_DownloadFailed:
                    Console.WriteLine();
                    LogOutput(Resource.DownloadPluginFailedMsg);
                    if (!string.IsNullOrEmpty(e.Message.FailureReason))
                    {
                        LogOutput(e.Message.FailureReason);
                    }
                    return;
                case InstallationInstanceMessageType.InstallLog_DownloadFinished:
                    Console.WriteLine();
                    LogOutput(Resource.DownloadPluginSuccessedMsg);
                    // Rebuilds the downloaded file name as "<ProductID> <AvailableVersion>.exe"
                    // inside the download folder, e.g. ProductID "X" and version "1.2" give "X
                    // 1.2.exe".
                    var archive = Path.Combine(_downloadFolder, $"{e.Message.Application.ProductID} {e.Message.Application.AvailableVersion}.exe");
                    // Short-circuits: a download-only run succeeds without extracting, and
                    // otherwise success is the extraction result.
                    _succeeded = _downloadOnly || InstallPlugins(archive);
                    return;
            }
            base.DownloadInstallServiceNewMessageInternal(sender, e);
        }

        protected override void DownloadInstallServiceItemChangedInternal(object? sender, InstallationInstanceItemChangedEventArgs e)
        {
            // The ProgressMaximum > 0 guard avoids dividing by zero. The multiply comes first, so
            // 512 of 2048 gives 51200 / 2048 = 25 percent.
            if (e.Item.Status == InstallationInstanceItemStatus.Downloading && e.Item.ProgressMaximum > 0)
            {
                LogOutput(Resource.DownloadingPluginMsg, e.Item.Progress * 100 / e.Item.ProgressMaximum);
            }
        }

        /// <summary>
        /// Keeps the archive as PathConstants.PluginsArchiveFile and runs it (a self-extractor) into PathConstants.PluginsFolder.
        /// </summary>
        private bool InstallPlugins(string archive)
        {
            // Any exception from creating the directory, copying, chmod or starting the process is
            // logged, and the method returns false.
            try
            {
                // Creates the archive's parent folder so the copy cannot fail on a missing
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(PathConstants.PluginsArchiveFile));
                // Overwrites the previous archive; this kept copy is the file the next run's
                // checksum check reads.
                File.Copy(archive, PathConstants.PluginsArchiveFile, true);
                LogOutput(string.Format(Resource.ExtractionStartedMsg, PathConstants.PluginsFolder));
                // On Unix the copied file needs the executable bit before it can be started, so
                // chmod is waited for first.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    using (Process chmod = Process.Start("chmod", "+x \"" + PathConstants.PluginsArchiveFile + "\"")) chmod.WaitForExit();
                }
                var startInfo = new ProcessStartInfo(PathConstants.PluginsArchiveFile, "-y -o\"" + PathConstants.PluginsFolder + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Draining redirected output before WaitForExit keeps the child from blocking
                    // on a full pipe.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Only exit code 0 counts as success; any other code is logged and the method
                    // returns false.
                    if (process.ExitCode == 0)
                    {
                        return true;
                    }
                    LogOutput(string.Format(Resource.UnzipPluginFailedMsg, process.ExitCode));
                }
            }
            catch (Exception ex)
            {
                LogOutput(string.Format(Resource.UnzipPluginFailedMsg, ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Returns the SHA-256 as uppercase hex with the dashes removed, e.g. bytes AB 01 give
        /// "AB-01" and then "AB01"; a full hash is 64 characters.
        /// </summary>
        private static string GetChecksum(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
