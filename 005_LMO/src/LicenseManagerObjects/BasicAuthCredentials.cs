/*
 * Parses an HTTP Basic authorization header into a username and password. The header must be
 * exactly the word "Basic" (any case) and one Base64 token, which decodes as UTF-8 to
 * "user:password"; any other shape, or any exception, gives false.
 */
using System;
using System.Text;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A class to parse basic auth header
    /// </summary>
    public class BasicAuthCredentials
    {
        /// <summary>
        /// username
        /// </summary>
        public string Username { get; }
        /// <summary>
        /// password
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Parse authorization basic header, return true if succeeded.
        /// </summary>
        public static bool TryParseBasicAuthCredentials(string authHeader, out BasicAuthCredentials creds)
        {
            // Assigned first, so every false return leaves creds as an empty instance rather than
            // null.
            creds = new BasicAuthCredentials();
            try
            {
                // Splits on single spaces, so "Basic  abc" with two spaces gives three tokens and
                // fails.
                string[] headerTokens = authHeader.Split(' ');
                if (headerTokens.Length != 2)
                {
                    return false;
                }
                else if (!string.Equals("Basic", headerTokens[0], StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
                else
                {
                    // Malformed Base64 throws here, and the catch below turns that into false.
                    string credString = Encoding.UTF8.GetString(Convert.FromBase64String(headerTokens[1]));
                    // The limit of 2 keeps later colons in the password, so "user:pa:ss" gives
                    // "user" and "pa:ss"; text with no colon yields one token and is rejected.
                    string[] credTokens = credString.Split(new char[] { ':' }, 2);
                    if (credTokens.Length != 2)
                    {
                        return false;
                    }
                    else
                    {
                        creds = new BasicAuthCredentials(credTokens[0], credTokens[1]);
                        return true;
                    }
                }
            }
            catch
            {
                // A null header also ends here, since Split on null throws.
                return false;
            }
        }

        /// <summary>
        /// public constructor
        /// </summary>
        public BasicAuthCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
        private BasicAuthCredentials()
        {
        }
    }
}
