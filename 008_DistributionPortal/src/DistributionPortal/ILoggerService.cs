/*
 * Logging contract with error, warning and plain-message levels; the error overloads also accept
 * an exception or an HTTP response.
 */
using System;
using System.Net.Http;

namespace DistributionPortal
{
    public interface ILoggerService
    {
        void LogError(Exception ex, string message);
        void LogError(HttpResponseMessage response, string message);
        void LogError(string message);
        void LogMessage(string message);
        void LogWarning(string message);
    }
}
