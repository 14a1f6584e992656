/*
 * Represents a user from the Windows domain. It re-exposes the base user's name, SID and provider
 * ID with public setters, and fetches extended trustee attributes from the license manager
 * service. GetTrusteeAttributesEx resolves the stored SID to a domain principal, sends that
 * principal's UPN to the lookupAttributesEx endpoint and wraps each returned entry. User.Create
 * builds this type for any record whose flags carry none of the Obnevio, LDAP or SAML user bits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using Newtonsoft.Json;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    public class ActiveDirectoryUser : User
    {
        /// <summary>
        /// The unique name of the user in Obnevio.
        /// </summary>
        public new string? Name
        {
            get
            {
                return base.Name;
            }
            // Goes through the protected base setter, so a changed name sets the Name bit in
            // m_Dirty and is sent by the next Update. Assigning an equal value does nothing.
            set
            {
                base.Name = value;
            }
        }

        /// <summary>
        /// A read only value that represents the users SID.
        /// </summary>
        public new string? SIDString
        {
            get
            {
                return base.SIDString;
            }
            // The base SIDString setter records no change bit, so a new SID set here is not part
            // of Update's partial payload. Register sends it, because it packs the whole record.
            set
            {
                base.SIDString = value;
            }
        }

        /// <summary>
        /// A value that represents the identity provider that this user originates from.
        /// </summary>
        public new int IdentityProviderID
        {
            get
            {
                return base.IdentityProviderID;
            }
            set
            {
                // A changed value sets the ProviderID bit, so Update sends the new provider.
                base.IdentityProviderID = value;
            }
        }

        #region Constructors

        internal ActiveDirectoryUser(Database database) : base (database)
        {
        }

        internal ActiveDirectoryUser(Database database, LicenseManagerService.User user) : base(database, user)
        {
        }

        #endregion Constructors

        #region Methods
        /// <summary>
        /// The new user has no server ID yet and sits in the root container (ID 1). Register
        /// replaces the record with the server's copy.
        /// </summary>
        public static ActiveDirectoryUser Create(Database database)
        {
            return new ActiveDirectoryUser(database);
        }

        public override Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx()
        {

            try
            {
                // The UPN name format is sent alongside the principal's UPN, so the service looks
                // the account up by that name rather than by the stored SID.
                int nameFormat = (int)AdGroupManagementBase.GroupNameFormat.UPN;
                // Searches the current domain for the stored SID. If nothing matches, principal is
                // null and reading its UPN throws, which the catch below converts like any other
                // failure.
                var principal = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain), m_User.SIDString);
                var parms = new NameValueCollection()
                {
                    ["nameformat"] = nameFormat.ToString(),
                    ["accountname"] = principal.UserPrincipalName,
                };
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupAttributesEx", parms);
                
                using HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri);
                Dictionary<string, LicenseManagerService.TrusteeAttributes> trusteeAttributesEx = WebUtils.DeserializeFromStream<Dictionary<string, LicenseManagerService.TrusteeAttributes>>(webResponse.GetResponseStream());
                Dictionary<string, TrusteeAttributes> returnDic = new Dictionary<string, TrusteeAttributes>();
                // Each service-side attribute set is wrapped in the client TrusteeAttributes type
                // under the same key. An empty response gives an empty dictionary.
                foreach (var pair in trusteeAttributesEx)
                {
                    returnDic[pair.Key] = new TrusteeAttributes(pair.Value);
                }
                return returnDic;
            }
            catch (Exception ex)
            {
                // Any failure from the domain lookup, the request or deserialization leaves as the
                // exception Utils.ConvertLMException produces.
                throw Utils.ConvertLMException(ex);
            }
        }
        #endregion
    }
}
