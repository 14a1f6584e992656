/*
 * Builds the command that installs a product from an installer file already on disk, without
 * downloading it. The package path is checked and turned into an application item. The parsed
 * licensing, central configuration and install-directory options then become one ApplicationConfig
 * keyed by that item's ProductID, wrapped in InstanceCreationOptions flagged as a local package.
 * The key service is offline with no API key. Progress events are filtered so that updates for
 * items in the Actioning status, and fragment, install and uninstall messages, never reach the
 * base handlers.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    public class CLIInstallLocalPackageCommand : CLIInstallerCommand
    {
        /// <summary>
        /// Built once in the constructor and returned unchanged by CreateCommandInternal, so every
        /// call hands out the same Command instance with the same options.
        /// </summary>
        private readonly Command _command;

        public CLIInstallLocalPackageCommand() : base()
        {
            _command = new Command(name: NoTranslation.DalneDor_Command_Install_Local_Package, description: Resource.InstallLocalPackageCmdDesc)
            {
                acceptLicenseAgreementOption,
                agreeToRequistesOption,
                packagePathOption,
                centralConfigFileOption,
                licenseAppOption,
                licenseDatabaseOption,
                licenseFileOption,
                licenseNoSslOption,
                licenseServerOption,
                localLicensingModeOption,
                logOption,
                tempFolderOption,
                installDirOption,
                installDir32Option
            };
        }

        protected override Task<bool> Prepare(ParseResult parseResult)
        {
            return Task.FromResult(true);
        }

        protected override Command CreateCommandInternal()
        {
            return _command;
        }

        protected override async Task<IApplicationItem> GetApplicationItemInternalAsync(ParseResult parseResult)
        {
            // A missing option becomes an empty string, which then fails the File.Exists check
            // below.
            var packagePath = parseResult.GetValue<string>(packagePathOption)?.Trim() ?? string.Empty;
            // The file must exist and have an .exe extension, compared without regard to case, so
            // "Setup.EXE" passes while a missing file, a folder path or "setup.msi" throws.
            if (!File.Exists(packagePath) || string.Compare(".exe", Path.GetExtension(packagePath), true) != 0)
            {
                throw new ArgumentException(Resource.PackagePathInvalidMsg);
            }

            // The applications service can still reject an existing .exe by returning null, which
            // is reported with a different message than a bad path.
            var applicationItem = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(packagePath);
            if (applicationItem is null)
            {
                throw new ArgumentException(Resource.PackagePathInvalidPackageName);
            }

            return applicationItem;
        }

        protected override ICommandLineOptions GetCommandLineOptionsInternal(ParseResult parseResult)
        {
            return new CLICommandLineOptions();
        }

        protected override InstallationAction GetInstallationActionInternal(ParseResult parseResult)
        {
            return InstallationAction.Install;
        }

        protected override InstanceCreationOptions GetInstanceCreationOptionsInternal(ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir)
        {
            Dictionary<string, ApplicationConfig> items = new Dictionary<string, ApplicationConfig>();
            // Kept as the raw option value, untrimmed, because it is both parsed for this product
            // below and passed on unchanged as centralConfigFile.
            var plaintextCentralConfig = parseResult.GetValue<string>(centralConfigFileOption);
            var installDir = parseResult.GetValue<string>(installDirOption)?.Trim() ?? string.Empty;
            var installDir32 = parseResult.GetValue<string>(installDir32Option)?.Trim() ?? string.Empty;
            var applicationConfig = new ApplicationConfig()
            {
                LicensingMode = GetCLILicensingMode(parseResult.GetValue<string>(localLicensingModeOption)),
                LicensePath = parseResult.GetValue<string>(licenseFileOption)?.Trim() ?? string.Empty,
                ActivationKey = parseResult.GetValue<string>(activationKeyOption)?.Trim() ?? string.Empty,
                LicenseServer = parseResult.GetValue<string>(licenseServerOption)?.Trim() ?? string.Empty,
                LicenseDatabase = parseResult.GetValue<string>(licenseDatabaseOption)?.Trim() ?? string.Empty,
                UseSSL = !parseResult.GetValue<bool>(licenseNoSslOption),
                LicenseAppId = parseResult.GetValue<Guid?>(licenseAppOption),
                Unattended = true,
                CentralConfig = GetCentralConfiguration(plaintextCentralConfig, applicationItem.ProductID),
                CustomInstallLocation = new CustomInstallLocation()
                {
                    INSTALLDIR = installDir,
                    INSTALLDIR32 = installDir32
                },
            };
            // These calls all run on applicationConfig before it is stored, so whatever they
            // change is what the installation receives, and Validate runs last on the final
            // values.
            AddCustomLocationFromCentralConfig(applicationConfig);
            ShowCustomLocation(applicationItem, applicationConfig);
            // isOffline is true to match the offline key service this command uses.
            Validate(applicationConfig, isOffline: true);
            items.Add(applicationItem.ProductID, applicationConfig);
            // The download path is empty and isLocalPackage is true, and the configuration holds
            // exactly one entry, keyed by the package's ProductID.
            return new InstanceCreationOptions(
                downloadPath: string.Empty,
                centralConfigFile: plaintextCentralConfig,
                configuration: items,
                isLocalPackage: true,
                tempPath: tempDir);
        }

        /// <summary>
        /// Offline with a null key, since this command offers no installation code option.
        /// </summary>
        protected override IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult)
        {
            return new CLIAPIKeyService(offline: true, apiKey: null);
        }

        protected override Task ReleaseResources()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null item, or an item in any status other than Actioning, goes to the base handler;
        /// updates for Actioning items are swallowed.
        /// </summary>
        protected override void DownloadInstallServiceItemChangedInternal(object sender, InstallationInstanceItemChangedEventArgs e)
        {
            var item = e.Item;
            if (item is null || item.Status != InstallationInstanceItemStatus.Actioning)
            {
                base.DownloadInstallServiceItemChangedInternal(sender, e);
            }
        }

        /// <summary>
        /// Drops fragment-detection, fragment, install and uninstall messages; every other message
        /// type is forwarded to the base handler.
        /// </summary>
        protected override void DownloadInstallServiceNewMessageInternal(object sender, InstallationInstanceNewMessageEventArgs e)
        {
            if (e.Message.MessageType != InstallationInstanceMessageType.FragmentDetection &&
                e.Message.MessageType != InstallationInstanceMessageType.FragmentMessage &&
                e.Message.MessageType != InstallationInstanceMessageType.InstallMessage &&
                e.Message.MessageType != InstallationInstanceMessageType.UninstallMessage)
            {
                base.DownloadInstallServiceNewMessageInternal(sender, e);
            }
        }
    }
}
