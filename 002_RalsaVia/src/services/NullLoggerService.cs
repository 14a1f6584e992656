/*
 * Implements ILoggerService with no output: each logging and reset call discards its input, and
 * asking for an install log yields another instance of the same class.
 */
using RalsaVia.Abstraction;
using System;
using System.Security.Cryptography;

namespace RalsaVia.Services
{
	public class NullLoggerService : ILoggerService
	{
		public ILoggerService GetInstallLogFile(IApplicationItem application, InstallationAction installationAction, string logFileName)
		{
			// The arguments are ignored, and a new instance is built on every call.
			return new NullLoggerService();
		}

		public string GetInstallLogsFolderPath(IApplicationItem application, InstallationAction installationAction)
		{
			// Callers get null rather than a folder path.
			return null;
		}

		public void LogError(Exception ex, string message)
		{
			
		}

		public void LogError(System.Net.Http.HttpResponseMessage response, string message)
		{
			
		}

		public void LogError(string message)
		{
		}

        public void LogMessage(string message)
        {
		}

        public void LogWarning(string message)
        {
		}

		public void ResetInstallLogs()
		{
			return;
		}
	}
}
