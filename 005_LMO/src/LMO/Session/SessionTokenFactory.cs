/*
 * Signs a Database in with one of several credential kinds. Each LoginX2 method maps its arguments
 * to named fields. Issue builds a WS-Trust request from them and passes it to IssueTokenDelegator.
 * It then extracts the SAML assertion and its session key, stores the session on the database and
 * registers the database with SessionManager. The variants without the 2 run the same path and
 * discard the returned token data.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Parameters of a sign-in with explicit Windows credentials; without a user name the sign-in uses the current Windows identity (SSPI).
    /// </summary>
    public class SessionTokenParameters
    {
        /// <summary>
        /// Login2 sends Password only when Username is set.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Signs a <see cref="Database"/> in: builds a WS-Trust request (RST) naming the realm and the credentials, has the server's STS
    /// issue a SAML assertion for it (POST /lflicmgr/sts/issuetoken) and takes the session key from the assertion's
    /// <c>http://obnevio.com/identity/claims/sessionkey</c> attribute.
    /// </summary>
    public static class SessionTokenFactory
    {
        public const string StsNamespace = "http://obnevio.com/namespaces/sts";
        public const string TrustNamespace = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        public const string Saml2Namespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string SessionKeyClaim = "http://obnevio.com/identity/claims/sessionkey";

        public class SecurityTokenData
        {
            public string SerializedToken { get; internal set; }
        }

        public class IssueTokenArgs
        {
            public string NegoToken { get; set; }
            public string XMLBody { get; set; }
        }

        public static SecurityTokenData Login2(Database database, SessionTokenParameters parameters, bool useAuthAPIIssueToken = false)
        {
            // Issue skips null fields, so a null Username or null parameters produce the same
            // request as LoginWindows2.
            return Issue(database, new Dictionary<string, string> { { "Username", parameters?.Username }, { "Password", parameters?.Username == null ? null : parameters.Password } });
        }

        public static void Login(Database database, SessionTokenParameters parameters, bool useAuthAPIIssueToken = false)
        {
            Login2(database, parameters);
        }

        public static SecurityTokenData LoginWindows2(Database database, bool useAuthAPIIssueToken = false)
        {
            // An empty field set sends only the realm and application name.
            return Issue(database, new Dictionary<string, string>());
        }

        public static void LoginWindows(Database database, bool useAuthAPIIssueToken = false)
        {
            Issue(database, new Dictionary<string, string>());
        }

        public static SecurityTokenData LoginRepository2(Database database, string identityProvider, string repository, string username, string password, bool useAuthAPIIssueToken = false)
        {
            // Fields are emitted in this order after ApplicationName; any null argument is left
            // out of the request.
            return Issue(database, new Dictionary<string, string> { { "IdentityProvider", identityProvider }, { "Repository", repository }, { "Username", username }, { "Password", password } });
        }

        public static void LoginRepository(Database database, string identityProvider, string repository, string username, string password, bool useAuthAPIIssueToken = false)
        {
            LoginRepository2(database, identityProvider, repository, username, password);
        }

        public static SecurityTokenData LoginObnevio2(Database database, string organization, string username, string password, string mfaCode)
        {
            // A null mfaCode leaves out the MfaCode element, so the request then carries only
            // organization and credentials.
            return Issue(database, new Dictionary<string, string> { { "Organization", organization }, { "Username", username }, { "Password", password }, { "MfaCode", mfaCode } });
        }

        public static SecurityTokenData LoginObnevio2(Database database, string organization, string username, string password, bool useAuthAPIIssueToken, string mfaCode)
        {
            return LoginObnevio2(database, organization, username, password, mfaCode);
        }

        public static void LoginObnevio(Database database, string organization, string username, string password, string mfaCode)
        {
            LoginObnevio2(database, organization, username, password, mfaCode);
        }

        public static void LoginObnevio(Database database, string organization, string username, string password, bool useAuthAPIIssueToken, string mfaCode)
        {
            LoginObnevio2(database, organization, username, password, mfaCode);
        }

        public static SecurityTokenData LoginLDAP2(Database database, string identityProvider, string username, string password, bool useAuthAPIIssueToken = false)
        {
            return Issue(database, new Dictionary<string, string> { { "IdentityProvider", identityProvider }, { "Username", username }, { "Password", password } });
        }

        public static void LoginLDAP(Database database, string identityProvider, string username, string password, bool useAuthAPIIssueToken = false)
        {
            LoginLDAP2(database, identityProvider, username, password);
        }

        public static void LoginSamlAssertion(Database database, string assertion)
        {
            // The assertion is added as element text, so XElement escapes it rather than embedding
            // it as XML.
            Issue(database, new Dictionary<string, string> { { "FederationSamlResponse", assertion } });
        }

        private static SecurityTokenData Issue(Database database, Dictionary<string, string> fields)
        {
            XNamespace trust = TrustNamespace, sts = StsNamespace;
            // The xmlns attributes fix the prefixes to trust and lfsts; Realm and ApplicationName
            // always precede the caller's fields.
            var rst = new XElement(trust + "RequestSecurityToken",
                new XAttribute(XNamespace.Xmlns + "trust", TrustNamespace), new XAttribute(XNamespace.Xmlns + "lfsts", StsNamespace),
                new XElement(trust + "RequestType", TrustNamespace + "/Issue"),
                new XElement(trust + "TokenType", Saml2Namespace),
                new XElement(sts + "Realm", database.RealmName),
                new XElement(sts + "ApplicationName", database.ApplicationName));
            // Each non-null field becomes an element in the STS namespace named after its key,
            // e.g. Username "u" gives <lfsts:Username>u</lfsts:Username>; keys must be valid XML
            // names.
            foreach (var field in fields)
                if (field.Value != null)
                    rst.Add(new XElement(sts + field.Key, field.Value));

            try
            {
                var rstr = new IssueTokenDelegator(new IssueTokenGenerator(), new RegistryHelper()).IssueToken(database, rst.ToString(SaveOptions.DisableFormatting), null);
                // The assertion is parsed before the session key; if either is missing an
                // exception is thrown before the database's SessionToken is replaced.
                var sessionToken = new SessionToken { SerializedToken = GetSerializedAssertionFromRSTR(rstr) };
                sessionToken.Token = GetLMSSessionToken(database.Server, sessionToken.SerializedToken);
                // The token is stored before registering because SessionManager refreshes only
                // databases whose SessionToken is not null.
                database.SessionToken = sessionToken;
                SessionManager.Register(database);
                return new SecurityTokenData { SerializedToken = sessionToken.SerializedToken };
            }
            catch (Exception e)
            {
                // Every failure passes through ConvertLMException, which returns LMExceptions from
                // the parsing helpers unchanged.
                throw Utils.ConvertLMException(e);
            }
        }

        public static object TryGetParameter(Dictionary<string, object> paramBag, string name)
        {
            // A null bag, a missing key and a key stored with a null value all give null.
            return paramBag != null && paramBag.TryGetValue(name, out var value) ? value : null;
        }

        public static bool ContainsNode(string xml, string xpath, string ns)
        {
            // With XmlResolver cleared, LoadXml resolves no external entities or DTDs; malformed
            // XML throws XmlException.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            var nsManager = new XmlNamespaceManager(doc.NameTable);
            // Only the lfsts prefix is bound, to ns, so xpath must use that prefix for namespaced
            // nodes.
            nsManager.AddNamespace("lfsts", ns);
            return doc.SelectSingleNode(xpath, nsManager) != null;
        }

        /// <summary>Asks the server for the serialized security token (SAML assertion) of a session.</summary>
        public static string GetSecurityToken(Server server, string token)
        {
            var builder = WebUtils.GetUriBuilder(server);
            builder.Path = "/lflicmgr/licensemanager/getsecuritytokenstring";
            // The token goes out twice: escaped in the query string and as the JSON body, which
            // Serialize writes as a quoted JSON string; the reply is read as a JSON string too.
            builder.Query = "sessiontoken=" + Uri.EscapeDataString(token);
            using (var response = WebUtils.SendRequest("POST", builder.Uri, token))
                return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
        }

        /// <summary>Takes the SAML assertion out of an STS response (RSTR).</summary>
        public static string GetSerializedAssertionFromRSTR(string rstr)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(rstr);
            // Matches by namespace and local name at any depth, so the prefix the STS uses does
            // not matter; the first match wins.
            var assertion = doc.GetElementsByTagName("Assertion", Saml2Namespace);
            if (assertion.Count == 0)
                throw new LMException("The security token service returned no SAML assertion.");
            return assertion[0].OuterXml;
        }

        public static LicenseManagerService.SessionToken GetLMSSessionToken(Server server, string assertion)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(assertion);
            // A missing attribute, missing text or whitespace-only text all raise
            // LicenseSessionInvalidException, which carries status 401.
            var sessionKey = Saml2Helper.GetAttributeFromAssertion(doc, SessionKeyClaim)?.InnerText?.Trim();
            if (string.IsNullOrEmpty(sessionKey))
                throw new LicenseSessionInvalidException("The security token carries no session key.");
            return new LicenseManagerService.SessionToken { Token = sessionKey };
        }
    }
}
