/*
 * Builds the uninstall command, which takes only the product and log options. It replaces the
 * inherited product lookup with one that reports a missing product as not installed. The chosen
 * item goes into InstanceCreationOptions with a bare unattended ApplicationConfig and an offline
 * key service without an installation code, and the action is Uninstall.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    public class CLIUninstallProductCommand : CLIInstallerOnlineCommand
    {
        private readonly Command _command;

        public CLIUninstallProductCommand() : base()
        {
            // No temp folder option is offered, yet the tempDir handed to
            // GetInstanceCreationOptionsInternal is still passed on.
            _command = new Command(name: NoTranslation.DalneDor_Command_Uninstall_Product, description: Resource.UninstallProductCmdDesc)
            {
                productOption,
                logOption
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
        /// Follows the same steps as the base lookup and differs only in the messages printed: an
        /// empty list and a missing match are both reported as a product that is not installed.
        /// </summary>
        protected override async Task<IApplicationItem> GetApplicationItemInternalAsync(ParseResult parseResult)
        {
            var productID = parseResult.GetValue<string>(productOption)?.Trim() ?? string.Empty;
            var applications = (await DependencyInjector.GetService<IApplicationsService>().GetApplications()).OrderBy(x => x.ProductID);
            // An empty application list prints a message and returns null without listing
            // anything.
            if (applications == null || applications.Count()==0)
            {
                Console.WriteLine(Resource.SkipNotInstalledProductMsg);
                return null;
            }
            // Case-insensitive match, so "abc" finds "ABC"; if nothing matches, selectedItem stays
            // null and is still returned after the list is printed.
            var selectedItem = applications.Where(x => string.Compare(x.ProductID, productID, true) == 0).FirstOrDefault();
            if (selectedItem is null)
            {
                Console.WriteLine(Resource.SkipNotInstalledProductAndAppListMsg);
                // Width is the longest ProductID plus 4: for IDs "X1" and "PRODUCT7" it is 12, so
                // "X1:" gets nine spaces before the application name.
                int maxLength = applications.OrderByDescending(x => x.ProductID.Length).First().ProductID.Length;
                foreach (var application in applications)
                {
                    Console.WriteLine((application.ProductID + ":").PadRight(maxLength + 4, ' ') + application.ApplicationName);
                }
            }
            return selectedItem;
        }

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
            return InstallationAction.Uninstall;
        }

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
