/*
 * Wraps another ICommandLineOptions and exposes each of its settings unchanged through read-only
 * properties.
 */
using RalsaVia.Abstraction;

namespace RalsaVia.CLI
{
    public class CommandLineOptionsAdapter : ICommandLineOptions
    {
        private readonly ICommandLineOptions _commandLineOptions;
        public CommandLineOptionsAdapter(ICommandLineOptions commandLineOptions)
        {
            _commandLineOptions = commandLineOptions;
        }
        public bool BypassLicenseAgreement => _commandLineOptions.BypassLicenseAgreement;

        public ExecutionContext ReleaseFeedExecutionContext => _commandLineOptions.ReleaseFeedExecutionContext;

        public ExecutionContext SupportSiteApiExecutionContext => _commandLineOptions.SupportSiteApiExecutionContext;

        public bool UseSimulatedInstalledApps => _commandLineOptions.UseSimulatedInstalledApps;
        public bool NoVerifySignature => _commandLineOptions.NoVerifySignature;

        /// <summary>
        /// Only this property uses the null-conditional operator, so it yields null when no options
        /// object was given, while the other properties would throw.
        /// </summary>
        public string[] CommandLineArgs => _commandLineOptions?.CommandLineArgs;
    }
}
