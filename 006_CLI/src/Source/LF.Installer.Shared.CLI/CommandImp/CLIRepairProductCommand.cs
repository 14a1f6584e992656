/*
 * Builds the repair command. The product is found by the inherited lookup, and the installation is
 * set up with an offline key service, no installation code, and an ApplicationConfig that sets
 * only Unattended. No licensing, central configuration or install-directory options are read, and
 * nothing is validated before the InstanceCreationOptions are returned.
 */
using RalsaVia.Abstraction;
using System.Collections.Generic;
using System.CommandLine;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    public class CLIRepairProductCommand : CLIInstallerOnlineCommand
    {
        private readonly Command _command;

        public CLIRepairProductCommand() : base()
        {
            _command = new Command(name: NoTranslation.DalneDor_Command_Repair_Product, description: Resource.RepairProductCmdDesc)
            {
                productOption,
                logOption,
                tempFolderOption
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

        /// <summary>
        /// Offline with an empty code, since this command does not take installationCodeOption.
        /// </summary>
        protected override IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult)
        {
            string installationCode = string.Empty;
            return new CLIAPIKeyService(offline: true, installationCode);
        }

        protected override ICommandLineOptions GetCommandLineOptionsInternal(ParseResult parseResult)
        {
            return new CLICommandLineOptions();
        }

        protected override InstallationAction GetInstallationActionInternal(ParseResult parseResult)
        {
            // Selects the repair action; the instance setup below is the same as the uninstall
            // command's.
            return InstallationAction.Repair;
        }

        /// <summary>
        /// The config entry carries only Unattended, the central config file and download path are
        /// passed as empty strings, and tempDir comes straight from the caller.
        /// </summary>
        protected override InstanceCreationOptions GetInstanceCreationOptionsInternal(ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir)
        {
            Dictionary<string, ApplicationConfig> items = new Dictionary<string, ApplicationConfig>();
            var productId = applicationItem.ProductID;
            var applicationConfig = new ApplicationConfig()
            {
                Unattended = true
            };
            items.Add(productId, applicationConfig);
            return new InstanceCreationOptions(
                downloadPath: string.Empty,
                centralConfigFile: string.Empty,
                configuration: items,
                isLocalPackage: false,
                tempPath: tempDir);
        }

        protected override Task ReleaseResources()
        {
            return Task.CompletedTask;
        }
    }
}
