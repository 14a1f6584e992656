/*
 * Logging contract with error overloads for an exception, an HTTP response and plain text, plus
 * message and warning levels. Install logs are scoped per application and action, with a folder
 * path, a reset, and a logger for a named log file.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace RalsaVia.Abstraction
{
	public interface ILoggerService
	{
		void LogError(Exception ex, string message);
		void LogError(HttpResponseMessage response, string message);
		void LogError(string message);
		void LogMessage(string message);
		void LogWarning(string message);
		string GetInstallLogsFolderPath(IApplicationItem application, InstallationAction installationAction);
		void ResetInstallLogs();
		ILoggerService GetInstallLogFile(IApplicationItem application, InstallationAction installationAction, string logFileName);
	}
}
