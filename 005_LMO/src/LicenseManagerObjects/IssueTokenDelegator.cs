using System.ServiceModel;
using System.IO;
using System.Web.Services.Protocols;
using System.Collections.Generic;
using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Delegates session token generation to either Lmservice or AuthApiService depending on the config.
    /// </summary>
    public class IssueTokenDelegator
    {
        private readonly IRegistryHelper RegistryHelper;
        private readonly IIssueTokenGenerator IssueTokenGenerator;

        /// <summary>
        /// Create a IssueTokenDelegator
        /// </summary>
        /// <param name="issuetokenGenerator"></param>
        /// <param name="registryHelper"></param>
        public IssueTokenDelegator(IIssueTokenGenerator issuetokenGenerator, IRegistryHelper registryHelper)
        {
            RegistryHelper = registryHelper;
            IssueTokenGenerator = issuetokenGenerator;
        }

        /// <summary>
        /// Issues Token to an Obnevio Directory Server
        /// </summary>
        /// <param name="database">Obnevio directory object database object</param>
        /// <param name="xmlRST">request security token in xml formatted string</param>
        /// <param name="paramBag">Additional parameters to pass</param>
        /// <returns>
        /// Session token.
        /// </returns>
        public string IssueToken(Database database, string xmlRST, Dictionary<string, object> paramBag)
        {
            // A parameter that is not a string becomes null here, and then no forwarding header is
            // sent. The request always goes through HttpIssueToken.
            var sourceIP = SessionTokenFactory.TryGetParameter(paramBag, "SourceIP") as string;
            return IssueTokenGenerator.HttpIssueToken(database, xmlRST, sourceIP);
        }

        [Obsolete("Auth API service is not supported. Use HttpIssueToken(Database, string, string)")]
        private bool UseAuthAPIIssueToken(Dictionary<string, object> paramBag)
        {
            // Check registry to override what's sent from the client application.
            var useAuthAPIReg = RegistryHelper.GetHKLMRegistryValue("Software\\Obnevio\\LicenseManager", "UseAuthAPIIssueToken");
            // A registry value that parses as a boolean wins, whether true or false. Any other
            // registry value falls through to the parameter bag.
            if (useAuthAPIReg != null && bool.TryParse(useAuthAPIReg.ToString(), out var isUseAuthAPI))
            {
                return isUseAuthAPI;
            }

            var paramBagContainsIsUseAuthAPI = SessionTokenFactory.TryGetParameter(paramBag, "UseAuthAPIIssueToken");
            // Only a boxed boolean true in the bag selects the auth API. A string such as "true"
            // does not.
            if (paramBagContainsIsUseAuthAPI is bool paramBagBool && paramBagBool)
            {
                return true;
            }

            return false;
        }
    }
}
