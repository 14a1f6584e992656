using System;
using System.Collections.Generic;

namespace RalsaVia.Exceptions
{
    /// <summary>
    /// An error of the installer hub that carries the HTTP status code it is answered with.
    /// </summary>
    public class InstallerHubException : Exception
    {
        public InstallerHubException(string message, int statusCode, Dictionary<string, object> data)
            : base(message)
        {
            StatusCode = statusCode;
            foreach (var pair in data ?? new Dictionary<string, object>())
            {
                Data[pair.Key] = pair.Value;
            }
        }

        public int StatusCode { get; private set; }
    }

    /// <summary>
    /// An error reported by the Obnevio Directory Server (LFDS).
    /// </summary>
    public class LFDSException : InstallerHubException
    {
        public LFDSException(string message, Exception innerException)
            : base(message, 500, new Dictionary<string, object>())
        {
            Cause = innerException;
        }

        public Exception Cause { get; private set; }

        /// <summary>
        /// The error text of an LFDS failure, with the texts of its inner exceptions when asked.
        /// </summary>
        public static string CreateLFDSErrorMessage(Exception ex, bool includeInnerExceptions)
        {
            string message = ex.Message;
            for (var inner = ex.InnerException; includeInnerExceptions && inner != null; inner = inner.InnerException)
            {
                message += " " + inner.Message;
            }
            return message;
        }

        /// <summary>
        /// Wraps an LFDS failure into the error the installer hub reports (error code and message tagged for the UI).
        /// </summary>
        public static Exception Convert(Exception ex, bool includeInnerExceptions)
        {
            if (ex is InstallerHubException)
            {
                return ex;
            }

            return new LFDSException(Errors.LFDS_Error + " "
                + string.Format(Properties.Resources.LFDS_Errorcode_Format, ex.HResult) + " "
                + string.Format(Properties.Resources.LFDS_Errormessage_Format, CreateLFDSErrorMessage(ex, includeInnerExceptions)), ex);
        }
    }

    public class LFDSSelectedApplicationNotFoundException : InstallerHubException
    {
        public LFDSSelectedApplicationNotFoundException(Guid applicationId)
            : base(Errors.License_LFDS_SelectedApplication_NotFound, 404, new Dictionary<string, object> { { "ApplicationId", applicationId } })
        {
        }
    }

    public class LFDSFailedGetHostException : InstallerHubException
    {
        public LFDSFailedGetHostException()
            : base(Errors.LFDS_Failed_Get_Host, 500, new Dictionary<string, object>())
        {
        }
    }

    public class SelectedLicenseNotFoundException : InstallerHubException
    {
        public SelectedLicenseNotFoundException(Guid applicationInstanceId)
            : base(Errors.License_SelectedLicense_NotFound, 404, new Dictionary<string, object> { { "ApplicationInstanceId", applicationInstanceId } })
        {
        }
    }

    public class ApiKeyReadonlyException : InstallerHubException
    {
        public ApiKeyReadonlyException()
            : base(Errors.Api_Key_Readonly, 400, new Dictionary<string, object>())
        {
        }
    }

    public class ApiKeySetFailedException : InstallerHubException
    {
        // The key itself is not echoed back.
        public ApiKeySetFailedException(string reason)
            : base(string.Format(Errors.Api_Key_Set_Failed, string.Empty, reason), 500, new Dictionary<string, object>())
        {
        }
    }

    public class InvalidApiKeyException : InstallerHubException
    {
        // The caller passes the error text of the failed key test.
        public InvalidApiKeyException(string reason)
            : base(reason, 400, new Dictionary<string, object>())
        {
        }
    }

    public class DeleteRunningInstallationInstanceException : InstallerHubException
    {
        public DeleteRunningInstallationInstanceException(Guid instanceId)
            : base(string.Format(Errors.Delete_Running_Installation_Instance, instanceId), 409, new Dictionary<string, object> { { "InstanceId", instanceId } })
        {
        }
    }

    public class ApplicationListFailedLoadException : InstallerHubException
    {
        public ApplicationListFailedLoadException(string reason)
            : base(string.Format(Errors.ApplicationsList_FailedToLoad, reason), 500, new Dictionary<string, object>())
        {
        }
    }
}
