using System;

namespace DistributionPortal
{
    /// <summary>
    /// Payload for ApplicationErrorService events. Values are stored exactly as passed, and the
    /// constructor does no checks, so any of them may be null.
    /// </summary>
    public class ApplicationErrorEventArgs : EventArgs
    {
        public ApplicationErrorEventArgs(Type serviceType, string message, Exception exception)
        {
            this.ServiceType = serviceType;
            this.Message = message;
            this.Exception = exception;
        }

        /// <summary>
        /// gets the type of the service where the exception occurred.
        /// </summary>
        public Type ServiceType { get; private set; }
        /// <summary>
        /// gets the message associated with the exception.
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// gets the exception itself.
        /// </summary>
        public Exception Exception { get; private set; }
    }
}
