/*
 * Converts failures from both HTTP stacks into the LMException family. ConvertLMException unwraps
 * and inspects an exception. CreateException maps a status code and the optional JSON error body
 * to the specific subclass, and ErrorHandler calls it directly. SidUtils builds and formats binary
 * SIDs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Maps transport failures to the license manager exception family.
    /// An error reply carries a JSON body <c>{"Message": "...", "ErrorCode": "..."}</c>; both are optional.
    /// </summary>
    public static class Utils
    {
        public const string SessionExpiredCode = "SessionExpired";
        public const string TrusteeNotFoundCode = "TrusteeNotFound";

        public static Exception ConvertLMException(Exception e)
        {
            // Only the inner exception is kept, recursively, so nested AggregateExceptions reduce
            // to one cause.
            if (e is AggregateException agg && agg.InnerException != null)
                return ConvertLMException(agg.InnerException);
            if (e is LMException)
                return e;
            if (e is WebException web)
            {
                if (web.Response is HttpWebResponse response)
                {
                    // The response is disposed after its body is read, so callers get only the
                    // mapped exception.
                    using (response)
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return CreateException(response.StatusCode, reader.ReadToEnd(), web);
                }
                // A WebException without an HTTP response, such as a failed connection, keeps only
                // its message.
                return new LMException(web.Message, web);
            }
            if (e is HttpRequestException)
                return new LMException(e.Message, e);
            // Exceptions of other types are returned unchanged, not wrapped.
            return e;
        }

        internal static LMException CreateException(HttpStatusCode status, string body, Exception inner)
        {
            string message = null, code = null;
            // A null, empty or non-object body makes parsing throw; the empty catch leaves message
            // and code null, so the status alone decides.
            try
            {
                var error = JObject.Parse(body);
                message = (string)error["Message"];
                code = (string)error["ErrorCode"];
            }
            catch
            {
            }
            // E.g. an empty 500 reply gives "The license manager answered 500
            // (InternalServerError)." in a plain LMServerException.
            message = string.IsNullOrEmpty(message) ? $"The license manager answered {(int)status} ({status})." : message;
            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    return code == SessionExpiredCode ? new LicenseSessionExpiredException(message, inner) : new LicenseSessionInvalidException(message, inner);
                case HttpStatusCode.Forbidden:
                    return new LicenseServerForbiddenException(message, inner);
                // A 404 without the TrusteeNotFound code falls to the default branch.
                case HttpStatusCode.NotFound when code == TrusteeNotFoundCode:
                    return new LicenseServerTrusteeNotFoundException(message, inner);
                default:
                    return new LMServerException(status, message, inner);
            }
        }
    }

    public static class SidUtils
    {
        /// <summary>Builds the binary SID the server gives an LDAP entry: S-1-9-x-x-x-x from a hash of the lowercased DN.</summary>
        public static byte[] InitializeObnevioLdapSid(string dn)
        {
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dn.ToLowerInvariant()));
            // Binary SID layout: revision 1, four sub-authorities, a 6-byte big-endian authority
            // whose last byte is 9, then four 4-byte sub-authorities filled from the first 16
            // SHA-1 bytes.
            var sid = new byte[8 + 16];
            sid[0] = 1;
            sid[1] = 4;
            sid[7] = 9;
            Array.Copy(hash, 0, sid, 8, 16);
            return sid;
        }

        public static string ConvertSidToStringSid(byte[] sid)
        {
            return new System.Security.Principal.SecurityIdentifier(sid, 0).Value;
        }
    }
}
