/*
 * Provides fixed command-line options for the CLI: the license agreement is bypassed, no arguments
 * or simulated apps are used, and signature checks stay on. The release-feed and support-site
 * contexts share one execution context chosen by the constructor.
 */
using RalsaVia.Abstraction;
using System;

namespace RalsaVia.CLI
{
    internal class CLICommandLineOptions : ICommandLineOptions
    {
        public bool BypassLicenseAgreement => true;

        private readonly RalsaVia.Abstraction.ExecutionContext _context = RalsaVia.Abstraction.ExecutionContext.Prod;

        public ExecutionContext ReleaseFeedExecutionContext => _context;

        public ExecutionContext SupportSiteApiExecutionContext => _context;

        public string[] CommandLineArgs => new string[] { };

        public bool UseSimulatedInstalledApps => false;
        public bool NoVerifySignature => false;

        public CLICommandLineOptions(string env = null) 
        {
            if (env != null)
            {
                // Matching ignores surrounding whitespace and case, so " Staging " selects
                // Staging; a null or unrecognised value, such as "prod", keeps the Prod default
                // set by the field initializer.
                switch (env.Trim().ToLower())
                {
                    case "dev":
                        _context = RalsaVia.Abstraction.ExecutionContext.Dev;
                        break;
                    case "test":
                        _context = RalsaVia.Abstraction.ExecutionContext.Test;
                        break;
                    case "staging":
                        _context = RalsaVia.Abstraction.ExecutionContext.Staging;
                        break;
                    case "oldprod":
                        _context = RalsaVia.Abstraction.ExecutionContext.OldProd;
                        break;
                    default:
                        break;
                }
            }

        }
    }
}
