using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Exception thrown when the search result is not valid.
    /// </summary>
    public class InvalidSearchResultException : Exception
    {
        /// <summary>
        /// Constructs a new exception for the invalid search result.
        /// </summary>
        public InvalidSearchResultException()
            : base()
        {
        }
    }
}
