/*
 * Appends timestamped, level-tagged lines to the portal log, creating the logs folder before each
 * write. The first failure to create the folder or write the file sets a flag that silences every
 * later call and raises one ApplicationErrorService event, so a broken log is reported once rather
 * than on each message.
 */
using DistributionPortal.Models.Constants;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace DistributionPortal.Services
{
    /// <summary>
    /// Writes the portal's log (PathConstants.LogFile). A log that cannot be written is reported once through the ApplicationErrorService.
    /// </summary>
    public class LoggerService : ILoggerService
    {
        /// <summary>
        /// Set by Fail and never cleared, so after one failure this instance writes nothing more.
        /// </summary>
        private bool _failed;

        public void LogError(Exception ex, string message)
        {
            // The exception's ToString follows on a new line, so the type, message and stack trace
            // are logged.
            Log("ERROR", message + Environment.NewLine + ex);
        }

        public void LogError(HttpResponseMessage response, string message)
        {
            // Gives e.g. "msg (404 Not Found <request URI>)"; with no request message the URI part
            // is empty.
            Log("ERROR", message + " (" + (int)response.StatusCode + " " + response.ReasonPhrase + " " + response.RequestMessage?.RequestUri + ")");
        }

        public void LogError(string message)
        {
            Log("ERROR", message);
        }

        public void LogMessage(string message)
        {
            Log("INFO", message);
        }

        public void LogWarning(string message)
        {
            Log("WARNING", message);
        }

        private void Log(string level, string message)
        {
            if (_failed)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(PathConstants.LogsFolder);
            }
            catch (Exception ex)
            {
                Fail(string.Format(Errors.Logger_CannotCreateLogsFolder, PathConstants.LogsFolder), ex);
                return;
            }

            try
            {
                // Each line holds the UTC time, machine name, process id, level and message, and
                // always ends in CRLF whatever the platform.
                File.AppendAllText(PathConstants.LogFile, $"{DateTime.UtcNow} {Environment.MachineName}({Process.GetCurrentProcess().Id}) {level} {message}\r\n");
            }
            catch (Exception ex)
            {
                Fail(string.Format(Errors.Logger_LogFileWriteError, PathConstants.LogFile), ex);
            }
        }

        private void Fail(string message, Exception ex)
        {
            _failed = true;
            ApplicationErrorService.OnErrorOccurred(new ApplicationErrorEventArgs(typeof(ILoggerService), message, ex));
        }
    }
}
