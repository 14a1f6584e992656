/*
 * Reads the process arguments into settings: an execution context for each of two remote APIs,
 * plus flags for simulated installed apps, skipping signature checks and bypassing the license
 * agreement. The constructor does the parsing. Hidden options are read only when the machine's
 * Active Directory domain ends in one of two fixed suffixes. Afterwards, any context still unset
 * becomes Prod. Each context may be set to only one value, and a conflicting value throws. The
 * constructor catches every exception from parsing, prints it to the console and ends the process
 * with exit code 1.
 */
using RalsaVia.Abstraction;
using RalsaVia.Properties;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;

namespace RalsaVia
{
    public class CommandLineOptions : ICommandLineOptions
    {
        /// <summary>
        /// Passing null makes ParseCommandLine take the arguments from
        /// Environment.GetCommandLineArgs instead.
        /// </summary>
        public CommandLineOptions() : this(null) { }

        public CommandLineOptions(string[] commandLineArgs)
        {
            try
            {
                ParseCommandLine(commandLineArgs);
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine();
                // For an ArgumentException, ParamName goes into the localized format string, and
                // only the text before the first newline of Message is printed.
                // ArgumentException.Message adds the parameter name on a later line, and that line
                // would otherwise repeat it.
                if (e is ArgumentException)
                {
                    Console.WriteLine(Errors.ApplicationError_InvalidCommandLineParameters, ((ArgumentException)e).ParamName);
                    Console.WriteLine(e.Message.Substring(0, e.Message.IndexOf(Environment.NewLine)));
                }
                else
                {
                    Console.WriteLine(e.Message);
                }

                // Sends an Enter keystroke to whichever window is active, then ends the process.
                // The constructor therefore never returns a half-parsed object.
                SendKeys.SendWait("{ENTER}");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Set only by -iagreetolicenseagreement, which is parsed only on machines in the matching
        /// domains; otherwise it stays false.
        /// </summary>
        public bool BypassLicenseAgreement { get; private set; }

        /// <summary>
        /// The execution context to call Release Feed API
        /// </summary>
        public ExecutionContext ReleaseFeedExecutionContext { get; private set; }

        /// <summary>
        /// The execution context to call Support Site API
        /// </summary>
        public ExecutionContext SupportSiteApiExecutionContext { get; private set; }

        /// <summary>
        /// Whether to use simulated installed apps.
        /// </summary>
        public bool UseSimulatedInstalledApps { get; private set; }

        public bool NoVerifySignature { get; private set; }

        /// <summary>
        /// Holds the arguments without the executable path when they come from the environment. An
        /// array passed to the constructor is stored as given, without dropping its first element.
        /// </summary>
        public string[] CommandLineArgs { get; private set; }

        private void ParseCommandLine(string[] commandLineArgs = null)
        {
            if (commandLineArgs == null)
            {
                commandLineArgs = Environment.GetCommandLineArgs();

                // skip 1st command line parameter because it is the path to the installer executable
                CommandLineArgs = commandLineArgs.Skip(1).ToArray();
            }
            else
            {
                CommandLineArgs = commandLineArgs;
            }

            // Check whether the machine is joined to a company domain, which we use as a proxy for internal employees
            var isEmployee = false;
            try
            {
                // GetCurrentDomain throws on a machine that is not joined to a domain; the empty
                // catch then leaves isEmployee false. The domain name is lower-cased and compared
                // by suffix only.
                var domain = Domain.GetCurrentDomain();
                isEmployee = domain.Name.ToLower().EndsWith("obnevio.com") ||
                    domain.Name.ToLower().EndsWith("corp-demos.example");
            }
            catch { }

            // only parse hidden debug parameters if we are internal employees
            if (isEmployee)
            {
                ParseDebugParameters(commandLineArgs);
            }

            // Defaults are applied after the debug options, so the setters' NotSet check sees only
            // explicit choices. On machines outside the matching domains, both contexts always end
            // as Prod.
            ApplyDefaultsForUnspecifiedParameters();
        }

        private void ApplyDefaultsForUnspecifiedParameters()
        {
            if (SupportSiteApiExecutionContext == ExecutionContext.NotSet)
            {
                SupportSiteApiExecutionContext = ExecutionContext.Prod;
            }

            if (ReleaseFeedExecutionContext == ExecutionContext.NotSet)
            {
                ReleaseFeedExecutionContext = ExecutionContext.Prod;
            }
        }

        /// <summary>
        /// Each argument is matched against a dash followed by lowercase letters, with optional
        /// text after a colon. For example, "-releasefeed:staging" gives fieldName "-releasefeed"
        /// and value "staging". Arguments that match no case, or do not match the pattern at all,
        /// are ignored without error.
        /// </summary>
        private void ParseDebugParameters(string[] commandLineArgs)
        {
            foreach (string commandLineArg in commandLineArgs)
            {
                // support options without arguments (e.g. -dev) and with arguments (e.g. -releasefeed:staging)
                Match match = Regex.Match(commandLineArg, @"(-[a-z]+)(?::(.*))?");
                if (match.Success)
                {
                    string fieldName = match.Groups[1].Value.ToLower();
                    string value = match.Groups.Count > 2 ? match.Groups[2].Value : null;
                    switch (fieldName)
                    {
                        // These shorthand options set both contexts at once. Combining "-dev" with
                        // "-releasefeed:prod" makes the second setter call see Dev, which differs
                        // from Prod, so it throws NotSupportedException. Repeating the same
                        // context is allowed.
                        case "-dev":
                            SetReleaseFeedExecutionContext(ExecutionContext.Dev);
                            SetSupportSiteApiExecutionContext(ExecutionContext.Dev);
                            break;

                        case "-test":
                            SetReleaseFeedExecutionContext(ExecutionContext.Test);
                            SetSupportSiteApiExecutionContext(ExecutionContext.Test);
                            break;

                        case "-staging":
                            SetReleaseFeedExecutionContext(ExecutionContext.Staging);
                            SetSupportSiteApiExecutionContext(ExecutionContext.Staging);
                            break;

                        case "-oldprod":
                            SetReleaseFeedExecutionContext(ExecutionContext.OldProd);
                            SetSupportSiteApiExecutionContext(ExecutionContext.OldProd);
                            break;

                        case "-simulateinstalledapps":
                            UseSimulatedInstalledApps = true;
                            break;

                        case "-noverifysignature":
                            NoVerifySignature = true;
                            break;

                        case "-iagreetolicenseagreement":
                            BypassLicenseAgreement = true;
                            break;

                        // Sets only the release feed context. StringToExecutionContext lower-cases
                        // the value, so "-releasefeed:Staging" selects Staging.
                        case "-releasefeed":
                            if (value == null)
                            {
                                throw new ArgumentException($"The -releasefeed parameter must use format: -releasefeed:<context>", "-releasefeed");
                            }

                            SetReleaseFeedExecutionContext(StringToExecutionContext(value, fieldName));
                            break;

                        case "-supportsiteapi":
                            if (value == null)
                            {
                                throw new ArgumentException($"The -supportsiteapi parameter must use the format: -supportsiteapi:<context>", "-supportsiteapi");
                            }

                            SetSupportSiteApiExecutionContext(StringToExecutionContext(value, fieldName));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A context can change only from NotSet, or to the value it already holds. Any other
        /// change throws, and the constructor turns that into console output and exit code 1.
        /// </summary>
        private void SetReleaseFeedExecutionContext(ExecutionContext context)
        {
            if (ReleaseFeedExecutionContext != ExecutionContext.NotSet && ReleaseFeedExecutionContext != context)
            {
                throw new NotSupportedException($"Only one of the following parameters can be set: -local, -dev, -test, -releasefeed");
            }

            ReleaseFeedExecutionContext = context;
        }

        private void SetSupportSiteApiExecutionContext(ExecutionContext context)
        {
            if (SupportSiteApiExecutionContext != ExecutionContext.NotSet && SupportSiteApiExecutionContext != context)
            {
                throw new NotSupportedException($"Only one of the following parameters can be set: -local, -dev, -test, -supportsiteapi");
            }

            SupportSiteApiExecutionContext = context;
        }

        /// <summary>
        /// Accepts dev, test, staging, prod and oldprod in any letter case. Anything else throws
        /// ArgumentException with parameterName as ParamName, which the constructor prints through
        /// the invalid-parameters format string.
        /// </summary>
        private ExecutionContext StringToExecutionContext(string str, string parameterName)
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
                    throw new ArgumentException(
                        $"'{str}' is not a valid value for {parameterName}. Value must be: dev, test, local, prod, or offline.",
                        parameterName);
            }
        }
    }
}
