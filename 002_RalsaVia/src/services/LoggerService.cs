/*
 * Writes timestamped lines to a log file, creating missing folders on each write. LogMessage
 * reports folder and write failures through ApplicationErrorService instead of throwing, and the
 * error and warning methods add a prefix and funnel into it. Each application item also gets one
 * install-log folder, named by local time, application name and version and cached until
 * ResetInstallLogs. GetInstallLogFile returns a LoggerService writing into that folder, or a
 * NullLoggerService when there is no application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RalsaVia.Abstraction;
using System.Net.Http;
using System.Collections.Concurrent;
using RalsaVia.Services;
using WixToolset.Dtf.WindowsInstaller;

namespace RalsaVia
{
    public class LoggerService : ILoggerService
    {
        private readonly string _logFolder;
        /// <summary>
        /// Full path built from the folder and file name; the shorter constructors default the file
        /// name to LFInstaller.log.
        /// </summary>
        private readonly string _logFile;

        public LoggerService()
            : this(PathConstants.LogsFolder)
        {
        }

        public LoggerService(string logFolder)
            : this(logFolder, "LFInstaller.log")
        {
        }

        /// <summary>
        /// Caches the install-log folder per application item, so repeated calls for the same item
        /// return the same timestamped folder until ResetInstallLogs clears it.
        /// </summary>
        private readonly ConcurrentDictionary<IApplicationItem, string> _installLogPaths = new ConcurrentDictionary<IApplicationItem, string>();

        public LoggerService(string logFolder, string logFileName)
        {
            _logFolder = logFolder;
            _logFile = System.IO.Path.Combine(logFolder, logFileName);
        }

        private void CreateLogsFolder(string directory)
        {
            // Recurses up to the first existing ancestor, then creates each missing level on the
            // way back down.
            if (!Directory.Exists(directory))
            {
                CreateLogsFolder(Path.GetDirectoryName(directory));
                Directory.CreateDirectory(directory);
            }
        }

        private string GetPreamble()
        {
            try
            {
                // DateTime's default ToString uses the current culture, so the timestamp format
                // follows machine settings.
                return $"{DateTime.UtcNow} {Environment.MachineName}({Process.GetCurrentProcess().Id})";
            }
            catch (Exception e)
            {
                try
                {
                    // If building the preamble fails, a note goes straight to the log file; if
                    // that write also fails an error event is raised, and the line is still logged
                    // with an empty preamble.
                    File.AppendAllText(_logFile, $"The logging service encountered an error when generating the preamble: {e.Message}\r\n");
                }
                catch (Exception e2)
                {
                    var errorMessage = string.Format(Errors.Logger_LogFileWriteError, _logFile, e2.Message);
                    var errorEventArgs = new ApplicationErrorEventArgs(typeof(ILoggerService), errorMessage, e2);
                    ApplicationErrorService.OnErrorOccurred(errorEventArgs);
                }

                return string.Empty;
            }
        }

        public void CreateLogsFolder()
        {
            CreateLogsFolder(_logFolder);
        }

        public void LogRawMessage(string message)
        {
            // Neither creates the folder nor catches errors, so an IO failure throws to the
            // caller; each line ends with CRLF.
            File.AppendAllText(_logFile, $"{GetPreamble()} {message}\r\n");
        }

        public void LogMessage(string message)
        {
            try
            {
                // The folder is checked on every message so logging keeps working if it was
                // deleted; a failure here is reported, but the write is still attempted.
                CreateLogsFolder(_logFolder);
            }
            catch (Exception ex)
            {
                var errorMessage = string.Format(Errors.Logger_CannotCreateLogsFolder, _logFolder, ex.Message);
                var errorEventArgs = new ApplicationErrorEventArgs(typeof(ILoggerService), errorMessage, ex);
                ApplicationErrorService.OnErrorOccurred(errorEventArgs);
            }

            try
            {
                LogRawMessage(message);
            }
            catch (Exception ex)
            {
                var errorMessage = string.Format(Errors.Logger_LogFileWriteError, _logFile, ex.Message);
                var errorEventArgs = new ApplicationErrorEventArgs(typeof(ILoggerService), errorMessage, ex);
                ApplicationErrorService.OnErrorOccurred(errorEventArgs);
            }
        }

        public void LogError(Exception ex, string message)
        {
            LogError(ex.ToString(), message);
        }

        public void LogError(HttpResponseMessage response, string message)
        {
            // Task.Run keeps the body read off the caller's synchronization context while .Result
            // blocks; the logged text is the status code, a colon, then the body, such as
            // "NotFound:{...}".
            var error = $"{response.StatusCode}:{Task.Run(() => response.Content.ReadAsStringAsync()).Result}"; 
            LogError(error, message);
        }

        public void LogError(string err, string message)
        {
            // Writes two lines: the raw error first, then the message prefixed with "Error: ".
            LogMessage(err);
            LogMessage($"Error: {message}");
        }

        public void LogError(string message)
        {
            LogMessage($"Error: {message}");
        }

        public void LogWarning(string message)
        {
            LogMessage($"Warning: {message}");
        }
        public string GetInstallLogsFolderPath(IApplicationItem application, InstallationAction installationAction)
        {
            if (application != null)
            {
                if (_installLogPaths.TryGetValue(application, out var installLogPath))
                {
                    return installLogPath;
                }

                var now = DateTime.Now;
                // hh is the 12-hour clock with no AM/PM marker in this format.
                var timeAsUniqueLog = now.ToString("yyyy-MM-dd hhmmss");
                // Uninstall and Repair name the folder after the installed version; other actions
                // use the available version.
                var version = installationAction == InstallationAction.Uninstall ||
                                 installationAction == InstallationAction.Repair
                                ? application.InstalledVersion
                                : application.AvailableVersion;

                // Trim drops the trailing space left when the version is null.
                var newInstallLogPath = System.IO.Path.Combine(_logFolder, $"{timeAsUniqueLog} {application.ApplicationName} {version}").Trim();
                // If another thread stored a path for the same item first, TryAdd keeps that one,
                // but this call still returns the path it just built.
                this._installLogPaths.TryAdd(application, newInstallLogPath);
                return newInstallLogPath;
            }
            return null;
        }

        public void ResetInstallLogs()
        {
            // After clearing, the next request for any item builds a new timestamped folder.
            this._installLogPaths.Clear();
        }

        public ILoggerService GetInstallLogFile(IApplicationItem application, InstallationAction installationAction, string logFileName)
        {
            // A null application yields no folder, so a NullLoggerService is returned; otherwise
            // the new logger writes logFileName inside the item's install-log folder.
            var logFolder = GetInstallLogsFolderPath(application, installationAction);
            if (string.IsNullOrEmpty(logFolder))
            {
                return new NullLoggerService();
            }

            return new LoggerService(logFolder, logFileName);
        }
    }
}
