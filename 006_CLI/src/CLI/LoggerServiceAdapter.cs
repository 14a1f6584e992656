/*
 * Wraps another ILoggerService and forwards every logging call and install-log lookup to it. The
 * adapter keeps no state of its own, so message order and log file handling depend entirely on the
 * wrapped logger.
 */
using System;
using System.Net.Http;
using RalsaVia.Abstraction;

namespace RalsaVia.CLI
{
    public class LoggerServiceAdapter : ILoggerService
    {
        private readonly ILoggerService _loggerService;
        public LoggerServiceAdapter(ILoggerService loggerService)
        {
            _loggerService = loggerService; 
        }
        /// <summary>
        /// Returns the wrapped service's per-install logger directly, so calls on that logger go
        /// straight to the wrapped implementation and not through an adapter.
        /// </summary>
        public ILoggerService GetInstallLogFile(IApplicationItem application, InstallationAction installationAction, string logFileName)
        {
            return _loggerService.GetInstallLogFile(application, installationAction, logFileName); 
        }
        public string GetInstallLogsFolderPath(IApplicationItem application, InstallationAction installationAction)
        {
            return _loggerService.GetInstallLogsFolderPath(application, installationAction);
        }
        /// <summary>
        /// The three LogError overloads each forward to the wrapped overload with the same
        /// parameter types, so the choice of overload made at compile time carries through
        /// unchanged.
        /// </summary>
        public void LogError(Exception ex, string message)
        {
            _loggerService.LogError(ex, message);   
        }
        public void LogError(HttpResponseMessage response, string message)
        {
            _loggerService.LogError(response, message);
        }
        public void LogError(string message)
        {
            _loggerService.LogError(message);
        }
        public void LogMessage(string message)
        {
            _loggerService.LogMessage(message); 
        }
        public void LogWarning(string message)
        {
            _loggerService.LogWarning(message);
        }
        /// <summary>
        /// Clearing or resetting the install logs is left entirely to the wrapped logger.
        /// </summary>
        public void ResetInstallLogs()
        {
            _loggerService.ResetInstallLogs();  
        }
    }
}
