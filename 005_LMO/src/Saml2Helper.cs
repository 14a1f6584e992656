using System;
using System.Linq;
using System.Xml;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A set of helper functions facilitate the operations on SAML2 tokens
    /// </summary>
    public static class Saml2Helper
    {

        /// <summary>
        /// Gets the LMS context from the security token
        /// </summary>
        /// <param name="samlAssertion">The SAML assertion which is issued by LMS server, or contains a valida claim of LMS server info</param>
        /// <param name="server">The LMS server</param>
        /// <param name="realm">The realm of the target LMS</param>
        /// <param name="useSsl">Whether SSL is enabled on the LMS server</param>
        /// <returns>true when <paramref name="server"/> and <paramref name="useSsl"/> are valid, false otherwise.</returns>
        public static bool GetLfdsContextFromToken(string samlAssertion, out string server, out string realm, out bool useSsl)
        {
            var doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the assertion are not
            // fetched.
            doc.XmlResolver = null;
            doc.LoadXml(samlAssertion);

            // Create a namespace manager and add the saml namespace
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // The "a" prefix must match the one used in the XPath below.
            ns.AddNamespace("a", "urn:oasis:names:tc:SAML:2.0:assertion");

            server = null;
            realm = null;

            // Handle SSL
            useSsl = Saml2Helper.GetUseSslFromToken(doc);

            // Get Port Number
            var port = Saml2Helper.GetAttributeFromAssertion(doc, "http://obnevio.com/identity/claims/licensemanagerportnumber")?.InnerText;
            
            // "//" finds the first Issuer anywhere in the document, not only the assertion's own
            // issuer.
            var issuer = doc.SelectSingleNode("//a:Issuer", ns) as XmlElement;
            // Only an issuer with this Format yields an endpoint. Otherwise server and realm stay
            // null, while useSsl has already been set from the token.
            if (issuer != null && issuer.HasAttribute("Format") && issuer.Attributes["Format"].Value == "urn:obnevio:names:tc:SAML:2.0:nameid-format:GarmevioLicenseServerAndRealm")
            {   // New login format: the issuer is service endpoint
                var hostAddress = Saml2Helper.BuildServerAddress(issuer.InnerText, port, useSsl);
                if (hostAddress == null) return false;
                // Authority leaves out a port that is the scheme default.
                server = hostAddress.Authority;
                realm = hostAddress.LocalPath.Trim('/');
                return true;
            }
            else
            {
                return false;
            }
        }

        internal static bool GetUseSslFromToken(XmlDocument samlAssertion)
        {
            var useSslInToken = Saml2Helper.GetAttributeFromAssertion(samlAssertion, "http://obnevio.com/identity/claims/licensemanagerusessl")?.InnerText;
            // A missing or unparsable value means false. bool.TryParse accepts "true" in any
            // letter case.
            return (string.IsNullOrEmpty(useSslInToken)
                || !bool.TryParse(useSslInToken, out var useSsl)) ? false : useSsl;
        }

        internal static XmlNode GetAttributeFromAssertion(XmlDocument assertionXml, string attrName)
        {
            // Only direct children of the document element are searched, and the first Attribute
            // whose Name matches wins.
            var attrStat = assertionXml.DocumentElement.ChildNodes.OfType<XmlNode>().FirstOrDefault(node => node.LocalName == "AttributeStatement");
            if (attrStat == null) return null;
            return attrStat.ChildNodes.OfType<XmlNode>().FirstOrDefault(node => (node.LocalName == "Attribute") && (node.Attributes["Name"]?.Value == attrName));
        }

        /// <summary>
        /// Get the endpoint of LMS server from the issuer of the security token
        /// </summary>
        /// <param name="issuer">The saml assertion issuer</param>
        /// <param name="sslPort">A port number if the connection to LMS server uses SSL</param>
        /// <param name="useSsl">A flag indicates whether SSL is used or not</param>
        /// <returns>The endpoint of LMS server in 'hostname:port' format</returns>
        public static Uri BuildServerAddress(string issuer, string sslPort, bool useSsl)
        {
            if (string.IsNullOrEmpty(issuer)) return null;

            // Both ':' and ';' separate the parts, so a host containing ':' makes the count differ
            // from 3 and yields null.
            var endpoints = issuer.Split(new char[]{ ':', ';' });
            if (endpoints.Length != 3) return null;
            if (useSsl)
            {
                if (int.TryParse(sslPort ?? string.Empty, out var sslport))
                {
                    // For server with HTTPS
                    return new UriBuilder(Uri.UriSchemeHttps, endpoints[0], sslport, endpoints[2]).Uri;
                }
                
            }

            // For server with HTTP
            return new UriBuilder(Uri.UriSchemeHttp, endpoints[0], int.Parse(endpoints[1]), endpoints[2]).Uri;
        }

    }
}
