/*
 * Builds the command that installs a product obtained online, named by the product option and
 * authorised by a required installation code. The product lookup is inherited from
 * CLIInstallerOnlineCommand. This class turns the licensing, central configuration and
 * install-directory options into a single ApplicationConfig keyed by ProductID. It validates that
 * config in online mode and wraps it in InstanceCreationOptions for a non-local install. The
 * environment option is offered only when IsObnevioDomain returns true.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    public class CLIInstallProductCommand : CLIInstallerOnlineCommand
    {
        private readonly Command _command;

        public CLIInstallProductCommand() : base()
        {
            // Unlike the local-package command, this one takes activationKeyOption,
            // installationCodeOption and productOption, and reads licensingModeOption rather than
            // localLicensingModeOption.
            _command = new Command(name: NoTranslation.DalneDor_Command_Install_Product, description: Resource.InstallProductCmdDesc)
            {
                acceptLicenseAgreementOption,
                agreeToRequistesOption,
                installationCodeOption,
                productOption,
                activationKeyOption,
                centralConfigFileOption,
                licenseAppOption,
                licenseDatabaseOption,
                licenseFileOption,
                licenseNoSslOption,
                licenseServerOption,
                licensingModeOption,
                logOption,
                tempFolderOption,
                installDirOption,
                installDir32Option
            };
            // Checked once at construction, so the environment option is either part of this
            // command for its whole lifetime or never.
            if(IsObnevioDomain())
            {
                _command.Add(environmentOption);
            }
        }

        protected override Task<bool> Prepare(ParseResult parseResult)
        {
            return Task.FromResult(true);
        }

        protected override Command CreateCommandInternal()
        {
            return _command;
        }

        protected override ICommandLineOptions GetCommandLineOptionsInternal(ParseResult parseResult)
        {
            // The environment value is the only argument given to CLICommandLineOptions here; the
            // other commands construct it with none.
            var environment = parseResult.GetValue<string>(environmentOption);
            return new CLICommandLineOptions(environment);
        }

        protected override InstallationAction GetInstallationActionInternal(ParseResult parseResult)
        {
            return InstallationAction.Install;
        }

        protected override InstanceCreationOptions GetInstanceCreationOptionsInternal(ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir)
        {
            Dictionary<string, ApplicationConfig> items = new Dictionary<string, ApplicationConfig>();
            var productId = applicationItem.ProductID;

            // Left untrimmed because it is both parsed for this product below and forwarded
            // unchanged as centralConfigFile.
            var plaintextCentralConfig = parseResult.GetValue<string>(centralConfigFileOption);
            var installDir = parseResult.GetValue<string>(installDirOption)?.Trim() ?? string.Empty;
            var installDir32 = parseResult.GetValue<string>(installDir32Option)?.Trim() ?? string.Empty;
            var applicationConfig = new ApplicationConfig()
            {
                LicensingMode = GetCLILicensingMode(parseResult.GetValue<string>(licensingModeOption)),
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
            // Same sequence as the local-package command: locations from central config are merged
            // in, shown, and then Validate checks the result, here with isOffline false because
            // this install goes online.
            AddCustomLocationFromCentralConfig(applicationConfig);
            ShowCustomLocation(applicationItem, applicationConfig);
            Validate(applicationConfig, isOffline: false);
            items.Add(productId, applicationConfig);
            // The download path is empty and isLocalPackage is false; only the single product
            // entry, the central config file and the temp directory are supplied.
            return new InstanceCreationOptions(
                downloadPath: string.Empty,
                centralConfigFile: plaintextCentralConfig,
                configuration: items,
                isLocalPackage: false,
                tempPath: tempDir);
        }

        protected override IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult)
        {
            // The required installation code is trimmed and becomes the API key for an online key
            // service; it falls back to an empty string only if the parsed value is null.
            var installationCode = parseResult.GetValue<string>(installationCodeOption)?.Trim() ?? string.Empty;
            return new CLIAPIKeyService(offline: false, apiKey: installationCode);
        }

        protected override Task ReleaseResources()
        {
            return Task.CompletedTask;
        }
    }
}
