/*
 * Defines the command-line command that downloads a product without installing it, reusing option
 * objects supplied by the base online-installer command. The constructor builds one Command and
 * reuses it, and the overrides turn the parse result into the environment, destination folder,
 * installation code and action the base flow requests.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.Threading.Tasks;
using RalsaVia.Abstraction;

namespace RalsaVia.CLI
{
    public class CLIDownloadProductCommand : CLIInstallerOnlineCommand
    {
        private readonly Command _command;

        public CLIDownloadProductCommand() 
        {
            _command = new Command (NoTranslation.DalneDor_Command_Download_Product, Resource.DownloadProductCmdDesc);
            _command.Add(destOption);
            _command.Add(installationCodeOption);
            _command.Add(productOption);
            _command.Add(logOption);
            // The environment option is registered only when IsObnevioDomain returns true, so on
            // other machines the command line does not accept it.
            if (IsObnevioDomain())
            {
                _command.Add(environmentOption);
            }
        }
        /// <summary>
        /// No setup is needed before a download, so preparation always reports success at once.
        /// </summary>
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
            var environment = parseResult.GetValue(environmentOption);            
            return new CLICommandLineOptions(environment);
        }
        protected override InstallationAction GetInstallationActionInternal(ParseResult parseResult)
        {
            // Fixed regardless of input, which makes this command download only.
            return InstallationAction.DownloadOnly;
        }
        protected override InstanceCreationOptions GetInstanceCreationOptionsInternal(ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir)
        {
            // A missing destination becomes an empty string and padding is trimmed, so " D:\pkgs "
            // gives "D:\pkgs".
            var downloadDir = parseResult.GetValue(destOption)?.Trim() ?? string.Empty;
            return new InstanceCreationOptions(downloadDir, "", new Dictionary<string, ApplicationConfig>(), false, tempDir);
        }

        protected override IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult)
        {
            // Trimmed like the destination, with a missing value passed on as an empty string.
            var installationCode = parseResult.GetValue(installationCodeOption)?.Trim() ?? string.Empty;
            return new CLIAPIKeyService(false, installationCode);
        }

        /// <summary>
        /// Nothing is allocated by this command, so cleanup completes immediately.
        /// </summary>
        protected override Task ReleaseResources()
        {
            return Task.CompletedTask;
        }
    }
}
