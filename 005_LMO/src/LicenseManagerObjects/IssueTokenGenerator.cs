/*
 * Posts a request security token (RST) XML to the server's STS issuetoken endpoint and returns the
 * deserialized string reply. GenerateIssueTokenArgs bundles the RST body with an SSPI negotiation
 * token, adding that token only when the RST carries neither a username nor a federation SAML
 * response. HttpIssueToken and AuthAPIIssueToken differ only in the URI builder, the path and the
 * useAuthAPI flag passed to the SSPI helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Services.Protocols;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Helper class for issueing token.
    /// </summary>
    public class IssueTokenGenerator : IIssueTokenGenerator
    {
        public string HttpIssueToken(Database database, string xmlRST, string sourceIP)
        {
            var issueTokenArgs = GenerateIssueTokenArgs(database, xmlRST, false);
            var uri = WebUtils.GetUriBuilder(database.Server);
            uri.Path = "/lflicmgr/sts/issuetoken";

            var headers = new Dictionary<string, string>();
            // The X-Forwarded-For header is added only when a source IP is given; a null or empty
            // sourceIP sends no such header.
            if (!string.IsNullOrEmpty(sourceIP))
                headers["X-Forwarded-For"] = sourceIP;

            // The response is disposed when the using block ends, so the stream has to be
            // deserialized inside the block.
            using (var response = WebUtils.SendRequest("POST", uri.Uri, issueTokenArgs, headers))
            {
                return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
            }
        }

        [Obsolete("Auth API service is not supported. Use HttpIssueToken(Database, string, string)")]
        public string AuthAPIIssueToken(Database database, string xmlRST, string sourceIP)
        {
            var issueTokenArgs = GenerateIssueTokenArgs(database, xmlRST, true);
            var uri = WebUtils.GetAuthAPIUriBuilder(database.Server);
            uri.Path = "/authapi/sts/issuetoken";

            var headers = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(sourceIP))
                headers["X-Forwarded-For"] = sourceIP;

            using (var response = WebUtils.SendRequest("POST", uri.Uri, issueTokenArgs, headers))
            {
                return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
            }
        }

        private SessionTokenFactory.IssueTokenArgs GenerateIssueTokenArgs(Database database, string xmlRST, bool useAuthAPI)
        {
            string negoToken = null;
            // If the RST contains either lfsts:Username or lfsts:FederationSamlResponse in the sts
            // namespace, negoToken stays null. Only an RST with neither element triggers an SSPI
            // login against database.Server.
            if (!SessionTokenFactory.ContainsNode(xmlRST, "//lfsts:Username", "http://obnevio.com/namespaces/sts") &&
                !SessionTokenFactory.ContainsNode(xmlRST, "//lfsts:FederationSamlResponse", "http://obnevio.com/namespaces/sts"))
            {
                //Only send NegoToken when Username and FederationSamlResponse is not included in RST;
                negoToken = SspiHelper.SspiLoginAuthAPIAware(database.Server, useAuthAPI);
            }
            return new SessionTokenFactory.IssueTokenArgs
            {
                NegoToken = negoToken,
                XMLBody = xmlRST
            };
        }
    }
}
