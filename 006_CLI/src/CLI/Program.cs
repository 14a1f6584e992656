/*
 * Builds a root command from six subcommands, parses the process arguments against it and returns
 * the exit code produced by invoking the parsed result.
 */
using System.CommandLine;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            Command rootCmd = new RootCommand(Resource.AppDesc);
            rootCmd.Add(new CLIDownloadProductCommand().DefineCommand());
            rootCmd.Add(new CLIInstallLocalPackageCommand().DefineCommand());
            rootCmd.Add(new CLIInstallProductCommand().DefineCommand());
            rootCmd.Add(new CLIRepairProductCommand().DefineCommand());
            rootCmd.Add(new CLISetupLFInstallerCommand().DefineCommand());
            rootCmd.Add(new CLIUninstallProductCommand().DefineCommand());

            // Parsing happens only after every subcommand is added, so all of them are recognised.
            ParseResult parseResult = rootCmd.Parse(args);
            return await parseResult.InvokeAsync();
        }
    }
}
