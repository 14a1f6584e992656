/*
 * Appends timestamped lines to a fixed log file under the local application data folder, creating
 * any missing folders first. LogMessage swallows every failure, so logging never throws to its
 * callers.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RalsaVia.UI
{
    public static class UILogger
    {
        private static string _logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obnevio", "TorriVex", "Logs");
        private static string _logFile = Path.Combine(_logFolder, "TorriVex.log");

        public static void LogMessage(string message)
        {
            try
            {
                CreateLogsFolder();
                LogRawMessage(message);
            }
            catch (Exception)
            {
            }
        }

        private static void LogRawMessage(string message)
        {
            // Each line is the preamble, a space, the message and CRLF, for example "<UTC time>
            // HOST(1234) text".
            File.AppendAllText(_logFile, GetLogPreamble() + " " + message + "\r\n");
        }

        /// <summary>
        /// The log preamble is the prefix for each log message.
        /// </summary>
        private static string GetLogPreamble()
        {
            try
            {
                // The time uses DateTime's default current-culture formatting, followed by the
                // machine name and the process id in parentheses.
                return string.Format("{0} {1}({2})", DateTime.UtcNow, Environment.MachineName, Process.GetCurrentProcess().Id);
            }
            catch (Exception ex)
            {
                // If building the preamble fails, a note is written straight to the file and the
                // message is still logged with an empty preamble.
                try
                {
                    File.AppendAllText(_logFile, "The logging service encountered an error when generating the preamble: " + ex.Message + "\r\n");
                }
                catch (Exception)
                {
                }

                return String.Empty;
            }
        }

        #region Create Logs folder

        private static void CreateLogsFolder()
        {
            CreateLogsFolder(_logFolder);
        }

        /// <summary>
        /// Recurses up to the nearest existing ancestor, then creates the folders on the way back
        /// down, parent before child.
        /// </summary>
        private static void CreateLogsFolder(string directory)
        {
            if (Directory.Exists(directory) == false)
            {
                CreateLogsFolder(Path.GetDirectoryName(directory));
                Directory.CreateDirectory(directory);
            }
        }

        #endregion
    }
}
