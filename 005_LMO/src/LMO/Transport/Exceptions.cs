using System;
using System.Net;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>Base of the errors the license manager objects raise.</summary>
    public class LMException : Exception
    {
        public LMException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>The server answered with an error.</summary>
    public class LMServerException : LMException
    {
        public HttpStatusCode StatusCode { get; }

        public LMServerException(HttpStatusCode statusCode, string message, Exception inner = null) : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>The operation is forbidden.</summary>
    public class LicenseServerForbiddenException : LMServerException
    {
        public LicenseServerForbiddenException(string message, Exception inner = null) : base(HttpStatusCode.Forbidden, message, inner) { }
    }

    /// <summary>The provided object has a moniker that maps to no entities present on the server.</summary>
    public class LicenseServerTrusteeNotFoundException : LMServerException
    {
        public LicenseServerTrusteeNotFoundException(string message, Exception inner = null) : base(HttpStatusCode.NotFound, message, inner) { }
    }

    /// <summary>The session token is invalid for reasons other than simply being expired.</summary>
    public class LicenseSessionInvalidException : LMServerException
    {
        public LicenseSessionInvalidException(string message, Exception inner = null) : base(HttpStatusCode.Unauthorized, message, inner) { }
    }

    /// <summary>The current session has expired, and the request must be retried with a new session.</summary>
    public class LicenseSessionExpiredException : LicenseSessionInvalidException
    {
        public LicenseSessionExpiredException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>The server does not offer the v3.0 API the call needs.</summary>
    public class ServerTooLowException : LMException
    {
        public ServerTooLowException(string message, Exception inner = null) : base(message, inner) { }
    }
}
