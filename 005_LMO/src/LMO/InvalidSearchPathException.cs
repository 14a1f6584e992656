using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Exception thrown when the search path is not valid.
    /// </summary>
    public class InvalidSearchPathException : Exception
    {
        /// <summary>
        /// Constructs a new exception for the invalid search path.
        /// </summary>
        public InvalidSearchPathException()
            : base()
        {
        }

    }
}
