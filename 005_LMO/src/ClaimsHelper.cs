using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A Helper class from reading claims from a ClaimsIdentity of an ClaimsPrincipal object
    /// </summary>
    public static class ClaimsHelper
    {
        //
        // Common
        //
        
        /// <summary>
        /// Get user sid from the claims of this Identity context
        /// This method is identical to GetUserSid(IEnumerable&lt;Claim&gt; claims)
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include a Sid claim</param>
        /// <returns>A sid of the user in string representation if found in the identity claims, otherwise null</returns>
        public static string GetUserSid(this IPrincipal principal)
        {
            // With a null principal, or an identity that is not a ClaimsIdentity, this returns
            // null. Otherwise it defers to the ClaimsIdentity overload below.
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetUserSid();
        }

        /// <summary>
        /// Get the type for server license manager user token.
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include the user token type</param>
        /// <returns>The type for server license manager user token: 
        /// urn:obnevio:names:tc:SAML:2.0:user-type:ActiveDirectory
        /// urn:obnevio:names:tc:SAML:2.0:user-type:ObnevioUser 
        /// </returns>
        public static string GetLfUserType(this IPrincipal principal)
        {
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetLfUserType();
        }

        /// <summary>
        /// Get the session token for Obnevio Directory Services for this claims identity
        /// A session token is returned by DS server, which serves as an api key to secure the communication between DS server and other services.
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an SessionToken claim</param>
        /// <returns>A session token for Obnevio Directory Services to access LMS server</returns>
        public static string GetSessionToken(this IPrincipal principal)
        {
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetSessionToken();
        }

        //
        // SAML Authentication token
        //

        /// <summary>
        /// Get the previous SAML identity provider id for this claims identity if this identity is authenticated via a SAML identity provider
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an SamlProviderId claim</param>
        /// <returns>The provider ID if <paramref name="principal"/> claims is authenticated with a SAML Identity Provider, otherwise -1</returns>
        public static int GetSamlProviderId(this IPrincipal principal)
        {
            // The -1 fallback covers only a missing principal or a non-claims identity. A
            // provider-id claim that is not a valid integer still throws from int.Parse in the
            // overload.
            return ((principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetSamlProviderId()) ?? -1;
        }

        /// <summary>
        /// Get the realm of the Obnevio Directory Services which authenticates and authorizes this user to access service
        /// </summary>
        /// <param name="principal">An identity context contains claims which include the realm name of Obnevio Directory Services </param>
        /// <returns>The realm name or null</returns>
        public static string GetRealmName(this IPrincipal principal)
        {
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetRealmName();
        }

        //
        // LMS Server Info
        //

        /// <summary>
        /// Gets whether to use SSL to connect to Obnevio Directory Services
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an SslUsage claim</param>
        /// <returns><c>true</c> for SSL is usually turned on for production, turned off for developers who use http://localhost for Obnevio Directory Services</returns>
        public static bool GetLfdsUseSsl(this IPrincipal principal)
        {
            // The type test guards the call. GetValueOrDefault turns a null result into false, so
            // any missing piece reads as "no SSL".
            return principal?.Identity is System.Security.Claims.ClaimsIdentity
                && ((principal.Identity as System.Security.Claims.ClaimsIdentity)?.GetLfdsUseSsl()).GetValueOrDefault();
        }

        /// <summary>
        /// Get the port number defined for SSL connections to Obnevio Directory Services
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an Port number claim</param>
        /// <returns>The port number to connect Obnevio Directory Services</returns>
        public static int GetLfdsPort(this IPrincipal principal)
        {
            // Falls back to 0 when there is no claims identity, the same value used for a missing
            // or unparsable port claim.
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetLfdsPort() ?? default(int);
        }

        /// <summary>
        /// Get the port number defined for SSL connections to Obnevio Directory Services
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an Port number claim</param>
        /// <returns>The raw string value of port number claim</returns>
        public static string GetLfdsPortString(this IPrincipal principal)
        {
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetLfdsPortString();
        }

        /// <summary>
        /// Get hostname from the issuer of the security token
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an Issuer claim</param>
        /// <param name="realm">The realm of Licesne Manager</param>
        /// <returns>The endpoint of the LMS server. It consists of scheme, authority and the port number defined in other claims</returns>
        public static Uri GetLfdsEndpoint(this IPrincipal principal, out string realm)
        {
            // Out parameters must be assigned on every path, so realm is set to null whenever no
            // endpoint can be produced.
            var identity = principal?.Identity as System.Security.Claims.ClaimsIdentity;
            if (identity != null)
                return identity.GetLfdsEndpoint(out realm);

            realm = null;
            return null;
        }

        /// <summary>
        /// Get the endpoint of LMS server from the claims
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to have information of endpoint and realm</param>
        /// <param name="useSsl">Whether the connection usese SSL</param>
        /// <param name="realm">The realm of the target LMS server</param>
        /// <returns>The endpoint of LMS server in 'hostname:port' format</returns>
        public static string GetLfdsEndpoint(this IPrincipal principal, out bool useSsl, out string realm)
        {
            var identity = principal?.Identity as System.Security.Claims.ClaimsIdentity;
            if (identity != null)
                return identity.GetLfdsEndpoint(out useSsl, out realm);

            // With no claims identity, useSsl is reported as false here. The identity overload
            // leaves it true when no endpoint is found.
            useSsl = false;
            realm = null;
            return null;
        }

        //
        // Services 
        //

        /// <summary>
        /// Get the inactivity timeout value of the token (in minutes)
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an LMS info claim</param>
        /// <returns>Return the inactivity timeout value if the token is issued by a Directory Server version 8.2 or later.
        /// Otherwise return 0</returns>
        public static int GetRenewalInactivityTimeout(this IPrincipal principal)
        {
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity)?.GetRenewalInactivityTimeout() ?? 0;
        }

        /// <summary>
        /// Try get the inactivity timeout value of the token (in minutes)
        /// </summary>
        /// <param name="principal">An identity context contains claims which supposed to include an LMS info claim</param>
        /// <param name="renewalTimeout">Return the inactivity timeout value if the token is issued by a Directory Server version 8.2 or later.
        /// Otherwise return 0</param>
        /// <returns>true if the timeout value is found and valid, false otherwise</returns>
        public static bool TryGetRenewalInactivityTimeout(this IPrincipal principal, out int renewalTimeout)
        {
            // The cast may yield null, so there is no null-conditional here. The identity overload
            // accepts null and returns false with a timeout of 0.
            return (principal?.Identity as System.Security.Claims.ClaimsIdentity).TryGetRenewalInactivityTimeout(out renewalTimeout);
        }

        //
        // Extensions for claims identity
        //

        /// <summary>
        /// Get user sid from claims
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an Sid claim</param>
        /// <returns>A sid of the user in string representation if found in the identity claims, otherwise null</returns>
        public static string GetUserSid(this System.Security.Claims.ClaimsIdentity identity)
        {
            if (identity == null) return null;

            // The sid claim is checked before primarysid, so it wins when both are present. With
            // several claims of one type, the first in enumeration order is used.
            if (identity.HasClaim(claim => claim.Type == @"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid"))
            {   // For ADFS3 which domain claims via SAML2 protocol
                return identity.Claims.First(claim => claim.Type == @"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid").Value;
            }
            else if (identity.HasClaim(claim => claim.Type == @"http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid"))
            {   // For AD user authentication of ADFS2 via WS-Federation.
                return identity.Claims.First(claim => claim.Type == @"http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid").Value;
            }
            else return null;
        }

        /// <summary>
        /// Get the previous SAML identity provider id for this claims identity if this identity is authenticated via a SAML identity provider
        /// </summary>
        /// <param name="identity">An identity context which contains claims which supposed to include an SamlProviderId claim</param>
        /// <returns>The provider's id if <paramref name="identity"/> claims is authenticated with a SAML Identity Provider, otherwise -1</returns>
        public static int GetSamlProviderId(this System.Security.Claims.ClaimsIdentity identity)
        {
            if (identity == null) return -1;

            // originalidpid takes precedence over idpid. A claim value that is not an integer, or
            // is outside Int32 range, makes int.Parse throw.
            if (identity.HasClaim(claim => claim.Type == "http://obnevio.com/identity/claims/originalidpid"))
            {
                var originalIdpId = identity.Claims.First(claim => claim.Type == "http://obnevio.com/identity/claims/originalidpid").Value;
                return int.Parse(originalIdpId);
            }
            else if (identity.HasClaim(claim => claim.Type == "http://obnevio.com/identity/claims/idpid"))
            {   // For web authentication
                var providerIdStr = identity.Claims.First(claim => claim.Type == "http://obnevio.com/identity/claims/idpid").Value;
                return int.Parse(providerIdStr);
            }

            return -1;
        }

        /// <summary>
        /// Get the session token for Obnevio Directory Services from an identity's claims.
        /// A session token is returned by DS server, which serves as an api key to secure the communication between DS server and other services.
        /// </summary>
        /// <param name="identity">The identity that contains a obnevio session token claim</param>
        /// <returns>A session token for Obnevio Directory Services to access LMS server</returns>
        public static string GetSessionToken(this System.Security.Claims.ClaimsIdentity identity)
        {
            // Unlike the other getters, a missing claim yields string.Empty rather than null, so
            // callers should test with string.IsNullOrEmpty.
            return identity?.Claims.FirstOrDefault(claim => claim.Type == "http://obnevio.com/identity/claims/sessionkey")?.Value ?? string.Empty;
        }

        /// <summary>
        /// Get the NameID of the SAML user from this identity context
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an SamlNameID claim</param>
        /// <returns>A NameID of the user in string representation if found in the identity claims, otherwise null</returns>
        public static string GetSamlNameID(this System.Security.Claims.ClaimsIdentity identity)
        {
            if (identity == null) return null;

            return identity.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/samlnameid")?.Value;
        }

        /// <summary>
        /// Check whether this identity is authenticated by a third-party SAML IDP.
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an SamlNameID claim</param>
        /// <returns>true if the identity has a saml claims. false otherwise.</returns>
        public static bool IsSamlUser(this System.Security.Claims.ClaimsIdentity identity)
        {
            if (identity == null) return false;

            // An empty NameID claim counts the same as no claim: the identity is not treated as a
            // SAML user.
            return !string.IsNullOrEmpty(identity.GetSamlNameID());
        }

        /// <summary>
        /// Check whether this identity is an Active Directory user
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include a user type claim</param>
        /// <returns>true if the user type claim indicates an Active Directory user, false otherwise</returns>
        public static bool IsAdUser(this System.Security.Claims.ClaimsIdentity identity)
        {
            // Exact ordinal comparison with the full URN. A missing claim or a null identity gives
            // false.
            return identity?.GetLfUserType() == "urn:obnevio:names:tc:SAML:2.0:user-type:ActiveDirectory";
        }

        /// <summary>
        /// Gets the SAML session index if user logged in through a SAML IdP and it has session index
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an SamlSessionIndex claim</param>
        /// <returns>A session index as defined in SAML2.0 specification</returns>
        public static string GetSamlSessionIndex(this System.Security.Claims.ClaimsIdentity identity)
        {
            return identity?.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/samlsessionindex")?.Value;
        }

        /// <summary>
        /// Gets the type for server license manager user token.
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an LfUserType claim</param>
        /// <returns>The type for server license manager user token: 
        /// urn:obnevio:names:tc:SAML:2.0:user-type:ActiveDirectory
        /// urn:obnevio:names:tc:SAML:2.0:user-type:ObnevioUser </returns>
        public static string GetLfUserType(this System.Security.Claims.ClaimsIdentity identity)
        {
            return identity?.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/usertype")?.Value;
        }

        /// <summary>
        /// Get the realm of the Obnevio Directory Services which authenticates and authorizes this identity to access service
        /// </summary>
        /// <param name="identity">An identity context contains claims which include the realm name of Obnevio Directory Services </param>
        /// <returns>The realm name or null</returns>
        public static string GetRealmName(this System.Security.Claims.ClaimsIdentity identity)
        {
            // There is no null check here because the endpoint overload handles a null identity.
            // The realm is returned only when an endpoint could be built, so a realm from an
            // unusable issuer is never exposed.
            Uri endpoint = identity.GetLfdsEndpoint(out string realm);
            return (endpoint == null) ? null : realm;
        }

        //
        // LMS usage and endpoint
        //

        /// <summary>
        /// Gets if Licens Manager Server is configured with SSL
        /// </summary>
        /// <param name="identity">The claims carried in the token</param>
        /// <returns>Whether Licens Manager Server is configured with SSL</returns>
        public static bool GetLfdsUseSsl(this System.Security.Claims.ClaimsIdentity identity)
        {
            // A case-insensitive match against bool.TrueString, so "true" and "TRUE" both count.
            // Any other value, or no claim, means false.
            return String.Equals(bool.TrueString, identity?.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/licensemanagerusessl")?.Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the port number if Licens Manager Server is configured with SSL
        /// </summary>
        /// <param name="identity">The claims carried in the token</param>
        /// <returns>The port number if Licens Manager Server is configured with SSL</returns>
        /// <remarks>
        /// The port number is in junction with <see cref="GetLfdsUseSsl(System.Security.Claims.ClaimsIdentity)"/>.
        /// If SSL is not enabled, the port supplied by this method is invalid or meaningless.
        /// </remarks>
        public static string GetLfdsPortString(this System.Security.Claims.ClaimsIdentity identity)
        {
            return identity?.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/licensemanagerportnumber")?.Value;
        }

        /// <summary>
        /// Gets the port number if Licens Manager Server is configured with SSL
        /// </summary>
        /// <param name="identity">The claims carried in the token</param>
        /// <returns>The port number if Licens Manager Server is configured with SSL</returns>
        /// <remarks>
        /// The port number is in junction with <see cref="GetLfdsUseSsl(System.Security.Claims.ClaimsIdentity)"/>.
        /// If SSL is not enabled, the port supplied by this method is invalid or meaningless.
        /// </remarks>
        public static int GetLfdsPort(this System.Security.Claims.ClaimsIdentity identity)
        {
            var port = identity.GetLfdsPortString();
            // Missing, empty, or non-numeric port values all give 0. For example, "4445" gives
            // 4445 and "abc" gives 0, because TryParse leaves 0 on failure.
            if (string.IsNullOrEmpty(port)) return default(int);

            int.TryParse(port, out var number);
            return number;
        }

        /// <summary>
        /// Gets the hostname from the identity provider claim of the security token
        /// </summary>
        /// <param name="identity">The claims carried in the token</param>
        /// <returns>The hostname, or null if the claim is missing or is not a valid URI</returns>
        /// <remarks>
        /// The value may contains 'http' or 'https' protocol, but not cared.
        /// </remarks>
        public static string GetLfdsHostname(this System.Security.Claims.ClaimsIdentity identity)
        {
            // The scheme of this value is ignored; only the host part is returned.
            var identityProvider = identity?.Claims.FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider")?.Value;
            if (string.IsNullOrEmpty(identityProvider))
                return null;
            // new Uri throws for relative or malformed strings. The catch maps any such failure to
            // null instead of propagating it.
            try
            {
                var uriHost = new Uri(identityProvider);
                return uriHost.DnsSafeHost;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get hostname from the issuer of the security token
        /// </summary>
        /// <param name="identity">The identity which contains claims including an LDS Endpoint claim</param>
        /// <param name="realm">The realm of Licens Manager</param>
        /// <returns>The endpoint of the LMS server. It consists of scheme, authority and the port number defined in other claims</returns>
        public static Uri GetLfdsEndpoint(this System.Security.Claims.ClaimsIdentity identity, out string realm)
        {
            realm = null;
            if (identity == null) return null;

            // The server address comes from the Issuer property of the session-key claim, not from
            // its value. No such claim, or an empty issuer, means no endpoint.
            var issuedToken = identity.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/sessionkey");
            if (string.IsNullOrEmpty(issuedToken?.Issuer)) return null;

            var issuer = Saml2Helper.BuildServerAddress(issuedToken.Issuer, identity.GetLfdsPortString(), identity.GetLfdsUseSsl());
            if (issuer == null) return null;

            // The path of the built address, without slashes, is the realm. In the example above
            // that is "realmA".
            realm = issuer.LocalPath.Trim('/');
            return new Uri(issuer, "/");
        }

        /// <summary>
        /// Gets the Licens Manager Server endpoint in format 'hostname:port', assuming SLL is enabled given the claims provided
        /// </summary>
        /// <param name="identity">The claims carried in the token</param>
        /// <param name="useSsl">Returns whether SSL is used</param>
        /// <param name="realm">The realm of the target Licens Manager Server</param>
        /// <returns>The endpoint as a concatenated form of hostname and port, e.g "127.0.0.1:4445", or null if no endpoint is found.</returns>
        public static string GetLfdsEndpoint(this System.Security.Claims.ClaimsIdentity identity, out bool useSsl, out string realm)
        {
            // useSsl stays true when no endpoint is found, including for a null identity.
            useSsl = true;

            Uri endpoint = identity.GetLfdsEndpoint(out realm);
            if (endpoint == null) return null;

            // The scheme is https only when the SSL claim was true and the SSL port parsed.
            // Authority omits a port that is the scheme default, so HTTPS on 443 returns just
            // "host".
            useSsl = (endpoint.Scheme == Uri.UriSchemeHttps);
            return endpoint.Authority;
        }

        //
        // LMS liveness info
        //

        /// <summary>
        /// Gets the inactivity timeout value of the token if possible. 
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an LMS info claim</param>
        /// <returns>Return the inactivity timeout value if the token is issued by a Directory Server version 8.2 or later.
        /// Otherwise return 0</returns>
        public static int GetRenewalInactivityTimeout(this System.Security.Claims.ClaimsIdentity identity)
        {
            return TryGetRenewalInactivityTimeout(identity, out var renewalTimeout) ? renewalTimeout : 0;
        }

        /// <summary>
        /// Gets the inactivity timeout value of thetoken if possible. 
        /// </summary>
        /// <param name="identity">An identity context contains claims which supposed to include an LMS info claim</param>
        /// <param name="renewalTimeout">Return the inactivity timeout value if the token is issued by a Directory Server version 8.2 or later.
        /// Otherwise return 0</param>
        /// <returns>true if the timeout value is found and valid, false otherwise</returns>
        public static bool TryGetRenewalInactivityTimeout(this System.Security.Claims.ClaimsIdentity identity, out int renewalTimeout)
        {
            // Every failure path reports 0. TryParse also sets 0 when it fails.
            renewalTimeout = default(int);
            if (identity == null) return false;

            var timeoutInString = identity?.Claims.FirstOrDefault(c => c.Type == "http://obnevio.com/identity/claims/renewalinactivitytimeout")?.Value;
            // Any parsable integer is accepted, including zero and negative values, and returns
            // true.
            return string.IsNullOrEmpty(timeoutInString) ? false : int.TryParse(timeoutInString, out renewalTimeout);
        }

    }
}
