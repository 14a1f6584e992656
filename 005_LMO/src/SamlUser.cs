using System;
using System.Collections.Generic;

using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// This class represents a SAML user account used for Obnevio Services License Manager.
    /// </summary>
    public class SamlUser : User
    {
        /// <summary>
        /// The logon name of the SAML user.
        /// </summary>
        public new string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        /// <summary>
        /// The NameID of the user authenticated by the 3rd party SAML IDP for logon.
        /// </summary>
        public new string SamlNameID
        {
            // Re-declared with new; the value lives in the base member.
            get { return base.SamlNameID; }
            set { base.SamlNameID = value; }
        }

        /// <summary>
        /// Gets or sets the custom unique ID for the SAML identifiy provider object.
        /// This ID should be consistent across LMC sessions.
        /// </summary>
        public new Int32 IdentityProviderID
        {
            get { return base.IdentityProviderID; }
            set { base.IdentityProviderID = value; }
        }

        internal SamlUser(Database database) : base(database)
        {
            // The SamlUser flag is set only for new users. Loaded users keep the service object's
            // flags.
            m_User.FlagsEnum |= UserFlags.SamlUser;
        }

        /// <summary>
        /// Wraps a user loaded from the service; flags and fields come from that object.
        /// </summary>
        internal SamlUser(Database database, Obnevio.LicenseManager.LMO.LicenseManagerService.User user) : base(database, user) { }

        /// <summary>
        /// This functions create a new user object.
        /// </summary>
        /// <param name="database">The database to associate this user with</param>
        /// <returns>The new user object is returned if successful.</returns>
        public static SamlUser Create(Database database)
        {
            // The new user has no NameID or provider ID until they are set.
            return new SamlUser(database);
        }

        /// <summary>
        /// Gets Rights and privileges of the client. Not supported for this type of user.
        /// </summary>
        /// <returns>Rights and privileges stored in a dictionary with object names as key.</returns>
        public override Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx()
        {
            // Always throws; trustee attribute lookup is not available for SAML users.
            throw new NotSupportedException();
        }
    }
}
