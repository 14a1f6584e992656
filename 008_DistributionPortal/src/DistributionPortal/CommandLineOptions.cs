/*
 * Turns the command-line arguments into three settings: an offline flag, the manifest execution
 * context and a signature-verification flag. -skip-update is honoured everywhere. The environment
 * options and -noverifysignature are parsed only when the machine's Active Directory domain name
 * ends with one of two fixed suffixes, and there a missing environment is asked for through
 * ChooseEnvironmentDialog. Whatever remains unset falls back to Prod at the end. Any exception
 * while parsing prints the formatted error to the console, sends an ENTER keystroke and ends the
 * process with exit code 1, so a constructed instance always holds a completed parse.
 */
using System;

namespace DistributionPortal
{
    public class CommandLineOptions : ICommandLineOptions
    {
        /// <summary>
        /// Null makes ParseCommandLine read Environment.GetCommandLineArgs(), whose first element
        /// is the executable path; that element is scanned like any other argument.
        /// </summary>
        public CommandLineOptions() : this(null)
        {
        }

        /// <summary>
        /// Command-line arguments are an advanced, unsupported feature intended for support and debugging purposes.
        /// The behavior of these parameters may change at any time without notice.
        /// 
        /// With this understanding, the valid parameters are:
        /// 
        /// -skip-update
        ///    Run offline.
        /// 
        /// The following parameters are only honoured in a development domain:
        /// 
        /// -dev  
        /// -test
        /// -staging
        /// -prod
        /// -oldprod
        ///   Select the manifest environment.
        /// 
        /// -manifest:[dev|test|staging|prod|oldprod]
        ///   Select the manifest environment by name.
        /// 
        /// -noverifysignature
        ///   Sets NoVerifySignature.
        /// 
        /// Only one environment may be selected; the default is prod.
        /// 
        /// Clients should not depend on these parameters - for debugging purposes only!
        /// </summary>
        public CommandLineOptions(string[] commandLineArgs)
        {
            try
            {

                ParseCommandLine(commandLineArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine();
                // The exception message is passed as the format argument of the resource string,
                // which FormatWithErrorCode has already suffixed with a four-digit INST error
                // code.
                Console.WriteLine(Errors.ApplicationError_InvalidCommandLineParameters, ex.Message);
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                Environment.Exit(1);
            }
        }
        
        public ExecutionContext ManifestExecutionContext { get; private set; }

        public bool IsOffline { get; set; }

        public bool NoVerifySignature { get; private set; } = false;

        private void ParseCommandLine(string[] commandLineArgs = null)
        {
            if (commandLineArgs == null)
            {
                commandLineArgs = Environment.GetCommandLineArgs();
            }
            
            // The comparison is exact apart from case: -SKIP-UPDATE sets IsOffline, but
            // -skip-update:x does not.
            foreach (string arg in commandLineArgs)
            {
                if (String.Equals(arg, "-skip-update", StringComparison.OrdinalIgnoreCase))
                {
                    IsOffline = true;
                }
            }

            // The various debugging command-line parameters are only available from a dev environment
            bool isDevEnvironment = false;
            // Any exception from the domain lookup is swallowed and leaves isDevEnvironment false,
            // so the debug options are then not read at all.
            try
            {
                var domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                isDevEnvironment = domain.Name.ToLower().EndsWith("obnevio.example") || domain.Name.ToLower().EndsWith("telteno.example");
            }
            catch { }
            
            if (isDevEnvironment)
            {
                ParseDebugParameters(commandLineArgs);

                // No environment on the command line: let the developer choose one.
                if (ManifestExecutionContext == ExecutionContext.NotSet)
                {
                    using (var dialog = new ChooseEnvironmentDialog())
                    {
                        dialog.ShowDialog();
                        // Closing the dialog without pressing a button leaves GetEnv() empty; that
                        // argument does not match the pattern, so the context stays NotSet and
                        // becomes Prod below.
                        ParseDebugParameters(new[] { dialog.GetEnv() });
                    }
                }
            }

            // Set defaults or take necessary next steps, since we've now parsed the arguments we're ready to act on them.
            ApplyDefaultsForUnspecifiedParameters(commandLineArgs);
        }

        private void ApplyDefaultsForUnspecifiedParameters(string[] commandLineArgs)
        {

            // Runs last, so Prod also applies outside a dev domain, where ParseDebugParameters
            // never runs.
            if (ManifestExecutionContext == ExecutionContext.NotSet)
            {
                ManifestExecutionContext = ExecutionContext.Prod;
            }            
        }

        private void ParseDebugParameters(string[] commandLineArgs)
        {
            foreach (string arg in commandLineArgs)
            {
                // The match is unanchored and the letters must be lowercase. "-manifest:test"
                // gives group 1 "-manifest" and group 2 "test"; "x-dev" still matches "-dev";
                // "-Dev" does not match at all.
                var match = System.Text.RegularExpressions.Regex.Match(arg, "(-[a-z]+)(?::(.*))?");
                if (match.Success)
                {
                    var option = match.Groups[1].Value.ToLower();
                    // Groups.Count is 3 for this pattern whether or not ":value" is present. When
                    // it is absent, group 2's Value is an empty string, which
                    // StringToExecutionContext rejects.
                    var valueString = match.Groups.Count > 2 ? match.Groups[2].Value : null;

                    switch (option)
                    {
                        case "-dev":
                            {
                                SetManifestExecutionContext(ExecutionContext.Dev);
                            }
                            break;

                        case "-test":
                            {
                                SetManifestExecutionContext(ExecutionContext.Test);
                            }
                            break;

                        case "-staging":
                            {
                                SetManifestExecutionContext(ExecutionContext.Staging);
                            }
                            break;

                        case "-prod":
                            {
                                SetManifestExecutionContext(ExecutionContext.Prod);
                            }
                            break;

                        case "-oldprod":
                            {
                                SetManifestExecutionContext(ExecutionContext.OldProd);
                            }
                            break;

                        case "-noverifysignature":
                            NoVerifySignature = true;
                            break;

                        case "-manifest":
                            if (valueString == null)
                            {
                                throw new ArgumentException("The -manifest parameter must use the format: -manifest:<context>", option);
                            }

                            SetManifestExecutionContext(StringToExecutionContext(valueString, option));
                            break;
                    }
                }
            }

        }

        private void SetManifestExecutionContext(ExecutionContext context)
        {
            // Repeating the same context, as in "-dev -manifest:dev", is accepted. A second,
            // different context throws, and the constructor then exits the process.
            if (ManifestExecutionContext != ExecutionContext.NotSet && ManifestExecutionContext != context)
            {
                throw new ArgumentException("Only one of the following parameters can be set: -local, -dev, -test, -staging, -manifest, -oldprod");
            }

            this.ManifestExecutionContext = context;
        }

        /// <summary>
        /// Case-insensitive, so "STAGING" maps to Staging; any other value throws with
        /// parameterName as the argument name.
        /// </summary>
        private ExecutionContext StringToExecutionContext(string str, string parameterName = null)
        {
            switch (str.ToLower())
            {
                case "dev":
                    return ExecutionContext.Dev;
                case "test":
                    return ExecutionContext.Test;
                case "staging":
                    return ExecutionContext.Staging;
                case "prod":
                    return ExecutionContext.Prod;
                case "oldprod":
                    return ExecutionContext.OldProd;
                default:
                    throw new ArgumentException("'" + str + "' is not a valid value for " + parameterName + ". Value must be: dev, test, staging, prod, oldprod.",
                                                parameterName);
            }
        }
    }
}
