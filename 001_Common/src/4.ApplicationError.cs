using System;
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
    /// <summary>
    /// Handles services potentially throwing exceptions before other services are ready to handle them.
    /// </summary>
    public static class ApplicationErrorService
    {
        /// <summary>
        /// Private event: only OnErrorOccurred raises it and only SubscribeToErrorOccurred adds
        /// handlers. No member here removes a handler.
        /// </summary>
        private static event EventHandler<ApplicationErrorEventArgs> ErrorOccurred;
        /// <summary>
        /// Holds errors reported while no handler was attached. They are replayed in the order they
        /// were reported.
        /// </summary>
        private static Queue<ApplicationErrorEventArgs> exceptionsBeforeSubscriberExisted = new Queue<ApplicationErrorEventArgs>();

        /// <summary>
        /// Reports exceptions being thrown, or saves it until there is a subscriber to ErrorOccurred.
        /// </summary>
        /// <param name="e">The error that occurred.</param>
        public static void OnErrorOccurred(ApplicationErrorEventArgs e)
        {
            // With any handler attached, the error goes straight to the handlers and is never
            // queued.
            if (ErrorOccurred != null)
            {
                ErrorOccurred(null, e);
            }
            else
            {
                // Kept until the next subscription. The queue has no size limit.
                exceptionsBeforeSubscriberExisted.Enqueue(e);
            }
        }

        /// <summary>
        /// Subscribes to error events.
        /// </summary>
        /// <param name="subscriber">The event handler</param>
        public static void SubscribeToErrorOccurred(EventHandler<ApplicationErrorEventArgs> subscriber)
        {
            // The handler is attached first so that the replay below reaches it, along with any
            // earlier handlers.
            ErrorOccurred += subscriber;
            while (exceptionsBeforeSubscriberExisted.Count > 0)
            {
                ApplicationErrorEventArgs e = exceptionsBeforeSubscriberExisted.Dequeue();
                // The first subscriber empties the queue, so later subscribers get no replay of
                // earlier errors.
                ErrorOccurred?.Invoke(null, e);
            }
        }
    }

    /// <summary>
    /// Stores exception occurred with a message.
    /// </summary>
    public class ApplicationErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the type that the error originated from.
        /// </summary>
        public Type ServiceType { get; private set; }

        /// <summary>
        /// Gets the message to relay to the user.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationErrorEventArgs"/> class.
        /// </summary>
        /// <param name="serviceType">The type that the error originated from.</param>
        /// <param name="message">The message to relay to the user.</param>
        /// <param name="exception">The exception.</param> 
        public ApplicationErrorEventArgs(Type serviceType, string message, Exception exception)
        {
            this.ServiceType = serviceType;
            this.Message = message;
            this.Exception = exception;
        }
    }
}
