/*
 * Runs one download, install, uninstall or repair from a parsed command line and reports its
 * progress on the console. DefineCommand attaches HandleAsync as the command's action.
 * HandleInternalAsync registers the logger, API key, licensing config and option services in
 * DependencyInjector, then asks the subclass for the action, application item and creation
 * options. It then creates and continues a single instance and polls until the instance completes.
 * Messages and progress events from the download service become console headings and dot bars, and
 * the final message sets _succeeded, which becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalsaVia.CLI
{
    /// <summary>
    /// Subclasses supply the command's shape and per-command values through the abstract methods,
    /// and the base class owns the run loop and console output. The counters and flags below are
    /// instance state with no reset, so each object serves a single run.
    /// </summary>
    public abstract class CLIInstallerCommand
    {
        #region Common Options
        /// <summary>
        /// These option fields are built once in the constructor, and only the ones a subclass
        /// attaches to its command take part in parsing.
        /// </summary>
        protected readonly Option<bool?> acceptLicenseAgreementOption;
        protected readonly Option<bool?> agreeToRequistesOption;
        protected readonly Option<string> logOption;
        protected readonly Option<string> tempFolderOption;
        protected readonly Option<string> licensingModeOption;
        protected readonly Option<string> localLicensingModeOption;
        protected readonly Option<string> licenseFileOption;
        protected readonly Option<string> activationKeyOption;
        protected readonly Option<string> licenseServerOption;
        protected readonly Option<string> licenseDatabaseOption;
        protected readonly Option<bool> licenseNoSslOption;
        protected readonly Option<Guid?> licenseAppOption;
        protected readonly Option<string> centralConfigFileOption;
        protected readonly Option<string> environmentOption;
        protected readonly Option<string> destOption;
        protected readonly Option<string> packagePathOption;
        protected readonly Option<string> installDirOption;
        protected readonly Option<string> installDir32Option;
        #endregion
        /// <summary>
        /// Shared between the Ctrl+C handler, which cancels it, and the polling loop in
        /// HandleInternalAsync, which watches its wait handle.
        /// </summary>
        protected CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Number of progress dots already printed for _previousAction, so each update prints only
        /// the new ones.
        /// </summary>
        private long _dotCount = 0L;
        private string _previousAction = string.Empty;
        /// <summary>
        /// Latched once any item reports canceling, and never cleared, so progress output stays off
        /// for the rest of the run.
        /// </summary>
        private bool _isCanceling;
        /// <summary>
        /// Makes LogApplication print the application's display name at most once.
        /// </summary>
        protected bool _applicationLogged;
        /// <summary>
        /// Set while extraction runs so that no progress dots are drawn. It is cleared by download
        /// start, extraction failure and action start.
        /// </summary>
        protected bool IsExtracting = false;
        /// <summary>
        /// Written from the download service's event handlers and read by HandleAsync after polling
        /// ends. volatile makes those writes visible to that read.
        /// </summary>
        protected volatile bool _succeeded;

        public CLIInstallerCommand()
        {
            // Required with zero arity, so on a command that has this flag the parser rejects
            // input that omits it, and the flag takes no value.
            this.acceptLicenseAgreementOption = new Option<bool?>(
                NoTranslation.DalneDor_Option_AcceptLicenseAgreement, NoTranslation.DalneDor_Option_AcceptLicenseAgreement_Alias)
            {
                Description = Resource.AcceptLicenseAgreementOptDesc,
                Required = true,
                Arity = ArgumentArity.Zero
            };

            this.agreeToRequistesOption = new Option<bool?>(
                NoTranslation.DalneDor_Option_AgreeToRequistes, NoTranslation.DalneDor_Option_AgreeToRequistes_Alias)
            {
                Description = Resource.AgreeToRequistesOptDesc,
                Required = true,
                Arity = ArgumentArity.Zero
            };

            this.logOption = new Option<string>(
                NoTranslation.DalneDor_Option_Log, NoTranslation.DalneDor_Option_Log_Alias)
            {
                Description = Resource.LogOptDesc,
                Required = false,
                Arity = ArgumentArity.ExactlyOne
            };

            this.tempFolderOption = new Option<string>(
                NoTranslation.DalneDor_Option_TempFolder, NoTranslation.DalneDor_Option_TempFolder_Alias)
            {
                Description = Resource.TempFolderOptDesc,
                Required = false,
                Arity = ArgumentArity.ExactlyOne
            };

            // Accepts only the three listed mode strings, and the parser rejects any other value
            // before the handler runs.
            this.licensingModeOption = new Option<string>(
                NoTranslation.DalneDor_Option_LicensingMode, NoTranslation.DalneDor_Option_LicensingMode_Alias)
            {
                Description = Resource.LicensingModeOptDesc,
                Required = false,
            }.AcceptOnlyFromAmong(
                NoTranslation.DalneDor_Option_LicensingMode_Accept_License_File,
                NoTranslation.DalneDor_Option_LicensingMode_Accept_Activation_Key,
                NoTranslation.DalneDor_Option_LicensingMode_Accept_LFDS_Server);

            // Has the same name and alias as licensingModeOption but accepts only the file and
            // LFDS modes, with no activation-key value.
            this.localLicensingModeOption = new Option<string>(
                NoTranslation.DalneDor_Option_LicensingMode, NoTranslation.DalneDor_Option_LicensingMode_Alias)
            {
                Description = Resource.LicensingModeOptDesc,
                Required = false,
            }.AcceptOnlyFromAmong(
                NoTranslation.DalneDor_Option_LicensingMode_Accept_License_File,
                NoTranslation.DalneDor_Option_LicensingMode_Accept_LFDS_Server);

            this.licenseFileOption = new Option<string>(
                NoTranslation.DalneDor_Option_LicenseFile, NoTranslation.DalneDor_Option_LicenseFile_Alias)
            {
                Description = Resource.LicenseFileOptDesc,
                Required = false,
            };

            this.activationKeyOption = new Option<string>(
                NoTranslation.DalneDor_Option_ActivationKey, NoTranslation.DalneDor_Option_ActivationKey_Alias)
            {
                Description = Resource.ActivationKeyOptDesc,
                Required = false,
            };

            this.licenseServerOption = new Option<string>(
                NoTranslation.DalneDor_Option_LicenseServer, NoTranslation.DalneDor_Option_LicenseServer_Alias)
            {
                Description = Resource.LicenseServerOptDesc,
                Required = false,
            };

            this.licenseDatabaseOption = new Option<string>(
                NoTranslation.DalneDor_Option_LicenseDatabase, NoTranslation.DalneDor_Option_LicenseDatabase_Alias)
            {
                Description = Resource.LicenseDatabaseOptDesc,
                Required = false,
            };

            // Zero arity makes this a switch: its presence parses as true and its absence as
            // false.
            this.licenseNoSslOption = new Option<bool>(
                NoTranslation.DalneDor_Option_LicenseNoSsl, NoTranslation.DalneDor_Option_LicenseNoSsl_Alias)
            {
                Description = Resource.LicenseNoSSLOptDesc,
                Required = false,
                Arity = ArgumentArity.Zero
            };

            // The value must parse as a GUID, otherwise parsing fails. When the option is absent
            // the value is null.
            this.licenseAppOption = new Option<Guid?>(
                NoTranslation.DalneDor_Option_LicenseApp, NoTranslation.DalneDor_Option_LicenseApp_Alias)
            {
                Description = Resource.LicenseAppOptDesc,
                Required = false
            };

            this.centralConfigFileOption = new Option<string>(
                NoTranslation.DalneDor_Option_CentralConfigFile, NoTranslation.DalneDor_Option_CentralConfigFile_Alias)
            {
                Description = Resource.CentralConfigDesc,
                Required = false
            };

            // Hidden only removes the option from help output; it is still parsed when supplied.
            this.environmentOption = new Option<string>(
                NoTranslation.DalneDor_Option_Environment, NoTranslation.DalneDor_Option_Environment_Alias)
            {
                Description = Resource.EnvironmentOptDesc,
                Required = false,
                Hidden = true
            };

            // Required, so any command that attaches this option will not reach HandleAsync
            // without a destination.
            this.destOption = new Option<string>(
                NoTranslation.DalneDor_Option_Dest, NoTranslation.DalneDor_Option_Dest_Alias)
            {
                Description = Resource.DestinationOptDesc,
                Required = true,
            };

            this.packagePathOption = new Option<string>(
                NoTranslation.DalneDor_Option_PackagePath, NoTranslation.DalneDor_Option_PackagePath_Alias)
            {
                Description = Resource.PackagePathOptDesc,
                Required = true,
            };
            this.installDirOption = new Option<string>(
                NoTranslation.DalneDor_Option_InstallDir, NoTranslation.DalneDor_Option_InstallDir_Alias)
            {
                Description = Resource.InstallDirOptDesc,
                Required = false,
            };
            this.installDir32Option = new Option<string>(
                NoTranslation.DalneDor_Option_InstallDir32, NoTranslation.DalneDor_Option_InstallDir32_Alias)
            {
                Description = Resource.InstallDir32OptDesc,
                Required = false,
            };
        }

        #region Abstract Methods
        protected abstract Task<bool> Prepare(ParseResult parseResult);
        protected abstract Command CreateCommandInternal();
        protected abstract ICommandLineOptions GetCommandLineOptionsInternal(ParseResult parseResult);
        protected abstract Task<IApplicationItem?> GetApplicationItemInternalAsync(ParseResult parseResult);
        protected abstract InstallationAction GetInstallationActionInternal(ParseResult parseResult);
        protected abstract InstanceCreationOptions GetInstanceCreationOptionsInternal(
            ParseResult parseResult, IApplicationItem applicationItem, ILFDSConfigService lfdsConfigService, string tempDir);
        protected abstract IAPIKeyService GetAPIKeyServiceInternal(ParseResult parseResult);
        protected abstract Task ReleaseResources();
        #endregion

        #region Public / Virtual Methods

        /// <summary>
        /// Falls back to a platform default when no temp folder is given. The full path is used
        /// only for the file check, and the string as typed is returned, so a relative value like
        /// "tmp" is checked as &lt;cwd&gt;/tmp but returned as "tmp". A folder that does not exist
        /// yet is accepted.
        /// </summary>
        protected virtual string GetTempDirectoryInternal(ParseResult parseResult)
        {
            var tempFolder = parseResult.GetValue<string>(this.tempFolderOption);
            if (string.IsNullOrEmpty(tempFolder))
            {
                // C:\Temp\ means nothing on Linux, where the installer's own temp folder is used.
                tempFolder = Environment.OSVersion.Platform == PlatformID.Unix ? PathConstants.TempFolder : @"C:\Temp\";
            }

            var fullPath = Path.GetFullPath(tempFolder);
            // 不接受文件作为临时目录
            if (File.Exists(fullPath))
            {
                // Thrown as a plain ArgumentException, which HandleAsync prints as an error before
                // returning exit code 1.
                throw new ArgumentException(string.Format(Resource.FileNotDirectoryMsg, fullPath));
            }

            return tempFolder;
        }

        /// <summary>
        /// Builds the logger before any other service and writes the start-of-run line to it.
        /// Without the option it logs to PathConstants.LFGetLogsFolder and says so on the console.
        /// </summary>
        protected virtual ILoggerService GetLoggerServiceInternal(ParseResult parseResult)
        {
            var logPath = parseResult.GetValue<string>(this.logOption);
            if (string.IsNullOrEmpty(logPath))
            {
                var defaultLogPath = PathConstants.LFGetLogsFolder;
                Console.WriteLine(logPath ?? string.Format(Resource.LogDefaultDirMsg, defaultLogPath));

                logPath = defaultLogPath;
                var logger = new LoggerService(logPath, Resource.LogName);
                logger.CreateLogsFolder();
                logger.LogRawMessage(Resource.StartRunningCmdMsg);
                return logger;
            }

            // 不接受文件作为目录
            var fullPath = Path.GetFullPath(logPath);
            if (File.Exists(fullPath))
            {
                throw new ArgumentException(string.Format(Resource.FileNotDirectoryMsg, fullPath));
            }

            // The resolved folder is echoed only when it differs from the input, e.g. "logs" run
            // from C:\work prints C:\work\logs.
            if (fullPath != logPath)
            {
                Console.WriteLine(string.Format(Resource.LogDirMsg, fullPath));
            }

            // The logger receives the path as typed, not fullPath, so a relative folder resolves
            // against the current directory.
            var logger2 = new LoggerService(logPath, Resource.LogName);
            logger2.CreateLogsFolder();
            logger2.LogRawMessage(Resource.StartRunningCmdMsg);
            return logger2;
        }

        /// <summary>
        /// Returns a new LFDSConfigService on every call.
        /// </summary>
        protected ILFDSConfigService GetLFDSConfigInternal(ParseResult parseResult)
        {
            return new LFDSConfigService();
        }

        /// <summary>
        /// Matching is case-insensitive after trimming, e.g. " File " gives "file" and then File. A
        /// null, empty or unknown value maps to None.
        /// </summary>
        protected ConfigLicensingMode GetCLILicensingMode(string? mode)
        {
            return (mode?.ToLower()?.Trim() ?? string.Empty) switch
            {
                "file" =>  ConfigLicensingMode.File,
                "key" =>  ConfigLicensingMode.Key,
                "lfds" =>  ConfigLicensingMode.LFDS,
                _ =>  ConfigLicensingMode.None,
            };
        }

        public virtual Command DefineCommand()
        {
            Command command = CreateCommandInternal();

            // The action returns HandleAsync's int, which becomes the process exit code.
            command.SetAction(async (ParseResult parseResult) => await HandleAsync(parseResult));

            return command;
        }

        /// <summary>
        /// Returns 0 or 1. An AggregateException, as thrown by the MSI parameter and Validate
        /// helpers, is printed as a summary plus one line per inner error. Any other exception is
        /// printed as a single error line.
        /// </summary>
        protected async Task<int> HandleAsync(ParseResult parseResult)
        {
            try
            {
                // An event handler cannot await, so ReleaseResources is blocked on here. On a
                // normal run it is also awaited at the end of HandleInternalAsync, so
                // implementations run twice and must tolerate that.
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    ReleaseResources().GetAwaiter().GetResult();
                };

                Console.CancelKeyPress += (s, e) =>
                {
                    // Setting Cancel stops Ctrl+C from killing the process, so the polling loop
                    // can cancel the instance and wait for it to finish.
                    e.Cancel = true;
                    _cancellationTokenSource.Cancel();
                    Console.WriteLine(Resource.CancellingMsg);
                };

                await HandleInternalAsync(parseResult);
                // _succeeded is false unless a final status message set it, so an early return
                // from HandleInternalAsync, such as Prepare returning false, exits with 1 unless a
                // subclass set the flag.
                return _succeeded ? 0 : 1;
            }
            catch (AggregateException ex)
            {
                Console.WriteLine(ex.Message);

                Console.WriteLine();
                foreach (var innerEx in ex.InnerExceptions)
                {
                    Console.WriteLine(string.Format(Resource.ErrorMsg, innerEx.Message));
                    Console.WriteLine();
                }
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(Resource.ErrorMsg, ex.Message));
                return 1;
            }
        }

        private async Task HandleInternalAsync(ParseResult parseResult)
        {
            // Runs before every RegisterService and GetService call below.
            RalsaViaHelper.RegisterDalsavelInstallerServices();

            // Created before Prepare, so an invalid log folder fails the command before any
            // subclass work runs.
            ILoggerService logger = GetLoggerServiceInternal(parseResult);
            DependencyInjector.RegisterService<ILoggerService, LoggerServiceAdapter>(logger);

            // A false result ends the run with no instance created and no services beyond the
            // logger registered.
            bool handled = await Prepare(parseResult);
            if (!handled)
                return;

            var apiKeyService = GetAPIKeyServiceInternal(parseResult);
            DependencyInjector.RegisterService<IAPIKeyService, APIKeyServiceAdapter>(apiKeyService);

            var lfdsConfigService = GetLFDSConfigInternal(parseResult);
            DependencyInjector.RegisterService<ILFDSConfigService, LFDSConfigServiceAdapter>(lfdsConfigService);
            ICommandLineOptions options = GetCommandLineOptionsInternal(parseResult);
            DependencyInjector.RegisterService<ICommandLineOptions, CommandLineOptionsAdapter>(options);

            // Resolved only after the options and config services are registered. Its handlers are
            // attached before the instance is created, so no message from CreateInstance or
            // ContinueInstance is missed.
            IDownloadAndInstallService downloadInstallService = DependencyInjector.GetService<IDownloadAndInstallService>();
            downloadInstallService.NewMessage += DownloadInstallService_NewMessage;
            downloadInstallService.ItemChanged += DownloadInstallService_ItemChanged;

            // The same id is used for creating, continuing and cancelling the instance.
            Guid instanceId = Guid.NewGuid();
            var installationAction = GetInstallationActionInternal(parseResult);
            var applicationItem = await GetApplicationItemInternalAsync(parseResult);
            // A missing item or an empty package path ends the run without output here.
            if (applicationItem == null || applicationItem.PackagePath == string.Empty)
            {
                return;
            }

            // temp folder
            var tempDir = this.GetTempDirectoryInternal(parseResult);
            var instanceOptions = GetInstanceCreationOptionsInternal(parseResult, applicationItem, lfdsConfigService, tempDir);

            // Only the download command prints the resolved download path. A null DownloadPath
            // makes GetFullPath throw, which HandleAsync reports.
            if (this is CLIDownloadProductCommand)
            {
                try
                {
                    var directory = Path.GetFullPath(instanceOptions.DownloadPath!);
                    Console.WriteLine(string.Format(Resource.DownloadPathMsg, directory));
                }
                catch (Exception)
                {
                    throw;
                }

            }

            // Each run creates exactly one instance with one action and one application item.
            downloadInstallService.CreateInstance(instanceId, new[] { installationAction }, new[] { applicationItem });
            downloadInstallService.ContinueInstance(instanceId, instanceOptions);

            var token = _cancellationTokenSource.Token;
            // Polls roughly every 100 ms. Once the token is cancelled, WaitOne returns at once, so
            // CancelInstance is called on every pass until the instance reports IsComplete.
            while (true)
            {
                if (downloadInstallService.GetInstance().IsComplete)
                {
                    break;
                }

                if (token.WaitHandle.WaitOne(100))
                {
                    downloadInstallService.CancelInstance(instanceId);
                }
            }

            // Reached only when nothing above threw, and the container is disposed after the
            // subclass releases its resources.
            await ReleaseResources();
            DependencyInjector.DisposeServices();
        }

        /// <summary>
        /// Each entry is split at its first '=', then the key is trimmed and upper-cased and the
        /// value trimmed. For example "installdir = C:\a=b" gives INSTALLDIR with value "C:\a=b".
        /// An entry with no '=' is an error. A repeated key keeps its first value, though later
        /// copies are still validated. All errors are collected and thrown together, and an empty
        /// array yields an empty dictionary.
        /// </summary>
        protected Dictionary<string, string?> GetAndValidateMSIParameters(string[] msiParameters)
        {
            var errors = new List<Exception>();
            var parameters = new Dictionary<string, string?>();

            foreach (var param in msiParameters)
            {
                var kv = param.Split(new[] { '=' }, 2);
                if (kv.Length < 2)
                {
                    errors.Add(new ArgumentException(string.Format(Resource.MSIArgFormatInvalidMsg, param)));
                    continue;
                }

                var key = kv[0].Trim().ToUpper();
                var value = kv[1].Trim();
                try
                {
                    // If GetMSIParameter returns null, the GetValue call below throws, and the
                    // catch records that as this entry's error.
                    var msiParameter = MSIParameterHelper.GetMSIParameter(key, value)!;
                    if (!parameters.TryGetValue(key, out var _))
                    {
                        parameters.Add(key, msiParameter.GetValue());
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }
            }

            // Errors are collected before throwing, so one run reports every bad parameter.
            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
            }

            return parameters;
        }

        /// <summary>
        /// Asks Active Directory for the machine's domain and compares its lower-cased name against
        /// two fixed suffixes, so subdomains match too. Any failure, including an unjoined machine,
        /// gives false.
        /// </summary>
        protected bool IsObnevioDomain()
        {
            var isObnevioDomain = false;
            try
            {
                Domain domain = Domain.GetCurrentDomain();
                isObnevioDomain = domain.Name.ToLower().EndsWith("corp.example") || domain.Name.ToLower().EndsWith("showcase.example");
            }
            catch
            {
                // The current machine is not joined to an AD domain
                // or can't determine the domain name.
            }

            return isObnevioDomain;
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// These private handlers are the ones subscribed to the service. They forward to the
        /// virtual methods so that subclasses can override the behaviour.
        /// </summary>
        private void DownloadInstallService_NewMessage(object? sender, InstallationInstanceNewMessageEventArgs e)
        {
            DownloadInstallServiceNewMessageInternal(sender, e);
        }

        private void DownloadInstallService_ItemChanged(object? sender, InstallationInstanceItemChangedEventArgs e)
        {
            DownloadInstallServiceItemChangedInternal(sender, e);
        }

        /// <summary>
        /// Prints the application name once, then a heading for download and extraction messages
        /// and another for action start, finish, cancel and failure. If the message is final, it
        /// records success and prints failure text, reboot-required prerequisites and notes.
        /// </summary>
        protected virtual void DownloadInstallServiceNewMessageInternal(object? sender, InstallationInstanceNewMessageEventArgs e)
        {
            LogApplication(e.Message.Application, e.Message.Action);

            switch (e.Message.MessageType)
            {
                case InstallationInstanceMessageType.InstallLog_DownloadStarted:
                    // The blank line ends any dot bar left on the current line by Console.Write.
                    Console.WriteLine();
                    this.LogOutput(Resource.DownloadStartedMsg);
                    IsExtracting = false;
                    break;
                case InstallationInstanceMessageType.InstallLog_DownloadFinished:
                    Console.WriteLine();
                    this.LogOutput(Resource.DownloadSuccessedMsg);
                    break;
                case InstallationInstanceMessageType.InstallLog_DownloadFailed:
                    Console.WriteLine();
                    this.LogOutput(Resource.DownloadFailedMsg);
                    break;
                case InstallationInstanceMessageType.InstallLog_DownloadCanceled:
                    Console.WriteLine();
                    this.LogOutput(Resource.DownloadCanceledMsg);
                    break;
                // Extraction start prints nothing and only stops the dot bar until a later message
                // clears the flag.
                case InstallationInstanceMessageType.InstallLog_ExtractingStarted:
                    IsExtracting = true;
                    break;
                case InstallationInstanceMessageType.InstallLog_ExtractingFailed:
                    Console.WriteLine();
                    this.LogOutput(Resource.ExtractionFailedMsg);
                    IsExtracting = false;
                    break;
                case InstallationInstanceMessageType.InstallLog_ExtractingCanceled:
                    Console.WriteLine();
                    this.LogOutput(Resource.ExtractionCanceled);
                    break;
                default:
                    break;
            }

            // Action messages fall through the first switch to its default and are handled here by
            // action type.
            if (e.Message.MessageType == InstallationInstanceMessageType.InstallLog_ActionStarted)
            {
                Console.WriteLine();
                switch (e.Message.Action)
                {
                    case InstallationAction.Install:
                        this.LogOutput(Resource.InstallationStartedMsg);
                        IsExtracting = false;
                        break;
                    case InstallationAction.Uninstall:
                        this.LogOutput(Resource.UninstallationStartedMsg);
                        IsExtracting = false;
                        break;
                    case InstallationAction.Repair:
                        this.LogOutput(Resource.RepairStartedMsg);
                        IsExtracting = false;
                        break;
                    default:
                        break;
                }
            }
            else if (e.Message.MessageType == InstallationInstanceMessageType.InstallLog_ActionFinished)
            {
                Console.WriteLine();
                switch (e.Message.Action)
                {
                    case InstallationAction.Install:
                        LogOutput(Resource.InstallationSucceededMsg);
                        break;
                    case InstallationAction.Uninstall:
                        LogOutput(Resource.UninstallationSucceededMsg);
                        break;
                    case InstallationAction.Repair:
                        LogOutput(Resource.RepairSucceededMsg);
                        break;
                    default:
                        break;
                }
            }
            else if (e.Message.MessageType == InstallationInstanceMessageType.InstallLog_ActionCanceled)
            {
                Console.WriteLine();
                switch (e.Message.Action)
                {
                    case InstallationAction.Install:
                        LogOutput(Resource.InstallationCanceledMsg);
                        break;
                    case InstallationAction.Uninstall:
                        LogOutput(Resource.UninstallationCanceledMsg);
                        break;
                    case InstallationAction.Repair:
                        LogOutput(Resource.RepairCanceledMsg);
                        break;
                    default:
                        break;
                }
            }
            else if (e.Message.MessageType == InstallationInstanceMessageType.InstallLog_ActionFailed)
            {
                Console.WriteLine();
                switch (e.Message.Action)
                {
                    case InstallationAction.Install:
                        LogOutput(Resource.InstallationFailedMsg);
                        break;
                    case InstallationAction.Uninstall:
                        LogOutput(Resource.UninstallationFailedMsg);
                        break;
                    case InstallationAction.Repair:
                        LogOutput(Resource.RepairFailedMsg);
                        break;
                    default:
                        break;
                }
            }

            // Each final message overwrites _succeeded, so the last one wins. Only ActionFinished
            // and DownloadFinished count as success, so a skipped, failed or cancelled action
            // exits with 1.
            if (IsApplicationFinalStatus(e.Message.Action, e.Message.MessageType))
            {
                _succeeded = e.Message.MessageType == InstallationInstanceMessageType.InstallLog_ActionFinished || e.Message.MessageType == InstallationInstanceMessageType.InstallLog_DownloadFinished;
                if (!string.IsNullOrEmpty(e.Message.FailureReason))
                {
                    Console.WriteLine("\r\n" + e.Message.FailureReason);
                }

                // Prerequisites are numbered from 1, e.g. " 1. name".
                if (e.Message.RebootRequiredPrereqs?.Count() > 0)
                {
                    Console.WriteLine("\r\n" + Resource.RebootRequiredPrereqsMsg);
                    foreach (var (prereq, index) in e.Message.RebootRequiredPrereqs.Select((prereq, index) => (prereq, index)))
                    {
                        Console.WriteLine($" {index + 1}. {prereq}");
                    }
                }

                if (e.Message.AdditionalNotes?.Count > 0)
                {
                    Console.WriteLine("\r\n" + Resource.AdditionalNotesMsg);
                    foreach (var note in e.Message.AdditionalNotes)
                    {
                        // Notes with empty text are skipped, and the format for the rest depends
                        // on the note type.
                        if (!string.IsNullOrEmpty(note.Note))
                        {
                            Console.WriteLine(string.Format(GetAdditionalNotesFormat(note.Type), note.Note));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns item progress into a dot bar. Nothing is drawn when ProgressMaximum is 0, which
        /// also avoids dividing by zero below, or during extraction, after cancellation, or once
        /// canceling has been seen.
        /// </summary>
        protected virtual void DownloadInstallServiceItemChangedInternal(object? sender, InstallationInstanceItemChangedEventArgs e)
        {
            if (e.Item.IsCanceling)
            {
                _isCanceling = true;
                return;
            }

            if (e.Item.ProgressMaximum == 0 || IsExtracting || e.Item.Status == InstallationInstanceItemStatus.Canceled || _isCanceling)
            {
                return;
            }

            // Integer percent, e.g. Progress 37 of 200 gives 3700 / 200 = 18.
            var progress = (e.Item.Progress * 100 / e.Item.ProgressMaximum);
            // Zero percent and items not yet started draw nothing.
            if (progress > 0 && e.Item.Status != InstallationInstanceItemStatus.NotStarted)
            {
                LogOutput(DetectItemAction(e.Item), progress);
            }
        }

        /// <summary>
        /// Waits until a message carries both an item and an action with a non-empty display name,
        /// then prints it and stops for the rest of the run.
        /// </summary>
        protected void LogApplication(IApplicationItem? item, InstallationAction? action)
        {
            if (_applicationLogged)
            {
                return;
            }

            if (item == null || action == null)
            {
                return;
            }

            var itemStr = item.ToDisplayName(action.Value);
            if (!string.IsNullOrEmpty(itemStr))
            {
                LogOutput(itemStr);
                _applicationLogged = true;
            }
        }

        protected void LogOutput(string output)
        {
            Console.WriteLine(output);
        }

        /// <summary>
        /// Draws one dot per 5 percent on the current line and prints the label only when it
        /// changes. For "Downloading" at 18% it prints the label and 3 dots, and at 42% it adds 5
        /// more. A lower percent prints nothing but lowers _dotCount. 100% gives 20 dots.
        /// </summary>
        protected void LogOutput(string action, long percent)
        {
            if (!string.Equals(_previousAction, action))
            {
                _dotCount = 0L;
                _previousAction = action;
                Console.Write(action);
            }

            var count = percent / 5L;
            for (int i = 0; i < count - _dotCount; i++)
            {
                Console.Write(".");
            }
            _dotCount = count;
        }

        /// <summary>
        /// Only Downloading and ActionPreparing have labels. Any other status gives an empty label,
        /// which LogOutput still treats as a change of action.
        /// </summary>
        private string DetectItemAction(InstallationInstanceItem item)
        {
            return item.Status switch
            {
                InstallationInstanceItemStatus.Downloading => Resource.DownloadingMsg,
                InstallationInstanceItemStatus.ActionPreparing => item.Action switch
                {
                    InstallationAction.Install => Resource.InstallingMsg,
                    InstallationAction.Repair => Resource.RepairingMsg,
                    InstallationAction.Uninstall => Resource.UninstallingMsg,
                    _ => string.Empty
                },
                _ => string.Empty
            };
        }

        /// <summary>
        /// A null or empty path returns null. Otherwise the file must hold a JSON array of objects.
        /// The first object whose "Id" text equals productId exactly, with case counted, is
        /// returned re-serialized. A JSON null or a missing product ends in the not-found
        /// ArgumentException.
        /// </summary>
        protected string? GetCentralConfiguration(string? centralConfigFile, string productId)
        {
            if (string.IsNullOrEmpty(centralConfigFile))
            {
                return null;
            }

            if (!File.Exists(centralConfigFile))
            {
                throw new FileNotFoundException(Resource.FileNotFoundCentralConfig);
            }

            var list = new List<JObject>();
            try
            {
                list = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(centralConfigFile));
            }
            catch (JsonSerializationException)
            {
                // A well-formed file of the wrong shape, such as a top-level object, ends here.
                // Malformed JSON and read errors throw other exception types and reach the next
                // catch.
                throw new ArgumentException(Resource.CentralConfigDeserializeFailedMsg);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Resource.InvalidCentralConfigFilePath, ex.Message);
            }


            if (list != null)
            {
                var application = list.FirstOrDefault(x => x["Id"].ToString() == productId);
                if (application != null)
                {
                    return JsonConvert.SerializeObject(application);
                }
            }

            throw new ArgumentException(string.Format(Resource.CentralConfigNotExistedForProduct, productId, centralConfigFile));
        }

        /// <summary>
        /// File mode needs an existing license file. Key mode is refused offline and otherwise
        /// needs a key. LFDS mode throws at once if the server is missing, before the database is
        /// checked. None and any other mode pass. File and key errors are thrown as an
        /// AggregateException.
        /// </summary>
        public static void Validate(ApplicationConfig config, bool isOffline = false)
        {
            List<Exception> exceptions = new List<Exception>();
            if (config.LicensingMode == ConfigLicensingMode.File)
            {
                if (string.IsNullOrEmpty(config.LicensePath) || !File.Exists(config.LicensePath))
                {
                    exceptions.Add(new ArgumentException(Resource.InvalidLicensePath));
                }
            }
            else if (config.LicensingMode == ConfigLicensingMode.Key)
            {
                if (isOffline)
                {
                    exceptions.Add(new ArgumentException(Resource.NotSuportedActivationKeyInOffline));
                }
                else if (string.IsNullOrEmpty(config.ActivationKey))
                {
                    exceptions.Add(new ArgumentException(Resource.RequiredActivationKey));
                }
            }
            else if (config.LicensingMode == ConfigLicensingMode.LFDS)
            {
                if (string.IsNullOrEmpty(config.LicenseServer))
                {
                    throw new ArgumentException(Resource.RequiredLicenseServer);
                }

                if (string.IsNullOrEmpty(config.LicenseDatabase))
                {
                    throw new ArgumentException(Resource.RequiredLicenseDatabase);
                }
            }

            if (exceptions.Count() > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Copies INSTALLDIR and INSTALLDIR32 from the central config JSON only where the config
        /// lacks them, so values already set win. For example, with INSTALLDIR set and INSTALLDIR32
        /// empty, only INSTALLDIR32 is copied. CustomInstallLocation is created only when a value
        /// is found.
        /// </summary>
        protected void AddCustomLocationFromCentralConfig(ApplicationConfig config)
        {
            if (!string.IsNullOrEmpty(config?.CentralConfig))
            {
                if (string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR) || string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR32))
                {
                    var json = JsonConvert.DeserializeObject<JObject>(config.CentralConfig);
                    if (string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR))
                    {
                        string installDir = json["CustomInstallLocation"]?["INSTALLDIR"]?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(installDir))
                        {
                            config.CustomInstallLocation ??= new CustomInstallLocation();
                            config.CustomInstallLocation.INSTALLDIR = installDir;
                        }
                    }
                    if (string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR32))
                    {
                        string installDir32 = json["CustomInstallLocation"]?["INSTALLDIR32"]?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(installDir32))
                        {
                            config.CustomInstallLocation ??= new CustomInstallLocation();
                            config.CustomInstallLocation.INSTALLDIR32 = installDir32;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints each custom install directory that is set and skips empty ones.
        /// </summary>
        protected void ShowCustomLocation(IApplicationItem application, ApplicationConfig config)
        {
            if (!string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR))
            {
                Console.WriteLine(string.Format(Resource.InstallDirMsg, config?.CustomInstallLocation?.INSTALLDIR));
            }
            if (!string.IsNullOrEmpty(config?.CustomInstallLocation?.INSTALLDIR32))
            {
                Console.WriteLine(string.Format(Resource.InstallDir32Msg, config?.CustomInstallLocation?.INSTALLDIR32));
            }
        }

        /// <summary>
        /// Marks messages that end the run's outcome. DownloadFinished counts only for a
        /// DownloadOnly action, so a download that comes before an install does not end with
        /// success too early.
        /// </summary>
        private bool IsApplicationFinalStatus(InstallationAction? action, InstallationInstanceMessageType type)
        {
            return type switch
            {
                InstallationInstanceMessageType.InstallLog_DownloadFinished when action == InstallationAction.DownloadOnly => true,
                InstallationInstanceMessageType.InstallLog_DownloadFailed => true,
                InstallationInstanceMessageType.InstallLog_DownloadCanceled => true,
                InstallationInstanceMessageType.InstallLog_ExtractingFailed => true,
                InstallationInstanceMessageType.InstallLog_ActionFinished => true,
                InstallationInstanceMessageType.InstallLog_ActionFailed => true,
                InstallationInstanceMessageType.InstallLog_ActionCanceled => true,
                InstallationInstanceMessageType.InstallLog_ActionSkipped => true,
                InstallationInstanceMessageType.InstallLog_ExtractingCanceled => true,
                _ => false,
            };
        }

        /// <summary>
        /// Any type other than Error or Warning uses the info format.
        /// </summary>
        private string GetAdditionalNotesFormat(AdditionalNoteType type)
        {
            return type switch
            {
                AdditionalNoteType.Error => Resource.AdditionalNotesFormatError,
                AdditionalNoteType.Warning => Resource.AdditionalNotesFormatWarning,
                _ => Resource.AdditionalNotesFormatInfo,
            };
        }
        #endregion
    }
}
