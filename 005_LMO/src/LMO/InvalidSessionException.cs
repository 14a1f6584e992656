using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Exception thrown when the session ID and/or secret key is not valid.
    /// </summary>
    public class InvalidSessionException : Exception
    {
        /// <summary>
        /// Constructs a new exception for the invalid session.
        /// </summary>
        public InvalidSessionException()
            : base()
        {
        }
    }
}
