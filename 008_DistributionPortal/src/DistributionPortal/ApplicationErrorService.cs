using System;
using System.Collections.Generic;

namespace DistributionPortal
{
    /// <summary>
    /// Defines a Service that broadcasts information about Exceptions that occur in this DistributionWizard session.
    /// </summary>
    public static class ApplicationErrorService
    {
        /// <summary>
        /// Private, so every subscriber must come through SubscribeToErrorOccurred, which also
        /// delivers the backlog.
        /// </summary>
        private static event EventHandler<ApplicationErrorEventArgs> ErrorOccurred;
        
        /// <summary>
        /// Called to indicate that an Error or Exception has occurred in the DistributionWizard. 
        /// </summary>
        /// <param name="e">An ApplicationErrorEventArgs instance with details supporting dignosis/resolution of the exception.</param>
        public static void OnErrorOccurred(ApplicationErrorEventArgs e)
        {
            if (ErrorOccurred != null)
            {
                // Sender is always null because the service is static.
                ErrorOccurred(null, e);
            }
            else
            {
                // save for when client-tier UI starts listening for errors
                exceptionsBeforeSubscriberExisted.Enqueue(e);
            }
        }

        /// <summary>
        /// Holds errors raised while nobody listened, oldest first. Nothing limits its size until
        /// the first subscriber arrives.
        /// </summary>
        private static Queue<ApplicationErrorEventArgs> exceptionsBeforeSubscriberExisted = new Queue<ApplicationErrorEventArgs>();

        /// <summary>
        /// Used to add a subscriber (handler) to the client-tier events.  Also resolves situations where exceptions
        /// occurred before UI was subscribed.  
        /// </summary>
        public static void SubscribeToErrorOccurred(EventHandler<ApplicationErrorEventArgs> subscriber)
        {
            ErrorOccurred += subscriber;

            // The backlog is delivered once, to whoever is subscribed now. Later subscribers never
            // see those errors.
            while (exceptionsBeforeSubscriberExisted.Count > 0)
            {
                var evt = exceptionsBeforeSubscriberExisted.Dequeue();
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(null, evt);
                }
            }

        }
    }
}
